using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PrisaVan.Tests;

public class TrayApplicationTests
{
    [Fact]
    public void Start_shows_the_main_window_after_the_splash_and_Exit_closes_every_form()
    {
        // StartMinimized is false, so the main window is expected to appear without ShowMainWindow
        // being called.
        new UserSettings(KeepRunningInTray: true, StartMinimized: false, RunAtSignIn: false, AutomaticUpdates: false).Save();
        var context = new TrayApplicationContext();

        MainForm? main = null;
        // No message loop runs in a test, so DoEvents pumps the splash and the main window. Only a
        // visible MainForm ends the wait, which gives up after 30 seconds.
        for (var clock = Stopwatch.StartNew(); main is null && clock.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(10))
        {
            Application.DoEvents();
            main = Application.OpenForms.OfType<MainForm>().FirstOrDefault(form => form.Visible);
        }

        Assert.NotNull(main);
        Assert.Equal("Dralarex Watch 1.0.0", main!.Text);
        Assert.Contains(Texts(main), text => text.StartsWith("PrisaVan is running") || text.StartsWith("PrisaVan remains active"));
        // The asserts below need ExitThread to have closed and disposed every form before it
        // returns.
        context.ExitThread();
        Assert.True(main.IsDisposed);
        Assert.Empty(Application.OpenForms);
    }

    [Fact]
    public void A_refused_link_puts_back_the_status_shown_before_it()
    {
        new UserSettings(KeepRunningInTray: true, StartMinimized: true, RunAtSignIn: false, AutomaticUpdates: false).Save();
        var context = new TrayApplicationContext();
        try
        {
            context.ShowMainWindow();
            var main = Application.OpenForms.OfType<MainForm>().Single();
            var before = Texts(main).ToList();
            // LinkDeviceAsync is non-public, so renaming it fails only when this test runs.
            var linkDevice = typeof(TrayApplicationContext).GetMethod("LinkDeviceAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;

            // A whitespace-only code must be refused. Reading the message through InnerException
            // expects the Task to fault rather than Invoke to throw.
            var linking = (Task<string>)linkDevice.Invoke(context, new object[] { "  " });
            for (var clock = Stopwatch.StartNew(); !linking.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(10))
                Application.DoEvents();

            Assert.Equal("Enter the MAPS one-time auth code.", linking.Exception?.InnerException?.Message);
            // Every control's text, in order, must match the snapshot taken before the link
            // attempt.
            Assert.Equal(before, Texts(main));
        }
        finally
        {
            context.ExitThread();
        }
    }

    [Fact]
    public void Closing_the_main_window_hides_it_to_the_tray_or_exits_as_KeepRunningInTray_says()
    {
        var settings = new UserSettings(KeepRunningInTray: true, StartMinimized: false, RunAtSignIn: false, AutomaticUpdates: false);
        var exits = 0;
        using var main = new MainForm(settings, () => Task.CompletedTask, () => Task.CompletedTask,
            Task.FromResult, () => { }, () => { }, () => { });
        main.ExitRequested += () => exits++;

        main.Show();
        main.Close();
        // With KeepRunningInTray on, Close only hides the form: it stays undisposed and no exit is
        // raised.
        Assert.False(main.Visible);
        Assert.False(main.IsDisposed);
        Assert.Equal(0, exits);

        // The record is immutable, so the changed copy has to be handed to the form.
        main.UpdateSettings(settings with { KeepRunningInTray = false });
        main.Show();
        main.Close();
        Assert.Equal(1, exits);
    }

    /// <summary>
    /// Depth-first: each child's text comes before its descendants' texts. The control's own Text
    /// is left out.
    /// </summary>
    private static IEnumerable<string> Texts(Control control) =>
        control.Controls.Cast<Control>().SelectMany(child => Texts(child).Prepend(child.Text));
}
