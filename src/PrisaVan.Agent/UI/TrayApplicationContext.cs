/*
 * Runs the agent as a tray-only Windows Forms application. The context owns the notification icon
 * and its menu, the scheduler and the update service, and it creates the main window only when it
 * is needed. Scheduler events and async work can finish on other threads, so the status, health
 * and window methods re-post themselves through a hidden control that was created on the UI
 * thread. The last status and the health flag are cached so that a new main window or a recreated
 * tray icon can show them. Update checks, whether manual or from a daily timer, pass through a
 * one-slot semaphore, and an accepted update launches its installer and exits the thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrisaVan;

internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _notifyIcon;
    private readonly Icon _runningIcon;
    private readonly Icon _issueIcon;
    // Windows Forms controls created on the UI thread are the target of
    // BeginInvoke, even after their window is hidden.
    private readonly Control _uiDispatcher = new();
    private readonly AgentScheduler _scheduler = new();
    private readonly UpdateService _updates = new();
    /// <summary>
    /// Single-slot gate: a check that cannot take it immediately is dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _updateGate = new(1, 1);
    /// <summary>
    /// 24 × 60 × 60 × 1000 = 86,400,000 ms, so the timer fires once a day while
    /// ApplyUpdatePreference keeps it running.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 24 * 60 * 60 * 1000 };
    /// <summary>
    /// Disabled so the menu shows the status as text without acting as a command.
    /// </summary>
    private readonly ToolStripMenuItem _statusItem = new("Starting…") { Enabled = false };
    private readonly TrayRecoveryWindow _trayRecovery;
    private MainForm? _mainForm;
    private SplashForm? _splashForm;
    private UserSettings _settings;
    /// <summary>
    /// Cached copy of the newest status, handed to a main window when EnsureMainForm creates one.
    /// </summary>
    private string _lastStatus = "Starting…";
    /// <summary>
    /// Read by EnsureTrayIconVisible so a recreated icon keeps the issue or running image.
    /// </summary>
    private bool _issueDetected;

    internal TrayApplicationContext()
    {
        _settings = UserSettings.Load();
        // A failure here is only logged, so the tray still starts.
        try { _settings.ApplyWindowsStartup(); }
        catch (Exception exception) { FileLogger.Error("Windows startup preference could not be applied.", exception); }

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open PrisaVan", null, (_, _) => ShowMainWindow());
        menu.Items.Add(_statusItem);
        menu.Items.Add(new ToolStripSeparator());
        // These async lambdas become async void handlers; SendNowAsync and CheckForUpdatesAsync
        // catch and log their own failures inside their bodies.
        menu.Items.Add("Send telemetry now", null, async (_, _) => await SendNowAsync());
        menu.Items.Add("Check for updates", null, async (_, _) => await CheckForUpdatesAsync(manual: true));
        menu.Items.Add("Settings", null, (_, _) => OpenSettings());
        menu.Items.Add("Open logs", null, (_, _) => OpenLogs());
        menu.Items.Add("About PrisaVan", null, (_, _) => ShowAbout());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit PrisaVan", null, (_, _) => ExitThread());

        _runningIcon = LoadIcon("PrisaVan.Assets.PrisaVanRunning.ico");
        _issueIcon = LoadIcon("PrisaVan.Assets.PrisaVanIssue.ico");
        _notifyIcon = new NotifyIcon
        {
            Icon = _runningIcon,
            Text = "Dralarex Watch " + UpdateService.CurrentVersion().ToString(3),
            ContextMenuStrip = menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();
        _trayRecovery = new TrayRecoveryWindow(EnsureTrayIconVisible);
        // Reading Handle forces the window handle to exist now, on the constructing UI thread, so
        // InvokeRequired and BeginInvoke work when called from other threads later.
        _ = _uiDispatcher.Handle;
        // Handlers are attached before Start, so status or health events raised during start-up
        // are not missed.
        _scheduler.StatusChanged += UpdateStatus;
        _scheduler.HealthStateChanged += UpdateTrayHealth;
        _scheduler.Start();

        _updateTimer.Tick += async (_, _) => await CheckForUpdatesAsync(manual: false);
        ApplyUpdatePreference();
        ShowStartupSplash();
        // The returned task is discarded; the first automatic check runs ten seconds after
        // start-up instead of waiting a full timer interval.
        if (_settings.AutomaticUpdates) _ = CheckForUpdatesAfterStartupAsync();
    }

    /// <summary>
    /// Shows the main window from the tray, switching to the UI thread when needed.
    /// </summary>
    internal void ShowMainWindow()
    {
        if (_uiDispatcher.InvokeRequired)
        {
            _uiDispatcher.BeginInvoke(new Action(ShowMainWindow));
            return;
        }
        EnsureMainForm().ShowFromTray();
    }

    private MainForm EnsureMainForm()
    {
        // Reuses the existing window unless it has been disposed, in which case a fresh one is
        // built.
        if (_mainForm is { IsDisposed: false })
        {
            return _mainForm;
        }

        // The window is given callbacks into this context, so its buttons share the same
        // scheduler, update gate and status reporting as the tray menu.
        _mainForm = new MainForm(
            _settings,
            SendNowAsync,
            () => CheckForUpdatesAsync(manual: true),
            LinkDeviceAsync,
            OpenLogs,
            ShowAbout,
            EnsureTrayIconVisible);
        _mainForm.ExitRequested += ExitThread;
        _mainForm.SettingsChanged += ApplySettings;
        // Seeds the new window with the cached status, since it missed the earlier updates.
        _mainForm.SetStatus(_lastStatus);
        return _mainForm;
    }

    /// <summary>Opens the standalone preferences dialogue from the tray context menu.</summary>
    private void OpenSettings()
    {
        // The main window is shown first so that the modal dialog has a visible owner.
        var owner = EnsureMainForm();
        owner.ShowFromTray();
        using var form = new SettingsForm(_settings, () => CheckForUpdatesAsync(manual: true), LinkDeviceAsync);
        // Only OK applies the result; cancelling leaves the current settings untouched.
        if (form.ShowDialog(owner) == DialogResult.OK) ApplySettings(form.Result);
    }

    private void ApplySettings(UserSettings settings)
    {
        try
        {
            // Save runs first, so if it throws, the stored settings, the window and the timer all
            // keep their old values.
            settings.Save();
            _settings = settings;
            _mainForm?.UpdateSettings(settings);
            ApplyUpdatePreference();
            UpdateStatus("Settings saved");
        }
        catch (Exception exception)
        {
            FileLogger.Error("Settings could not be saved.", exception);
            MessageBox.Show("PrisaVan could not save the settings.\n\n" + exception.Message,
                "PrisaVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ApplyUpdatePreference()
    {
        if (_settings.AutomaticUpdates)
        {
            _updateTimer.Start();
        }
        else
        {
            _updateTimer.Stop();
        }
    }

    private void ShowStartupSplash()
    {
        // The main window opens after the splash only when the start-minimized setting is off and
        // Windows did not launch the program; otherwise the splash only makes sure the tray icon
        // is shown.
        var showMainWindow = !_settings.StartMinimized && !Program.StartedByWindows;
        _splashForm = new SplashForm();
        if (showMainWindow)
        {
            _splashForm.Completed += ShowMainWindow;
        }
        else
        {
            _splashForm.Completed += EnsureTrayIconVisible;
        }
        // Clears the reference so that ExitThreadCore does not close a splash that has already
        // closed.
        _splashForm.FormClosed += (_, _) => _splashForm = null;
        _splashForm.Show();
    }

    private void EnsureTrayIconVisible()
    {
        // The window may report closing while WinForms is finishing its own
        // shutdown. Recovery must never resurrect a disposed UI control.
        if (_uiDispatcher.IsDisposed)
        {
            return;
        }
        if (_uiDispatcher.InvokeRequired)
        {
            _uiDispatcher.BeginInvoke(new Action(EnsureTrayIconVisible));
            return;
        }

        // Explorer can replace its shell window after a restart or crash. Recreating the
        // notification with the last known tray status keeps PrisaVan visible without
        // affecting its call-out scheduler.
        _notifyIcon.Visible = false;
        // Uses the cached health flag so the recreated icon matches the last reported state.
        _notifyIcon.Icon = _issueDetected ? _issueIcon : _runningIcon;
        _notifyIcon.Text = "Dralarex Watch " + UpdateService.CurrentVersion().ToString(3);
        _notifyIcon.Visible = true;
    }

    private async Task CheckForUpdatesAfterStartupAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(10));
        // Checks the setting again after the delay, because the user may have turned automatic
        // updates off in the meantime.
        if (_settings.AutomaticUpdates)
        {
            await CheckForUpdatesAsync(manual: false);
        }
    }

    private async Task CheckForUpdatesAsync(bool manual)
    {
        // WaitAsync(0) returns false at once while another check holds the gate; automatic checks
        // skip silently and manual ones tell the user.
        if (!await _updateGate.WaitAsync(0))
        {
            if (manual) MessageBox.Show("An update check is already running.", "PrisaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            UpdateStatus("Checking for updates…");
            var update = await _updates.CheckAsync(UpdateService.CurrentVersion(), default);
            if (update is null)
            {
                UpdateStatus("PrisaVan is up to date");
                if (manual) MessageBox.Show("You already have the latest version of PrisaVan.", "PrisaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var notes = string.IsNullOrWhiteSpace(update.ReleaseNotes)
                ? "A newer version of PrisaVan is available."
                : update.ReleaseNotes;
            // Automatic checks also show this prompt. Any answer other than Yes, including closing
            // the box, only records that an update is available.
            if (MessageBox.Show("PrisaVan " + update.Version.ToString(3) + " is available.\n\n" + notes + "\n\nDownload and install it now?",
                    "PrisaVan update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            {
                UpdateStatus("Update available");
                return;
            }

            UpdateStatus("Downloading PrisaVan " + update.Version.ToString(3) + "…");
            var installer = await _updates.DownloadAsync(update, default);
            FileLogger.Info("Verified PrisaVan " + update.Version.ToString(3) + " update; launching Windows Installer.");
            UpdateService.LaunchInstaller(installer);
            // ExitThread runs ExitThreadCore, which disposes the scheduler and the update service;
            // the finally block still releases the gate.
            ExitThread();
        }
        catch (Exception exception)
        {
            FileLogger.Error("Update check or installation failed.", exception);
            UpdateStatus("Update check failed — see logs");
            if (manual) MessageBox.Show("PrisaVan could not check for updates.\n\n" + exception.Message, "PrisaVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Released on every path, including the early returns, so later checks can still
            // enter.
            _updateGate.Release();
        }
    }

    private async Task SendNowAsync()
    {
        try { await _scheduler.SendNowAsync(); }
        catch (Exception exception)
        {
            FileLogger.Error("Manual telemetry send failed.", exception);
            // A failure ends as a five-second (5000 ms) balloon instead of an exception, so
            // callers such as LinkDeviceAsync carry on.
            _notifyIcon.ShowBalloonTip(5000, "PrisaVan", "Telemetry send failed. See logs for details.", ToolTipIcon.Error);
        }
    }

    private async Task<string> LinkDeviceAsync(string code)
    {
        var previousStatus = _lastStatus;
        UpdateStatus("Linking this device to MAPS…");
        AgentCredentials identity;
        try { identity = await _scheduler.EnrolAsync(code); }
        catch { UpdateStatus(previousStatus); throw; }
        UpdateStatus($"Linked to MAPS asset {identity.AssetId}");
        // A send failure after linking is only logged by SendNowAsync, so the success message is
        // still returned.
        await SendNowAsync();
        return $"This device is now linked to MAPS asset {identity.AssetId}.";
    }

    private void UpdateStatus(string status)
    {
        if (_uiDispatcher.InvokeRequired)
        {
            // Re-posts with the captured status, so _lastStatus and the controls are only changed
            // on the UI thread.
            _uiDispatcher.BeginInvoke(() => UpdateStatus(status));
            return;
        }

        _lastStatus = status;
        _statusItem.Text = status;
        _notifyIcon.Text = "Dralarex Watch " + UpdateService.CurrentVersion().ToString(3);
        _mainForm?.SetStatus(status);
    }

    private void UpdateTrayHealth(bool issueDetected)
    {
        if (_uiDispatcher.InvokeRequired)
        {
            _uiDispatcher.BeginInvoke(() => UpdateTrayHealth(issueDetected));
            return;
        }

        _issueDetected = issueDetected;
        _notifyIcon.Icon = issueDetected ? _issueIcon : _runningIcon;
    }

    private static Icon LoadIcon(string resourceName)
    {
        using var stream = typeof(TrayApplicationContext).Assembly.GetManifestResourceStream(resourceName);
        // A missing resource falls back to a copy of the system information icon. A loaded icon is
        // cloned before the using block disposes its stream.
        return stream is null
            ? (Icon)SystemIcons.Information.Clone()
            : (Icon)new Icon(stream).Clone();
    }

    private static void OpenLogs()
    {
        // Creating the folder first gives Explorer an existing path to open; the call does nothing
        // if the folder already exists.
        Directory.CreateDirectory(FileLogger.LogDirectory);
        Process.Start(new ProcessStartInfo("explorer.exe", FileLogger.LogDirectory) { UseShellExecute = true });
    }

    private static void ShowAbout()
    {
        MessageBox.Show(
            "PrisaVan " + UpdateService.CurrentVersion().ToString(3) + "\nWindows diagnostics agent for MAPS.",
            "About PrisaVan",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    /// <summary>
    /// The icon is hidden first so it leaves the tray at once. The dispatcher is disposed after the
    /// forms, so a late EnsureTrayIconVisible returns early. The base call comes last and ends the
    /// message loop.
    /// </summary>
    protected override void ExitThreadCore()
    {
        _notifyIcon.Visible = false;
        _splashForm?.Close();
        _trayRecovery.Dispose();
        _updateTimer.Stop();
        _updateTimer.Dispose();
        if (_mainForm is not null)
        {
            _mainForm.PrepareToExit();
            _mainForm.Close();
            _mainForm.Dispose();
        }
        _uiDispatcher.Dispose();
        _notifyIcon.Dispose();
        _runningIcon.Dispose();
        _issueIcon.Dispose();
        _scheduler.Dispose();
        _updates.Dispose();
        base.ExitThreadCore();
    }

    /// <summary>
    /// Receives Explorer's broadcast after Windows rebuilds its taskbar.
    /// The message is registered with the operating system; it is not a
    /// service IPC channel.
    /// </summary>
    private sealed class TrayRecoveryWindow : NativeWindow, IDisposable
    {
        private readonly Action _recover;
        /// <summary>
        /// RegisterWindowMessage gives every process the same id for the same string, which is how
        /// the Explorer broadcast is recognised here.
        /// </summary>
        private readonly int _taskbarCreatedMessage = RegisterWindowMessage("TaskbarCreated");

        internal TrayRecoveryWindow(Action recover)
        {
            _recover = recover;
            // Creates a hidden top-level window with no parent, used only to receive the
            // broadcast.
            CreateHandle(new CreateParams { Caption = "" });
        }

        protected override void WndProc(ref Message message)
        {
            if (message.Msg == _taskbarCreatedMessage)
            {
                _recover();
            }
            // After recovery, every message is still passed on to default handling.
            base.WndProc(ref message);
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                try { DestroyHandle(); }
                // Mono's X11 driver cannot destroy a window that belongs to no Control; the application is exiting anyway.
                catch (InvalidCastException) { }
            }
        }
    }
}
