using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;

namespace SyvaLix.App;

/// <summary>
/// The "SYVALIX" Windows service (--install-service / --uninstall-service), run with admin rights.
/// Failures throw with a Turkish message that Program.cs shows.
/// </summary>
internal static class ServiceControl
{
    const string Name = "SYVALIX";
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Creates (or updates) the automatic-start service that runs this exe with --service, copies
    /// the user's settings to the machine-wide file and (re)starts the service.
    /// </summary>
    public static void Install()
    {
        string args = $"{Name} binPath= \"\\\"{Application.ExecutablePath}\\\" --service\" start= auto DisplayName= \"SYVALIX Uzaktan Erişim\"";
        int rc = Sc("create " + args);
        if (rc == 1073) rc = Sc("config " + args); // ERROR_SERVICE_EXISTS: yol ve başlangıç güncellenir
        if (rc != 0) throw new InvalidOperationException("SYVALIX hizmeti oluşturulamadı: " + new Win32Exception(rc).Message);

        // Hizmetin ajanı aynı kimlik, şifre ve relay ile paylaşsın diye ayarlar makine geneline kopyalanır
        AppSettings.MachineWide = false;
        var settings = AppSettings.Load();
        AppSettings.MachineWide = true;
        try { settings.Save(); }
        finally { AppSettings.MachineWide = false; }

        Control(sc =>
        {
            StopAndWait(sc);
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, Wait);
        }, "başlatılamadı");
    }

    /// <summary>Stops the service (its agent ends with it) and deletes it.</summary>
    public static void Uninstall()
    {
        Control(StopAndWait, "durdurulamadı");
        int rc = Sc("delete " + Name);
        if (rc != 0) throw new InvalidOperationException("SYVALIX hizmeti silinemedi: " + new Win32Exception(rc).Message);
    }

    static void StopAndWait(ServiceController sc)
    {
        if (sc.Status == ServiceControllerStatus.Stopped) return;
        if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, Wait);
    }

    static void Control(Action<ServiceController> action, string failed)
    {
        try
        {
            using var sc = new ServiceController(Name);
            action(sc);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException)
        {
            throw new InvalidOperationException($"SYVALIX hizmeti {failed}: {(ex.InnerException ?? ex).Message}");
        }
    }

    /// <summary>Runs sc.exe and returns its exit code, which is the Win32 error code.</summary>
    static int Sc(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (Win32Exception ex)
        {
            throw new InvalidOperationException("Windows hizmet denetimi (sc.exe) çalıştırılamadı: " + new Win32Exception(ex.NativeErrorCode).Message);
        }
    }
}
