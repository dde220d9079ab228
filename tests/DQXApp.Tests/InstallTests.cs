/*
 * Installer tests that run the built assembly in child processes. Each child gets HOME and the XDG
 * folders inside a fresh temp folder, so the copy and Mono's file-based registry land there. The
 * first start must copy the exe byte for byte, write uninstall values and start the installed copy
 * with --welcome. Child.KillUnder then finds and stops that copy through /proc. Uninstall must
 * remove both folders and the registry key. The last test stays in-process, because Mono named
 * events are shared only inside one process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// 子プロセスで動かす。Mono は HOME を起動時に覚え、レジストリもその下に置くので、
/// 置き場を変えるには別プロセスにするしかない。本物の ~/.local/share には触らない。
/// </summary>
static class Child
{
    /// <summary>
    /// Runs a program with HOME and the XDG data and config folders pointed under home, creating
    /// home first. It waits up to 60 seconds, and on timeout kills the child and throws.
    /// </summary>
    public static int Run(string home, string file, string args)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "share");
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        Directory.CreateDirectory(home);
        using (var p = Process.Start(psi))
        {
            if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(file + " " + args); }
            return p.ExitCode;
        }
    }

    /// <summary>
    /// The exe path is quoted so that a temp path containing spaces stays one argument.
    /// </summary>
    public static int Mono(string home, string exe, string args = "") { return Run(home, "mono", "\"" + exe + "\" " + args); }

    /// <summary>コマンド行に dir を含むプロセスを待って（ms まで）、番号で止める。見つけたコマンド行を返す。</summary>
    public static List<string> KillUnder(string dir, int ms = 10000)
    {
        // Polls /proc every 50 ms until at least one matching process is seen or the deadline
        // passes; with ms 0 it makes exactly one pass.
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        var found = new Dictionary<int, string>();
        while (true)
        {
            foreach (var d in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(d), out pid)) continue;
                // cmdline separates arguments with NUL, so they are joined with spaces before
                // matching. Processes that exit mid-scan make the read throw, and that is ignored.
                try { var c = File.ReadAllText(d + "/cmdline").Replace('\0', ' '); if (c.Contains(dir)) found[pid] = c; } catch { }
            }
            if (found.Count > 0 || DateTime.UtcNow > until) break;
            Thread.Sleep(50);
        }
        // Kill errors are ignored because a listed process may already have exited.
        foreach (var pid in found.Keys) try { using (var p = Process.GetProcessById(pid)) p.Kill(); } catch { }
        return found.Values.ToList();
    }
}

public class InstallTests
{
    /// <summary>
    /// The assembly under test is the app itself, so children run the same bytes the tests load.
    /// </summary>
    static readonly string Built = typeof(AppMain).Assembly.Location;

    static string NewHome() { return Path.Combine(Path.GetTempPath(), "dqx-home-" + Guid.NewGuid().ToString("N")); }

    /// <summary>はじめての起動（置き場の外から）。入ったあと立ち上がった本体は止める。</summary>
    static List<string> FirstStart(string home)
    {
        Assert.Equal(0, Child.Mono(home, Built));
        // The installed copy runs from under share, so only processes started from there are
        // stopped.
        return Child.KillUnder(Path.Combine(home, "share"));
    }

    static string UninstallValues(string home)
    {
        var reg = Path.Combine(home, ".mono", "registry");
        // Mono keeps each registry key as a values.xml inside a folder tree. The uninstall key is
        // picked by its path, and null is returned when there is no registry folder or no such
        // key.
        return Directory.Exists(reg) ? Directory.GetFiles(reg, "values.xml", SearchOption.AllDirectories).SingleOrDefault(f => f.Contains("/uninstall/dqxapp/")) : null;
    }

    [Fact]
    public void FirstStartCopiesItselfRegistersAndStartsTheInstalledCopy()
    {
        string home = NewHome(), dir = Path.Combine(home, "share", "Programs", "DQXApp"), exe = Path.Combine(dir, "DQXApp.exe");
        try
        {
            var started = FirstStart(home);
            // The installed exe must be an exact copy of the built one.
            Assert.Equal(File.ReadAllBytes(Built), File.ReadAllBytes(exe));
            Assert.Contains(started, c => c.Contains(exe + " --welcome"));
            var v = XDocument.Load(UninstallValues(home)).Root.Elements("value").ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
            Assert.Equal(Installer.DisplayName, v["DisplayName"]);
            Assert.Equal("1.14.1", v["DisplayVersion"]);
            Assert.Equal(dir, v["InstallLocation"]);
            Assert.Equal("\"" + exe + "\" --uninstall", v["UninstallString"]);
        }
        finally { Child.KillUnder(home, 0); try { Directory.Delete(home, true); } catch { } }
    }

    [Fact]
    public void UninstallRemovesWhatInstallWrote()
    {
        string home = NewHome(), share = Path.Combine(home, "share");
        try
        {
            FirstStart(home);
            // Stands in for the settings folder, so the test can check that uninstall also removes
            // user settings.
            Directory.CreateDirectory(Path.Combine(share, "DQXApp"));   // Settings.Dir
            File.WriteAllText(Path.Combine(share, "DQXApp", "settings.json"), "{}");
            Assert.NotNull(UninstallValues(home));
            // --uninstall は確認の窓を出すので、OK のあとに呼ぶ Installer.Uninstall を子プロセスで直に呼ぶ
            Assert.Equal(0, Child.Run(home, "csharp", "-e 'System.Reflection.Assembly.LoadFrom(\"" + Built + "\").GetType(\"Installer\").GetMethod(\"Uninstall\").Invoke(null, null);'"));
            Assert.False(Directory.Exists(Path.Combine(share, "Programs", "DQXApp")));
            Assert.False(Directory.Exists(Path.Combine(share, "DQXApp")));
            Assert.Null(UninstallValues(home));
        }
        finally { Child.KillUnder(home, 0); try { Directory.Delete(home, true); } catch { } }
    }

    [Fact]
    public void QuitSignalReachesTheRunningAppThroughTheWatcher()
    {
        // Mono の名前つきイベントはプロセスの中だけで共有される（別プロセスの二重起動は確かめられない）。
        // ここでは Main と同じ名前のイベントを見張り、SignalQuit の合図でアプリが閉じることを見る。
        var app = Env.App();
        try
        {
            const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Static;
            // The quit event name is the show-event name with ".quit" added.
            string name = (string)typeof(Program).GetField("ShowEventName", Any).GetValue(null) + ".quit";
            var quit = new EventWaitHandle(false, EventResetMode.AutoReset, name);   // 見張りが待つので閉じない
            // The watcher gets the event, the quit action and the app; SignalQuit then sets the
            // same named event.
            typeof(Program).GetMethod("StartWatcher", Any).Invoke(null, new object[] { quit, (Action)(() => app.Quit()), app });
            typeof(Program).GetMethod("SignalQuit", Any).Invoke(null, null);
            // Quit disposes the overlay, so the watcher's action has run once IsDisposed turns
            // true.
            Assert.True(Env.Pump(() => app.OverlayForTest.IsDisposed, 10000));
        }
        finally { if (!app.OverlayForTest.IsDisposed) app.Quit(); }
    }
}
