/*
 * Modal dialog that edits the four boolean fields of UserSettings. It also offers two immediate
 * actions, device linking and an update check, which run through delegates passed in and do not
 * depend on saving. Result starts as the incoming settings and is replaced only by SaveAndClose,
 * which also sets DialogResult to OK; MainForm reads Result only in that case. The Cancel button
 * and Esc close the dialog with Result unchanged.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrisaVan;

internal sealed class SettingsForm : Form
{
    internal UserSettings Result { get; private set; }
    /// <summary>
    /// Each checkbox mirrors one UserSettings field and is filled from the incoming settings in the
    /// constructor.
    /// </summary>
    private readonly CheckBox _keepTray = new() { Text = "Keep PrisaVan running in the system tray when the window is closed", AutoSize = true };
    private readonly CheckBox _startMinimized = new() { Text = "Start minimised in the system tray", AutoSize = true };
    private readonly CheckBox _runAtSignIn = new() { Text = "Run PrisaVan automatically when I sign in to Windows", AutoSize = true };
    private readonly CheckBox _automaticUpdates = new() { Text = "Automatically check for PrisaVan updates", AutoSize = true };

    internal SettingsForm(UserSettings settings, Func<Task> checkForUpdates, Func<string, Task<string>> linkDevice)
    {
        // Starting from the incoming settings means Result holds the unchanged values if the
        // dialog is cancelled.
        Result = settings;
        Text = "PrisaVan Settings";
        Icon = Icon.ExtractAssociatedIcon(RuntimeCompat.ProcessPath);
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(720, 700); Size = new Size(800, 740);
        Font = new Font("Segoe UI", 10);
        _keepTray.Checked = settings.KeepRunningInTray;
        _startMinimized.Checked = settings.StartMinimized;
        _runAtSignIn.Checked = settings.RunAtSignIn;
        _automaticUpdates.Checked = settings.AutomaticUpdates;

        // The row heights 100, 155, 165, 135 and 62 add up to 617, plus 36 of padding; AutoScroll
        // adds scroll bars when the client area is smaller.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), RowCount = 5, ColumnCount = 1, AutoScroll = true, BackColor = Color.White };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 100)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 155)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 165)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 135)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        var behaviour = Group("Windows behaviour", _keepTray, _startMinimized, _runAtSignIn);
        // Input is masked and converted to upper case as it is typed.
        var authCode = new TextBox { Width = 300, UseSystemPasswordChar = true, CharacterCasing = CharacterCasing.Upper };
        var mapsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12), WrapContents = false };
        mapsPanel.Controls.Add(new Label { Text = "One-time MAPS auth code", AutoSize = true });
        mapsPanel.Controls.Add(authCode);
        var linkButton = new Button { Text = "Link this device", AutoSize = true, Padding = new Padding(12, 5, 12, 5), Margin = new Padding(0, 8, 0, 0) };
        Branding.Primary(linkButton);
        // The code is cleared only when linking succeeds, so after a failure the user can retry
        // without retyping it; the exception's message is shown in the error box.
        linkButton.Click += async (_, _) =>
        {
            linkButton.Enabled = false;
            try
            {
                // The delegate's returned string is the text shown to the user on success.
                var message = await linkDevice(authCode.Text);
                authCode.Clear();
                MessageBox.Show(message, "PrisaVan", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The device could not be linked.\n\n" + ex.Message, "PrisaVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { linkButton.Enabled = true; }
        };
        mapsPanel.Controls.Add(linkButton);
        var connection = new GroupBox { Text = "MAPS connection", Dock = DockStyle.Fill, Padding = new Padding(8), Controls = { mapsPanel } };
        var updatesPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12), WrapContents = false };
        // This checkbox is saved with the settings, unlike the Check now button next to it.
        _automaticUpdates.Margin = new Padding(4, 5, 4, 12); updatesPanel.Controls.Add(_automaticUpdates);
        var checkButton = new Button { Text = "Check now", AutoSize = true, Padding = new Padding(12, 5, 12, 5) };
        Branding.Primary(checkButton);
        // Runs the check at once, whatever the checkbox state and whether or not the dialog is
        // saved.
        checkButton.Click += async (_, _) => { checkButton.Enabled = false; try { await checkForUpdates(); } finally { checkButton.Enabled = true; } };
        updatesPanel.Controls.Add(checkButton);
        var updates = new GroupBox { Text = "Updates", Dock = DockStyle.Fill, Padding = new Padding(8), Controls = { updatesPanel } };
        // Right-to-left flow puts Save, added first, at the far right with Cancel to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var save = new Button { Text = "Save settings", AutoSize = true, Padding = new Padding(12, 5, 12, 5) };
        // A button's DialogResult closes a modal form on its own, so Cancel needs no click
        // handler.
        var cancel = new Button { Text = "Cancel", AutoSize = true, Padding = new Padding(12, 5, 12, 5), DialogResult = DialogResult.Cancel };
        Branding.Primary(save);
        save.Click += (_, _) => SaveAndClose();
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);
        panel.Controls.Add(Branding.Header("PrisaVan Settings", "Windows behaviour, MAPS connection and updates", 100), 0, 0);
        panel.Controls.Add(behaviour, 0, 1);
        panel.Controls.Add(connection, 0, 2);
        panel.Controls.Add(updates, 0, 3);
        panel.Controls.Add(buttons, 0, 4);
        Controls.Add(panel);
        // Enter triggers Save and Esc triggers Cancel.
        AcceptButton = save; CancelButton = cancel;
    }

    /// <summary>
    /// Overwrites the Margin of every control passed in and stacks the controls vertically inside a
    /// titled GroupBox.
    /// </summary>
    private static GroupBox Group(string title, params Control[] controls)
    {
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12), WrapContents = false };
        foreach (var control in controls) { control.Margin = new Padding(4, 5, 4, 5); flow.Controls.Add(control); }
        return new GroupBox { Text = title, Dock = DockStyle.Fill, Padding = new Padding(8), Controls = { flow } };
    }

    private void SaveAndClose()
    {
        // The arguments are positional, in the order keep-in-tray, start minimised, run at
        // sign-in, automatic updates, and must stay in that order.
        Result = new UserSettings(
            _keepTray.Checked,
            _startMinimized.Checked,
            _runAtSignIn.Checked,
            _automaticUpdates.Checked);
        // Setting DialogResult makes ShowDialog in MainForm return OK, which is the only case in
        // which it reads Result.
        DialogResult = DialogResult.OK;
        Close();
    }
}
