using System.Diagnostics;
using Microsoft.Win32;

namespace SyvaLix.App;

/// <summary>
/// Per-user install (--install / --uninstall): the program's folder is copied to
/// <see cref="InstallDir"/> and started with --tray at logon. Shows nothing; Program.cs asks and reports.
/// </summary>
internal static class Installer
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SYVALIX");

    static string SourceDir => Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath))!;

    static bool RunningFromInstallDir => string.Equals(SourceDir.TrimEnd('\\', '/'),
        Path.GetFullPath(InstallDir).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Copies the exe, its dlls and config, and adds the logon entry.</summary>
    public static void Install()
    {
        // Kurulu kopyadan çalışıyorsa dosyalar zaten yerinde; yalnızca kayıt yenilenir
        if (!RunningFromInstallDir)
        {
            Directory.CreateDirectory(InstallDir);
            foreach (string file in Directory.GetFiles(SourceDir))
                File.Copy(file, Path.Combine(InstallDir, Path.GetFileName(file)), true);
        }
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        run.SetValue("SYVALIX", $"\"{Path.Combine(InstallDir, Path.GetFileName(Application.ExecutablePath))}\" --tray");
    }

    /// <summary>
    /// Removes the logon entry and the installed files. Run from the installed copy on Windows,
    /// the files are in use, so a hidden cmd deletes the folder a few seconds after this process ends.
    /// </summary>
    public static void Uninstall()
    {
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true))
            run?.DeleteValue("SYVALIX", false);
        if (!Directory.Exists(InstallDir)) return;
        if (RunningFromInstallDir && Environment.OSVersion.Platform == PlatformID.Win32NT)
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 3 /nobreak >nul & rmdir /s /q \"{InstallDir}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath(),
            });
        else
            Directory.Delete(InstallDir, true);
    }
}
