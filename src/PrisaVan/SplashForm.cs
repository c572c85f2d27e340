/*
 * Shows a borderless, topmost splash window with the logo, product names and version above a
 * progress bar that a timer fills from 0 to 100. When the bar is full, the window hides, raises
 * Completed and then closes itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrisaVan;

internal sealed class SplashForm : Form
{
    internal event Action? Completed;
    private readonly ProgressBar _progress = new() { Width = 280, Height = 7, Minimum = 0, Maximum = 100 };
    /// <summary>
    /// At one step per 30 ms tick, filling takes at least about 3 seconds (100 × 30 ms), and longer
    /// if the UI thread is busy.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 };
    private int _value;
    internal SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(520, 330);
        BackColor = Branding.Pale;
        ShowInTaskbar = false;
        TopMost = true;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1, Padding = new Padding(20) };
        // Four fixed-height rows hold the logo, title, subtitle and version; the fifth row takes
        // the remaining height for the progress bar.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 155));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var logo = new PictureBox { Image = Branding.Logo(128), SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill, Margin = new Padding(0,5,0,4) };
        var title = new Label { Text = "PrisaVan", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Semibold", 24), ForeColor = Branding.DarkTeal };
        var subtitle = new Label { Text = "Dralarex Watch · MAPS monitoring", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11), ForeColor = Branding.Teal };
        // ToString(3) shows only major.minor.build, for example 2.4.1.
        var version = new Label { Text = "Version " + UpdateService.CurrentVersion().ToString(3), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9), ForeColor = Branding.Blue };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        bar.Controls.Add(_progress);
        // A flow panel does not centre its children, so left padding pushes the fixed 280-pixel
        // bar inward.
        bar.Padding = new Padding(90, 8, 0, 0);
        layout.Controls.Add(logo, 0, 0);
        layout.Controls.Add(title, 0, 1);
        layout.Controls.Add(subtitle, 0, 2);
        layout.Controls.Add(version, 0, 3);
        layout.Controls.Add(bar, 0, 4);
        Controls.Add(layout);
        _timer.Tick += (_, _) =>
        {
            // Math.Min caps the value so it never exceeds the bar's Maximum.
            _value = Math.Min(100, _value + 1);
            _progress.Value = _value;
            if (_value == 100)
            {
                _timer.Stop();
                // The form is hidden before Completed runs, so the topmost splash is off screen
                // while the handler works; Close comes last.
                Hide();
                Completed?.Invoke();
                Close();
            }
        };
        // Counting starts only once the form is visible, so the whole fill time is spent on
        // screen.
        Shown += (_, _) => _timer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer lives in a field rather than a components container, so it must be
            // disposed here explicitly.
            _timer.Dispose();
        }

        base.Dispose(disposing);
    }
}
