/*
 * Builds a scrollable About page from docked sections: a product heading with a beta note, a
 * two-column table of version facts, update-message checkboxes, theme radio buttons and privacy
 * text. RefreshState copies values from the UpdateNoticeModel and ThemeManager into the controls
 * with _loading set, so the change handlers that fire during that copy write nothing back. User
 * edits go the other way: either checkbox calls ApplyMessages, which hands both boxes to the
 * model's SetMessages, and a radio button that becomes checked passes its Tag theme to
 * ThemeManager.Set. The constructor wires the handlers first and then calls RefreshState once.
 */
using System.Drawing;
using System.Windows.Forms;
using ServerParity.Core.Updates;
using SOLMEVIO.Tools.WinFormsKit;

namespace ServerParity.UI;

/// <summary>The About page of the main window: version, update messages, appearance
/// (the theme) and privacy (where the data goes).</summary>
internal sealed class AboutPanel : UserControl
{
    private readonly UpdateNoticeModel _model;
    /// <summary>
    /// True only inside RefreshState's try block; every handler tests it to tell assignments made
    /// from the model apart from user clicks.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// These labels go in the facts table's second column through Fact; only RefreshState sets
    /// their text.
    /// </summary>
    private readonly Label _installed = Value();
    private readonly Label _latest = Value();
    private readonly Label _ratchet = Value();

    private readonly CheckBox _show = new() { Text = "Show update messages", AutoSize = true, Margin = new Padding(0, 3, 12, 3) };
    private readonly CheckBox _all = new() { Text = "for all SOLMEVIO applications", AutoSize = true, Margin = new Padding(0, 3, 0, 3) };

    /// <summary>
    /// The Tag holds the ThemeChoice that the shared handler casts back and passes to
    /// ThemeManager.Set. All three buttons share one flow panel, so WinForms unchecks the others
    /// when one is picked.
    /// </summary>
    private readonly RadioButton _light = new()
    { Text = "Light", AutoSize = true, Tag = ThemeChoice.Light, Margin = new Padding(0, 3, 16, 3) };
    private readonly RadioButton _dark = new()
    { Text = "Dark", AutoSize = true, Tag = ThemeChoice.Dark, Margin = new Padding(0, 3, 16, 3) };
    private readonly RadioButton _system = new()
    { Text = "Follow Windows", AutoSize = true, Tag = ThemeChoice.System, Margin = new Padding(0, 3, 0, 3) };

    public AboutPanel(UpdateNoticeModel model)
    {
        _model = model;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Padding = new Padding(12, 8, 12, 8);

        var facts = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Margin = new Padding(0),
        };
        facts.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The first column sizes to the widest caption and the second takes all remaining width.
        facts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Fact("Installed version", _installed);
        Fact("Latest version", _latest);
        Fact("Ratchet", _ratchet);

        var updFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0),
        };
        updFlow.Controls.AddRange(new Control[] { _show, _all });

        var updNote = new WrapLabel
        {
            Dock = DockStyle.Top,
            Margin = new Padding(0, 4, 0, 4),
            Text = "When a newer version is out, ServerParity shows a short strip at the top "
                 + "of this window, plus a tip about Ratchet, the free SOLMEVIO update service. "
                 + "Nothing is ever downloaded or installed by ServerParity. An administrator "
                 + "can turn update checks off for the whole computer (registry policy "
                 + "HKLM\\SOFTWARE\\Policies\\Solutions Group Unlimited\\Updates, "
                 + "DisableUpdateChecks = 1).",
        };
        ThemeApplier.SetRole(updNote, TextRole.Secondary);

        var themeFlow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0),
        };
        themeFlow.Controls.AddRange(new Control[] { _light, _dark, _system });

        var privacyNote = new WrapLabel
        {
            Dock = DockStyle.Top,
            Margin = new Padding(0, 4, 0, 4),
            Text = "ServerParity never changes a server: it only reads. Your servers' data, "
                 + "settings, history, reports and saved passwords stay on this computer. "
                 + "What leaves it: the license check (to the SOLMEVIO licensing server), the "
                 + "update check (to the SOLMEVIO update service), and, when ServerParity itself "
                 + "fails, the error report (to SOLMEVIO's AutoTicket service; always on, with "
                 + "passwords and e-mail addresses masked). Details are on the License tab.",
        };
        ThemeApplier.SetRole(privacyNote, TextRole.Secondary);

        var beta = new WrapLabel
        {
            Dock = DockStyle.Top,
            Margin = new Padding(0, 4, 0, 4),
            Text = "Beta: ServerParity is new. Its checks have been tested on lab machines; "
                 + "reading remote servers over WinRM in a real domain has had less testing "
                 + "than reading this PC. It only reads, so it cannot change a server. "
                 + "Please report anything odd.",
        };
        ThemeApplier.SetRole(beta, TextRole.Secondary);

        // Added in reverse order: in a docked layout the control added last sits at the top.
        Controls.Add(privacyNote);
        Controls.Add(Heading("Privacy"));
        Controls.Add(themeFlow);
        Controls.Add(Heading("Appearance"));
        Controls.Add(updNote);
        Controls.Add(updFlow);
        Controls.Add(Heading("Update messages"));
        Controls.Add(facts);
        Controls.Add(beta);
        Controls.Add(Heading("ServerParity"));

        // Either box changing sends both current states, so the model always receives the pair
        // together.
        _show.CheckedChanged += (_, _) => ApplyMessages();
        _all.CheckedChanged += (_, _) => ApplyMessages();
        foreach (var rb in new[] { _light, _dark, _system })
            rb.CheckedChanged += (s, _) =>
            {
                // Picking a button also raises CheckedChanged on the one being unchecked; the
                // Checked: true pattern keeps only the newly selected button, so one click calls
                // ThemeManager.Set once.
                if (!_loading && s is RadioButton { Checked: true } b)
                    ThemeManager.Set((ThemeChoice)b.Tag!, true);
            };

        // Runs after the handlers are attached, but _loading suppresses them, so building the
        // panel saves nothing.
        RefreshState();

        // A local function so it can use the facts table directly; it must run before facts is
        // added to Controls only in the sense that each call appends one caption and value row.
        void Fact(string caption, Label value)
        {
            // The post-increment gives the new row's index: the first call gets row = 0 and leaves
            // RowCount at 1.
            var row = facts.RowCount++;
            facts.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            facts.Controls.Add(new Label
            {
                Text = caption,
                AutoSize = true,
                Margin = new Padding(0, 3, 16, 3),
            }, 0, row);
            facts.Controls.Add(value, 1, row);
        }
    }

    private static Label Value() => new() { AutoSize = true, Margin = new Padding(0, 3, 0, 3) };

    /// <summary>
    /// Internal so other pages can reuse it; the bold font copies the message-box font, falling
    /// back to the default font when that is null.
    /// </summary>
    internal static Label Heading(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Dock = DockStyle.Top,
        Padding = new Padding(0, 10, 0, 4),
        Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Bold),
    };

    /// <summary>Fills the values and the checkboxes from the model. Never saves.</summary>
    public void RefreshState()
    {
        var a = _model.About();
        _installed.Text = a.InstalledVersion;
        _latest.Text = a.LatestVersion;
        _ratchet.Text = a.Ratchet;
        // The labels are filled before the flag is raised because setting their text triggers no
        // handler here.
        _loading = true;
        try
        {
            // Only _show is read back from the model; _all keeps whatever state it already has.
            _show.Checked = !_model.MessagesOff;
            // Each button is set from its own comparison, so with Choice equal to Dark only _dark
            // ends up checked.
            _light.Checked = ThemeManager.Choice == ThemeChoice.Light;
            _dark.Checked = ThemeManager.Choice == ThemeChoice.Dark;
            _system.Checked = ThemeManager.Choice == ThemeChoice.System;
        }
        finally { _loading = false; }
    }

    private void ApplyMessages()
    {
        // Skips the changes RefreshState makes, so reading from the model never writes it back.
        if (_loading) return;
        _model.SetMessages(_show.Checked, _all.Checked);
    }
}
