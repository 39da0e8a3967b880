// Stand-in for the AutoTicket sink's Serilog configuration extension: WriteTo.AutoTicket(key, configure, minimumLevel) adds the local-file ticket sink.
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Sinks.AutoTicket;

namespace Serilog;

public static class AutoTicketLoggerConfigurationExtensions
{
    /// <summary>
    /// Sends events at or above <paramref name="minimumLevel"/> to AutoTicket as tickets (here:
    /// to the local tickets file). The ingest key must be present; it is never written out.
    /// </summary>
    public static LoggerConfiguration AutoTicket(
        this LoggerSinkConfiguration sinkConfiguration,
        string key,
        Action<AutoTicketSinkOptions>? configure = null,
        LogEventLevel minimumLevel = LogEventLevel.Error)
    {
        if (sinkConfiguration is null) throw new ArgumentNullException(nameof(sinkConfiguration));
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("An AutoTicket ingest key is needed.", nameof(key));

        var options = new AutoTicketSinkOptions();
        configure?.Invoke(options);
        return sinkConfiguration.Sink(new AutoTicketSink(options), minimumLevel);
    }
}
