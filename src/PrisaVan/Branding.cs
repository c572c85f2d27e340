/*
 * Holds the brand colours and WinForms styling helpers: a header panel with a title and subtitle,
 * a teal flat button look, and a drawn circular placeholder logo.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PrisaVan;

/// <summary>Dralarex Watch colours and the shared header, button and logo styling.</summary>
internal static class Branding
{
    internal static readonly Color DarkTeal = Color.FromArgb(0, 84, 92);
    internal static readonly Color Teal = Color.FromArgb(0, 128, 128);
    internal static readonly Color Blue = Color.FromArgb(31, 94, 160);
    internal static readonly Color Pale = Color.FromArgb(234, 245, 245);
    internal static readonly Color Ink = Color.FromArgb(33, 37, 41);

    internal static Panel Header(string title, string subtitle, int height)
    {
        var panel = new Panel { Height = height, Dock = DockStyle.Fill, BackColor = DarkTeal, Padding = new Padding(24, 14, 24, 10) };
        // Both labels dock Top, and the title is added last, so it docks first and sits above the
        // subtitle.
        panel.Controls.Add(new Label { Text = subtitle, Dock = DockStyle.Top, Height = 28, ForeColor = Pale, Font = new Font("Segoe UI", 10) });
        panel.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 44, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 20) });
        return panel;
    }

    internal static void Primary(Button button)
    {
        // BackColor only paints with visual styles off. FlatStyle.Flat is what lets the
        // FlatAppearance border colour apply.
        button.UseVisualStyleBackColor = false;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = DarkTeal;
        button.BackColor = Teal;
        button.ForeColor = Color.White;
    }

    /// <summary>A plain placeholder until the product artwork is supplied.</summary>
    internal static Image Logo(int size)
    {
        var logo = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(logo);
        // Clearing to transparent keeps the corners outside the circle see-through.
        graphics.Clear(Color.Transparent);
        using var brush = new SolidBrush(Teal);
        // A size of 32 draws a 31-pixel ellipse from 0,0, so its right and bottom edges stay
        // inside the bitmap.
        graphics.FillEllipse(brush, 0, 0, size - 1, size - 1);
        return logo;
    }
}
