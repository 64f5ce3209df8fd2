using System.Diagnostics;
using System.Security.Principal;
using SyvaLix.Common;

namespace SyvaLix.App;

static class Program
{
    internal static EventWaitHandle? ShowSignal { get; private set; }
    static string ExePath => Environment.ProcessPath ?? Application.ExecutablePath;

    [STAThread]
    static void Main(string[] args)
    {
        // Service mode runs before any Windows Forms setup and shows no dialogs; the machine-wide
        // flag must be set before RemoteService.Run so settings resolve to the shared location.
        if (args.Contains("--service"))
        {
            AppSettings.MachineWide = true;
            RemoteService.Run();
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
            MessageBox.Show(e.Exception.Message, "SYVALIX - Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);

        if (args.Contains("--install-service") || args.Contains("--uninstall-service"))
        {
            bool quiet = args.Contains("--quiet");
            bool install = args.Contains("--install-service");
            // Without admin rights the same switches are passed to an elevated copy of this
            // executable, and its exit code becomes this process's exit code.
            if (!IsAdmin())
            {
                Environment.ExitCode = RelaunchElevated((install ? "--install-service" : "--uninstall-service") + (quiet ? " --quiet" : ""));
                return;
            }
            try
            {
                if (install) ServiceControl.Install(); else ServiceControl.Uninstall();
                if (!quiet) MessageBox.Show(install ? "SYVALIX hizmeti kuruldu ve başlatıldı." : "SYVALIX hizmeti kaldırıldı.", "SYVALIX", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                if (!quiet) MessageBox.Show(ex.Message, "SYVALIX", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A nonzero exit code lets a quiet caller detect the failure, since no dialog is
                // shown.
                Environment.ExitCode = 1;
            }
            return;
        }

        if (args.Contains("--agent"))
        {
            AgentMode.ActivateAgent();
            Application.Run(new AgentContext());
            return;
        }

        if (args.Contains("--install") || args.Contains("--uninstall"))
        {
            bool quiet = args.Contains("--quiet");
            try
            {
                if (args.Contains("--install"))
                {
                    Installer.Install();
                    if (!quiet) MessageBox.Show("SYVALIX kuruldu:\r\n" + Installer.InstallDir, "SYVALIX", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (quiet || MessageBox.Show("SYVALIX bu bilgisayardan kaldırılsın mı?", "SYVALIX", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    Installer.Uninstall();
                    if (!quiet) MessageBox.Show("SYVALIX kaldırıldı.", "SYVALIX", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                if (!quiet) MessageBox.Show(ex.Message, "SYVALIX", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.ExitCode = 1;
            }
            return;
        }

        // The named auto-reset event makes only one interactive instance run per session. A later
        // launch finds it already created, signals the running instance to show itself and exits.
        ShowSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\SYVALIX.Show", out bool created);
        if (!created)
        {
            ShowSignal.Set();
            return;
        }
        Application.Run(new MainForm(args.Contains("--tray")));
    }

    internal static bool IsAdmin()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Waits for the elevated process and returns its exit code, or 1 if it could not be started.
    /// </summary>
    internal static int RelaunchElevated(string arguments)
    {
        try
        {
            var process = Process.Start(new ProcessStartInfo(ExePath, arguments) { UseShellExecute = true, Verb = "runas" });
            if (process == null) return 1;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return 1;
        }
    }
}
