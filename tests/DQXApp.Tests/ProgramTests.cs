/*
 * Runs the built program as a child mono process and checks what it prints and the code it exits
 * with. The self-test command must report every check in a fixed order, run one named check, or
 * fail on an unknown name. The sample renderer must write one PNG per page, home plus each tool,
 * each the size of the overlay on that page.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class ProgramTests
{
    /// <summary>作った exe を子として動かす（DISPLAY・MONO_PATH・LD_LIBRARY_PATH は受け継ぐ）</summary>
    static int Run(string args, out string[] lines)
    {
        // The assembly path is quoted so a path with spaces stays one argument, and the child runs
        // from the temp folder.
        var psi = new ProcessStartInfo("mono", "\"" + typeof(AppMain).Assembly.Location + "\" " + args)
        {
            UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8,
            WorkingDirectory = Path.GetTempPath(),
        };
        using (var p = Process.Start(psi))
        {
            // All output is read before waiting, so a child that fills the pipe cannot stall while
            // the test waits for it to exit.
            string all = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            // Blank entries are dropped and a trailing \r is trimmed, so the lines compare the
            // same whether the child ends them with \n or \r\n.
            lines = all.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
            return p.ExitCode;
        }
    }

    [Fact]
    public void SelfTestRunsEveryCheckOrOneAndRefusesUnknown()
    {
        string[] lines;
        Assert.Equal(0, Run("--selftest", out lines));
        Assert.Equal(new[] { "tables", "press", "settings", "window", "voice", "heard", "party" }.Select(n => n + ": ok"), lines);
        Assert.Equal(0, Run("--selftest tables", out lines));
        Assert.Equal(new[] { "tables: ok" }, lines);
        // An unknown check name gives exit code 1 and exactly one output line, which starts with
        // that name and NG.
        Assert.Equal(1, Run("--selftest nosuch", out lines));
        Assert.StartsWith("nosuch: NG", Assert.Single(lines));
    }

    [Fact]
    public void RenderSamplesWritesAPageSizedPngPerPage()
    {
        string dir = Path.Combine(Env.NewDir(), "out");
        string[] lines;
        Assert.Equal(0, Run("--render-samples \"" + dir + "\"", out lines));
        var app = Env.App();
        try
        {
            var o = app.OverlayForTest;
            Action<string> same = name =>
            {
                using (var img = Image.FromFile(Path.Combine(dir, name + ".png")))
                    Assert.Equal(o.Size, img.Size);
            };
            same("home");
            foreach (var t in ToolDef.All) { app.OpenTool(t); same(t.Id); }
            // One file for home plus one per tool, and nothing else in the folder.
            Assert.Equal(1 + ToolDef.All.Length, Directory.GetFiles(dir, "*.png").Length);
        }
        finally { app.Quit(); }
    }
}
