/*
 * Installs the running executable into a per-user folder under LocalApplicationData\Programs and
 * keeps its shortcuts and uninstall entry in step. Install copies itself in through SwapIn, which
 * writes a sibling ".new" file and then replaces the target. It then refreshes the Start-menu
 * shortcut, adds a desktop shortcut only on first install, and writes a current-user uninstall
 * entry. It returns null on success or a message on failure. Uninstall removes the shortcuts, the
 * registry key and the settings folder. If the app is running from the install folder, a delayed
 * cmd command removes that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// インストール／更新／アンインストール。
/// </summary>
static class Installer
{
    public const string Version = "1.14.1";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DQXApp";
    public const string DisplayName = "ギミックタイマー";
    const string LegacyName = "DQXApp（ルベ・デルメゼタイマー）";

    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                             "Programs", "DQXApp");
    public static string Exe => Path.Combine(Dir, "DQXApp.exe");
    static string Lnk => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), DisplayName + ".lnk");
    static string DesktopLnk => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), DisplayName + ".lnk");
    static string LegacyLnk => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), LegacyName + ".lnk");

    static string Self => Path.GetFullPath(Application.ExecutablePath);

    /// <summary>
    /// Full paths are compared case-insensitively, so differences in path casing still count as the
    /// installed copy.
    /// </summary>
    public static bool RunningInstalled => string.Equals(Self, Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase);
    public static bool Installed => File.Exists(Exe);

    /// <summary>
    /// 差し替え。旧EXEは開いたままでも Move/Replace は通る。新ファイルを横に書いてから名前を入れ替えることで、
    /// 書き込み途中のEXEが起動されることがない。
    /// </summary>
    public static void SwapIn(string source, string dest)
    {
        // Both temporary names sit beside dest so that Replace and Move stay within the same
        // folder.
        string next = dest + ".new", bak = dest + ".bak";
        try
        {
            File.Copy(source, next, true);
            if (File.Exists(dest))
            {
                // Replace keeps the old file as ".bak". That backup is then deleted on a
                // best-effort basis.
                File.Replace(next, dest, bak);
                try { File.Delete(bak); } catch { }
            }
            else
            {
                File.Move(next, dest);
            }
        }
        catch
        {
            // Any half-written ".new" file is removed before the error is rethrown for Install to
            // turn into a message.
            try { if (File.Exists(next)) File.Delete(next); } catch { }
            throw;
        }
    }

    /// <summary>
    /// 入れる。入った場所（このファイルが今ある場所）が違っていれば入れ替える。
    /// 開いたままでも入れ替えられる。
    /// </summary>
    public static string Install()
    {
        // This is read before SwapIn because Exe always exists after a successful copy.
        bool firstTime = !File.Exists(Exe);   // 始めて入れるときだけショートカットを置く
        try
        {
            Directory.CreateDirectory(Dir);
            SwapIn(Self, Exe);
        }
        catch (Exception e)
        {
            // 起動中は入れ替えようがなかった
            if (e is IOException || e is UnauthorizedAccessException)
                return "DQXApp が起動中のため、入れ替えられませんでした。\n" +
                       "タスクトレイ（画面右下）の DQXApp のアイコンを右クリックして「終了」してから、もう一度開いてください。";
            return "インストールできませんでした（" + e.GetType().Name + "）";
        }

        try { if (File.Exists(LegacyLnk)) File.Delete(LegacyLnk); } catch { }
        // Shortcut failures are ignored, and the install still returns success.
        try { ShellLink.Create(Lnk, Exe, "ルベ・デルメゼのタイマー（ゲームに重ねるウィンドウ）"); } catch { }
        // デスクトップは初回だけ。消した人をあとから押しのけない
        if (firstTime)
            try { ShellLink.Create(DesktopLnk, Exe, "ルベ・デルメゼのタイマー（ゲームに重ねるウィンドウ）"); } catch { }

        try
        {
            // Writing under HKCU needs no administrator rights. This key is what the system
            // uninstall list reads.
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", DisplayName);
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", DisplayName);
                k.SetValue("DisplayIcon", Exe + ",0");
                k.SetValue("InstallLocation", Dir);
                // Uninstalling from the system list runs the installed executable with
                // --uninstall.
                k.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The size is in kilobytes with a minimum of 1, so a 500-byte file records 1.
                k.SetValue("EstimatedSize", (int)Math.Max(1, new FileInfo(Exe).Length / 1024), RegistryValueKind.DWord);
            }
        }
        catch { }
        // Null is the success signal, and any string is a message for the user.
        return null;
    }

    /// <summary>
    /// 消す。走っているファイルは消せないので、終わったあとに消す窓を開けて、
    /// このアプリは先に終わる。
    /// </summary>
    public static void Uninstall()
    {
        // Every cleanup step swallows its own failure, so one failing step does not stop the
        // others.
        try { if (File.Exists(Lnk)) File.Delete(Lnk); } catch { }
        try { if (File.Exists(LegacyLnk)) File.Delete(LegacyLnk); } catch { }
        try { if (File.Exists(DesktopLnk)) File.Delete(DesktopLnk); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        try { if (Directory.Exists(Settings.Dir)) Directory.Delete(Settings.Dir, true); } catch { }

        if (!Directory.Exists(Dir)) return;
        // Outside the install folder, the folder can be deleted right away.
        if (!RunningInstalled)
        {
            // インストール先から動いていないので、その場で消せる
            try { Directory.Delete(Dir, true); } catch { }
            return;
        }
        try
        {
            // 走っている自分は消せないので、少し待ってから消す
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                                           "/d /c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + Dir + "\"")
            {
                CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath()
            };
            Process.Start(psi);
        }
        catch { }
    }
}
