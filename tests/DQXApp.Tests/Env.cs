using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The app keeps static state (Settings.DirOverride, the tables), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Shared set-up: the tables once, a fresh settings folder per app, and a message pump.</summary>
static class Env
{
    static Env() { Data.LoadAll(null); }

    public static string NewDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "dqx-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        Settings.DirOverride = d;
        return d;
    }

    /// <summary>AppMain in test mode in a fresh folder; unlocked only through the code's own test hook.</summary>
    public static AppMain App(bool unlocked = true)
    {
        NewDir();
        var app = new AppMain(true);
        app.Heard.NoSendForTest = true;
        if (unlocked) app.Lic.AssumeCheckedForTest();
        return app;
    }

    /// <summary>The line under the countdown (the controller's message while it lasts).</summary>
    public static string Hint(AppMain app) { int d; return app.Ctrl.Render(out d).Hint; }

    /// <summary>Pumps messages (results come back through AppMain.Invoke) until done or the time is up.</summary>
    public static bool Pump(Func<bool> done, int ms = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.UtcNow > until) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }
}
