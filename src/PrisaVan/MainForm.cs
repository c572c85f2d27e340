/*
 * Main window of a tray-resident monitoring app. It shows a status line with a detail line beneath
 * it, a menu and a row of action buttons. Each action calls a delegate the caller passes in, and
 * the form reports back only through the ExitRequested and SettingsChanged events. Closing or
 * minimising the window hides it to the tray when KeepRunningInTray is set, unless PrepareToExit
 * has been called first. SetStatus and ShowFromTray may be called from any thread, because they
 * re-post themselves onto the UI thread.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrisaVan;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Shows the latest text passed to SetStatus; _detail below it holds a sentence that SetStatus
    /// picks from that text.
    /// </summary>
    private readonly Label _status = new()
    {
        Text = "Starting…",
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", 12),
        ForeColor = Branding.DarkTeal
    };
    private readonly Label _detail = new()
    {
        Text = "PrisaVan is preparing local system monitoring.",
        AutoSize = true,
        ForeColor = Color.DimGray
    };
    /// <summary>
    /// Replaced by OpenSettings or UpdateSettings, and read on every close and minimise to choose
    /// between hiding to the tray and exiting.
    /// </summary>
    private UserSettings _settings;
    /// <summary>
    /// Once PrepareToExit sets this, OnFormClosing and OnResize stop intercepting, so a close the
    /// caller starts is not cancelled or turned into a hide.
    /// </summary>
    private bool _applicationExit;
    /// <summary>
    /// Called after each hide so the user still has a tray icon to restore the window from.
    /// </summary>
    private readonly Action _ensureTrayVisible;
    internal event Action? ExitRequested;
    internal event Action<UserSettings>? SettingsChanged;

    internal MainForm(UserSettings settings, Func<Task> sendNow, Func<Task> checkUpdates,
        Func<string, Task<string>> linkDevice, Action openLogs, Action showAbout, Action ensureTrayVisible)
    {
        _settings = settings;
        _ensureTrayVisible = ensureTrayVisible;
        Text = "Dralarex Watch " + UpdateService.CurrentVersion().ToString(3);
        Icon = Icon.ExtractAssociatedIcon(RuntimeCompat.ProcessPath);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(660, 420);
        Size = new Size(760, 480);
        Font = new Font("Segoe UI", 10);

        var menu = new MenuStrip { BackColor = Color.White, ForeColor = Branding.DarkTeal };
        var settingsMenu = new ToolStripMenuItem("Settings");
        settingsMenu.DropDownItems.Add("Open settings", null, (_, _) => OpenSettings(checkUpdates, linkDevice));
        settingsMenu.DropDownItems.Add(new ToolStripSeparator());
        settingsMenu.DropDownItems.Add("Exit PrisaVan", null, (_, _) => ExitRequested?.Invoke());
        var help = new ToolStripMenuItem("Help");
        help.DropDownItems.Add("Check for updates", null, async (_, _) => await checkUpdates());
        help.DropDownItems.Add("Open logs", null, (_, _) => openLogs());
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add("About PrisaVan", null, (_, _) => showAbout());
        menu.Items.Add(settingsMenu);
        menu.Items.Add(help);
        MainMenuStrip = menu;

        var header = Branding.Header("PrisaVan", "Dralarex Watch · MAPS device health monitoring", 115);
        header.Dock = DockStyle.Top;
        var status = new GroupBox
        {
            Text = "Monitoring status",
            Dock = DockStyle.Top,
            Height = 145,
            Padding = new Padding(22),
            ForeColor = Branding.Ink
        };
        _status.Location = new Point(24, 36);
        _detail.Location = new Point(25, 72);
        status.Controls.Add(_status);
        status.Controls.Add(_detail);
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 72,
            Padding = new Padding(0, 12, 0, 8),
            FlowDirection = FlowDirection.LeftToRight
        };
        actions.Controls.Add(ActionButton("Send telemetry now", async () => await sendNow()));
        actions.Controls.Add(ActionButton("Check for updates", async () => await checkUpdates()));
        actions.Controls.Add(ActionButton("Open logs", () => { openLogs(); return Task.CompletedTask; }));
        actions.Controls.Add(ActionButton("Settings", () => { OpenSettings(checkUpdates, linkDevice); return Task.CompletedTask; }));
        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24) };
        content.Controls.Add(actions);
        content.Controls.Add(status);
        // WinForms docks controls in reverse of the order they were added, so the menu sits at the
        // very top, the header under it, and the content fills the rest; inside content the same
        // rule puts the status group above the actions row.
        Controls.Add(content);
        Controls.Add(header);
        Controls.Add(menu);
        FormClosing += OnFormClosing;
        Resize += OnResize;
    }

    internal void SetStatus(string status)
    {
        // BeginInvoke posts the call and returns at once, so a background caller does not wait for
        // the UI thread.
        if (InvokeRequired) BeginInvoke(new Action(() => SetStatus(status)));
        else
        {
            _status.Text = status;
            // The match is a case-insensitive substring: "Upload failed" or "Network error" gets
            // the retry sentence, while "Connected" gets the normal one.
            _detail.Text = status.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           status.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0
                ? "PrisaVan remains active and will retry automatically. Open logs for details."
                : "PrisaVan is running and will report device health automatically.";
        }
    }
    internal void ShowFromTray()
    {
        if (InvokeRequired) BeginInvoke(new Action(ShowFromTray));
        else { Show(); WindowState = FormWindowState.Normal; Activate(); BringToFront(); }
    }
    internal void UpdateSettings(UserSettings settings) => _settings = settings;
    internal void PrepareToExit() => _applicationExit = true;

    private void OpenSettings(Func<Task> checkUpdates, Func<string, Task<string>> linkDevice)
    {
        // The dialog is disposed when this method returns, so its Result is read before that.
        using var form = new SettingsForm(_settings, checkUpdates, linkDevice);
        // On Cancel, Esc or the close box, _settings stays as it was and SettingsChanged is not
        // raised.
        if (form.ShowDialog(this) != DialogResult.OK) return;
        _settings = form.Result;
        SettingsChanged?.Invoke(_settings);
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Returning without setting Cancel lets the close go ahead.
        if (_applicationExit)
        {
            return;
        }
        // Only user closes are intercepted, so closes for other reasons, such as a Windows
        // shutdown, pass straight through.
        if (e.CloseReason == CloseReason.UserClosing && _settings.KeepRunningInTray)
        {
            e.Cancel = true;
            Hide();
            _ensureTrayVisible();
        }
        else if (e.CloseReason == CloseReason.UserClosing)
        {
            // Without tray mode the close is still cancelled and raised as ExitRequested, so the
            // window stays open until the handler shuts down.
            e.Cancel = true;
            ExitRequested?.Invoke();
        }
    }

    private void OnResize(object? sender, EventArgs e)
    {
        if (_applicationExit || WindowState != FormWindowState.Minimized || !_settings.KeepRunningInTray)
            return;
        // The hide is posted so it runs after the resize event finishes; the form may be disposed
        // by the time it runs, hence the check.
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed) return;
            Hide();
            _ensureTrayVisible();
        }));
    }

    /// <summary>
    /// Disables the button while its task runs, so repeated clicks cannot start overlapping calls;
    /// finally re-enables it after the await even if the task throws, unless the form was closed
    /// meanwhile.
    /// </summary>
    private static Button ActionButton(string text, Func<Task> action)
    {
        var button = new Button { Text = text, AutoSize = true, Padding = new Padding(10, 5, 10, 5), Margin = new Padding(0, 0, 10, 0) };
        Branding.Primary(button);
        button.Click += async (_, _) =>
        {
            button.Enabled = false;
            try { await action(); }
            finally { if (!button.IsDisposed) button.Enabled = true; }
        };
        return button;
    }
}
