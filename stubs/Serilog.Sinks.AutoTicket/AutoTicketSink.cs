// Stand-in for the AutoTicket error-report sink for Serilog: instead of sending tickets over the network, it appends each one as a JSON line to LocalApplicationData/AutoTicket/tickets.log.
using System.Globalization;
using System.Text;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace Serilog.Sinks.AutoTicket;

/// <summary>What each ticket says about where it came from.</summary>
public sealed class AutoTicketSinkOptions
{
    public string AppName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Environment { get; set; } = "";
    /// <summary>When true, the event's structured properties go into the ticket.</summary>
    public bool IncludeProperties { get; set; }
}

/// <summary>Writes each ticket as one JSON line. Never throws out of Emit.</summary>
internal sealed class AutoTicketSink : ILogEventSink
{
    private static readonly object FileGate = new();
    private static readonly Encoding Utf8 = new UTF8Encoding(false);
    private static readonly JsonValueFormatter ValueFormatter = new("$type");

    private readonly AutoTicketSinkOptions _options;

    public AutoTicketSink(AutoTicketSinkOptions options) => _options = options;

    internal static string TicketFilePath
    {
        get
        {
            string root = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
            return Path.Combine(root, "AutoTicket", "tickets.log");
        }
    }

    public void Emit(LogEvent logEvent)
    {
        try
        {
            string line = Format(logEvent);
            string path = TicketFilePath;
            lock (FileGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line + "\n", Utf8);
            }
        }
        catch (Exception ex)
        {
            try { SelfLog.WriteLine("AutoTicket: a ticket could not be written ({0})", ex.GetType().Name); }
            catch { /* Never throw from a sink. */ }
        }
    }

    private string Format(LogEvent e)
    {
        var w = new StringWriter(CultureInfo.InvariantCulture);
        w.Write('{');
        Field(w, "time", e.Timestamp.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture), first: true);
        Field(w, "level", e.Level.ToString());
        Field(w, "app", _options.AppName);
        Field(w, "version", _options.AppVersion);
        Field(w, "environment", _options.Environment);
        Field(w, "message", e.RenderMessage(CultureInfo.InvariantCulture));
        Field(w, "exceptionType", e.Exception?.GetType().FullName);
        Field(w, "exceptionMessage", e.Exception?.Message);
        if (_options.IncludeProperties && e.Properties.Count > 0)
        {
            w.Write(",\"properties\":{");
            bool first = true;
            foreach (KeyValuePair<string, LogEventPropertyValue> p in e.Properties)
            {
                if (!first) w.Write(',');
                first = false;
                JsonValueFormatter.WriteQuotedJsonString(p.Key, w);
                w.Write(':');
                ValueFormatter.Format(p.Value, w);
            }
            w.Write('}');
        }
        w.Write('}');
        return w.ToString();
    }

    private static void Field(TextWriter w, string name, string? value, bool first = false)
    {
        if (!first) w.Write(',');
        JsonValueFormatter.WriteQuotedJsonString(name, w);
        w.Write(':');
        if (value is null) w.Write("null");
        else JsonValueFormatter.WriteQuotedJsonString(value, w);
    }
}
