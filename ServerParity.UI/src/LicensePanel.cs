/*
 * Builds the License page in code: a bold status line, an expiry warning shown only when there is
 * one, a two-column form for the e-mail address, the key, the action buttons and the machine id, a
 * result line, a purchase link and a privacy note. Each button goes through RunAsync, which
 * disables all three buttons during the licence call, then shows the returned message colored by
 * success and refreshes the status. Progress steps from a call are written to the same result
 * line. The panel subscribes to AppLicense.LicenseChanged when built and unsubscribes in Dispose.
 */
using ServerParity.Core.Licensing;
using SOLMEVIO.Tools.WinFormsKit;

namespace ServerParity.UI;

/// <summary>The License page of the main window: the licence status, activating a key, starting
/// a trial or importing a licence file, the machine id, and what leaves this computer.</summary>
internal sealed class LicensePanel : UserControl
{
    private readonly Label _status = new() { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, 4, 0, 4) };
    private readonly WrapLabel _warning = new() { Dock = DockStyle.Top, Visible = false };
    private readonly TextBox _email = new() { Width = 300 };
    private readonly TextBox _key = new() { Width = 300 };
    private readonly Button _activate = new() { Text = "Activate", AutoSize = true };
    private readonly Button _trial = new() { Text = "Start trial", AutoSize = true };
    private readonly Button _import = new() { Text = "Import license file...", AutoSize = true };
    private readonly WrapLabel _result = new() { Dock = DockStyle.Top, Padding = new Padding(0, 6, 0, 0) };
    private readonly TextBox _machineId = new() { ReadOnly = true, Width = 300 };

    public LicensePanel()
    {
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(12, 8, 12, 8);
        // MessageBoxFont can be null, so the default font is the fallback.
        _status.Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold);
        ThemeApplier.SetRole(_warning, TextRole.Warn);

        var form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The caption column is as wide as its widest caption; the input column takes the
        // remaining width.
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        buttons.Controls.AddRange(new Control[] { _activate, _trial, _import });
        Row(form, "E-mail address", _email);
        Row(form, "License key", _key);
        Row(form, "", buttons);
        Row(form, "Machine id", _machineId);

        var buy = new LinkLabel { Text = "Buy a license: " + AppLicense.PurchaseUrl, AutoSize = true, Dock = DockStyle.Top };
        // Only the URL part of the text becomes the link, and the URL stored as link data is what
        // a click opens.
        buy.Links.Add(buy.Text.IndexOf(AppLicense.PurchaseUrl, StringComparison.Ordinal), AppLicense.PurchaseUrl.Length, AppLicense.PurchaseUrl);
        buy.LinkClicked += (_, e) => UpdateBanner.Open(e.Link?.LinkData as string);

        var privacy = new WrapLabel
        {
            Dock = DockStyle.Top,
            Padding = new Padding(0, 6, 0, 0),
            Text = "What leaves this computer: activating a key or starting a trial sends the e-mail address, the key "
                 + "and the machine id above to the SOLMEVIO licensing server, which also checks the license now and "
                 + "then. The update check asks the SOLMEVIO update service for the latest version. When ServerParity "
                 + "itself fails, an error report goes to SOLMEVIO's AutoTicket service, with passwords and e-mail "
                 + "addresses masked. Servers, settings, history, reports and passwords never leave this computer. "
                 + "Privacy statement: " + AppLicense.PrivacyUrl,
        };
        ThemeApplier.SetRole(privacy, TextRole.Secondary);

        // Added in reverse order: in a docked layout the control added last sits at the top.
        Controls.Add(privacy);
        Controls.Add(AboutPanel.Heading("Privacy"));
        Controls.Add(buy);
        Controls.Add(_result);
        Controls.Add(form);
        Controls.Add(_warning);
        Controls.Add(_status);
        Controls.Add(AboutPanel.Heading("License"));

        // Both inputs are trimmed before they are sent.
        _activate.Click += async (_, _) => await RunAsync(() => AppLicense.ActivateAsync(_key.Text.Trim(), _email.Text.Trim(), Progress));
        _trial.Click += async (_, _) => await RunAsync(() => AppLicense.StartTrialAsync(_email.Text.Trim(), Progress));
        _import.Click += async (_, _) =>
        {
            // The import is awaited inside the using block, so the dialog is still alive when its
            // FileName is read.
            using var dialog = new OpenFileDialog { Title = "Import a license file", Filter = "All files (*.*)|*.*", CheckFileExists = true };
            if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                await RunAsync(() => AppLicense.ImportLicenseFileAsync(dialog.FileName));
        };
        // A subscription to this static event keeps the panel referenced until Dispose removes it.
        AppLicense.LicenseChanged += OnLicenseChanged;
        RefreshState();
    }

    private static void Row(TableLayoutPanel form, string caption, Control control)
    {
        // RowCount++ gives the current count as the new row's index and then grows the table: the
        // first call fills row 0.
        var row = form.RowCount++;
        form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        form.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(0, 7, 14, 3) }, 0, row);
        control.Margin = new Padding(0, 3, 0, 3);
        form.Controls.Add(control, 1, row);
    }

    /// <summary>One licence call, with the buttons off while it runs and its answer shown after.</summary>
    private async Task RunAsync(Func<Task<(bool ok, string message)>> call)
    {
        // While one call runs, no button can start another.
        foreach (var b in new[] { _activate, _trial, _import }) b.Enabled = false;
        try
        {
            var (ok, message) = await call();
            // The panel may close during the await; the result is then dropped, since writing to
            // disposed controls would throw.
            if (IsDisposed) return;
            _result.Text = message;
            ThemeApplier.SetRole(_result, ok ? TextRole.Success : TextRole.Error);
        }
        finally
        {
            // This also runs when the call throws, and the exception still leaves RunAsync.
            // RefreshState below is reached only after a normal return while the panel still
            // exists.
            if (!IsDisposed)
                foreach (var b in new[] { _activate, _trial, _import }) b.Enabled = true;
        }
        RefreshState();
    }

    /// <summary>A step of a licence call, shown at once and in order, from whichever thread reports it.</summary>
    private void Progress(string step)
    {
        // Invoke waits for the UI thread, so each step is shown before the caller goes on and
        // steps appear in order.
        if (InvokeRequired) Invoke(new Action(() => _result.Text = step));
        else _result.Text = step;
    }

    private void OnLicenseChanged()
    {
        if (IsDisposed) return;
        // BeginInvoke lets the thread raising the event go on without waiting for the UI thread.
        if (InvokeRequired) BeginInvoke(new Action(RefreshState));
        else RefreshState();
    }

    /// <summary>Fills the status, the expiry warning and the machine id from the licence.</summary>
    public void RefreshState()
    {
        _status.Text = AppLicense.StatusText();
        // A null warning becomes "", and the label is hidden when empty so it takes no space in
        // the docked layout.
        _warning.Text = AppLicense.ExpiryWarning() ?? "";
        _warning.Visible = _warning.Text.Length > 0;
        _machineId.Text = AppLicense.MachineInstallId();
    }

    protected override void Dispose(bool disposing)
    {
        // The handler is removed only on an explicit dispose, not when the finalizer runs.
        if (disposing) AppLicense.LicenseChanged -= OnLicenseChanged;
        base.Dispose(disposing);
    }
}
