/*
 * Enforces one running instance per session with a named mutex, then picks a mode from the
 * arguments: a self-test that writes its report to a file, a hidden preview or UI check that runs
 * once and closes the window, or the normal editor. The mutex is released in OnExit.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace DuckyManager;

public partial class App : Application
{
    private Mutex? instanceLock;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Requesting initial ownership makes created false when another process already holds the
        // name; the Local prefix scopes the name to the current session.
        instanceLock = new Mutex(true, @"Local\DuckyDeskProfileEditor", out var created);
        if (!created)
        {
            instanceLock.Dispose();
            // Cleared so OnExit does not release a mutex this process never owned.
            instanceLock = null;
            MessageBox.Show("Priralor Keyboard is already open.", "Priralor Keyboard");
            Shutdown(1);
            return;
        }

        if (e.Args.Length == 2 && e.Args[0] == "--self-test")
        {
            try
            {
                File.WriteAllText(e.Args[1], SelfTests.Run());
                Shutdown(0);
            }
            catch (Exception ex)
            {
                File.WriteAllText(e.Args[1], ex.ToString());
                Shutdown(1);
            }
            return;
        }

        var window = new DeskWindow();
        MainWindow = window;
        if (e.Args.Length >= 2 && e.Args[0] is "--preview" or "--ui-test")
        {
            window.ShowInTaskbar = false;
            window.ShowActivated = false;
            // Placed far off-screen and not activated so the check can render without appearing or
            // taking focus.
            window.Left = -20000;
            window.Top = 0;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, _) =>
            {
                // Stopped first so the check runs once only.
                timer.Stop();
                try
                {
                    if (e.Args[0] == "--ui-test")
                    {
                        window.CheckEditor();
                        File.WriteAllText(e.Args[1], "PASS: UI key assignment, layer isolation, macro slots, lighting and disconnected write gate. No keyboard writes.");
                    }
                    else window.SavePreview(e.Args[1]);
                }
                catch (Exception ex)
                {
                    File.WriteAllText(e.Args[1] + ".error.txt", ex.ToString());
                }
                finally { window.Close(); }
            };
            window.Show();
            timer.Start();
        }
        else window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        instanceLock?.ReleaseMutex();
        instanceLock?.Dispose();
        base.OnExit(e);
    }
}
