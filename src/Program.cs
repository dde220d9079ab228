/*
 * Entry point that picks one job from the first argument: a self-test, sample rendering, finishing
 * an update, uninstalling, installing when started from outside the install folder, or running the
 * app. The install, uninstall and update paths exit without showing the main window. When running
 * from the install folder, a named mutex keeps a single instance, and two named events let later
 * processes bring its overlay forward or make it quit.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        Native.DpiAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        string cmd = args.Length > 0 ? args[0] : "";

        if (cmd == "--selftest")
            return SelfTest.Run(args.Length > 1 ? args[1] : null);
        if (cmd == "--render-samples" && args.Length > 1)
            return SelfTest.Render(args[1]);

        if (cmd == "--finish-update")
        {
            // A missing or unparsable wait value becomes 0, because TryParse sets the out value to
            // 0 when it fails.
            int wait; int.TryParse(args.Length > 1 ? args[1] : "0", out wait);
            bool didUpdate;
            string upd = Updater.FinishUpdate(wait, out didUpdate, true);
            if (upd != null)
            {
                MessageBox.Show("更新できませんでした。\n" + upd + "\n\nいまの版はそのまま使えます。",
                                "ギミックタイマー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // If the update fails, the installed exe is started again so the current version
                // keeps running; any error while launching it is ignored.
                try { if (File.Exists(Installer.Exe))
                          System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Installer.Exe) { UseShellExecute = false }); } catch {}
                return 1;
            }
            return 0;
        }

        if (cmd == "--uninstall")
        {
            if (MessageBox.Show("ギミックタイマー をこのPCから消しますか？\n（設定と押した記録も消えます）",
                                "ギミックタイマー", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) !=
                    DialogResult.OK)
                return 0;
            // Sets the running instance's quit event, then pauses before files are removed; if no
            // instance is running, opening the event fails and is ignored.
            SignalQuit(); Thread.Sleep(600);
            Installer.Uninstall();
            MessageBox.Show("消しました。", "ギミックタイマー", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return 0;
        }

        // 置き場の外から動かしたとき：その場ではじめず、いまの置き場へ入れる。
        // 入れたら本体に「はじめて」役を頼んで帰る。
        if (!Installer.RunningInstalled)
        {
            SignalQuit();
            Thread.Sleep(800);
            string err = Installer.Install();
            if (err != null)
            {
                MessageBox.Show(err, "ギミックタイマー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Installer.Exe, "--welcome")
                { UseShellExecute = false, WorkingDirectory = Installer.Dir });
            }
            catch { }
            return 0;
        }

        bool created;
        // The constructor tries to take ownership of the mutex; created is false when another
        // process already holds that name.
        using (Mutex mx = new Mutex(true, MutexName, out created))
        {
            if (!created)
            {
                // A second launch only sets the first instance's show event and exits, so just one
                // window stays open.
                try { using (EventWaitHandle ev = EventWaitHandle.OpenExisting(ShowEventName)) ev.Set(); } catch { }
                return 0;
            }
            Data.LoadAll(null);
            using (var eventShow = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName))
            using (var eventQuit = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName + ".quit"))
            {
                var app = new AppMain(false);
                StartWatcher(eventShow, () => app.ShowOverlay(), app);
                StartWatcher(eventQuit, () => app.Quit(), app);
                Application.Run(app);
            }
        }
        return 0;
    }

    static void SignalQuit()
    {
        try { using (EventWaitHandle ev = EventWaitHandle.OpenExisting(ShowEventName + ".quit")) ev.Set(); }
        catch { }
    }

    // 別スレッドが受け取った合図を、窓を持つ側へ渡してから行う。
    static void StartWatcher(EventWaitHandle ev, Action act, AppMain app)
    {
        // Each event is AutoReset, so each Set wakes exactly one WaitOne; Invoke runs the action
        // on the window's thread, and if Invoke throws (for example after the form is gone) the
        // loop ends.
        Thread t = new Thread(delegate ()
        {
            while (true)
            {
                ev.WaitOne();
                try { app.Invoke(act); } catch { break; }
            }
        });
        // As a background thread, the watcher does not keep the process alive after
        // Application.Run returns.
        t.IsBackground = true;
        t.Start();
    }

    /// <summary>
    /// Separate processes find each other through these names, so the mutex and event names must
    /// not change.
    /// </summary>
    static readonly string MutexName = "DQXApp.Single.6f1c2b7e";
    static readonly string ShowEventName = "DQXApp.Show.6f1c2b7e";
}
