using System.Diagnostics;
using SyvaLix.App;
using Xunit;

namespace SyvaLix.Tests;

public class InstallTests
{
    /// <summary>
    /// Runs the program <paramref name="exe"/> in a child process whose HOME and XDG folders point
    /// into <paramref name="home"/>, so its LocalApplicationData and Mono's registry do too.
    /// </summary>
    static int RunApp(string home, string exe, string args)
    {
        bool mono = Type.GetType("Mono.Runtime") != null;
        var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + args) { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(60_000));
        return p.ExitCode;
    }

    [Fact]
    public void InstallCopiesAndRegistersThenUninstallRemovesBoth()
    {
        string home = Path.Combine(Path.GetTempPath(), "syvalix-install-" + Guid.NewGuid().ToString("N"));
        string dir = Path.Combine(home, "data", "Programs", "SYVALIX");
        string run = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
        Directory.CreateDirectory(home);
        try
        {
            Assert.Equal(0, RunApp(home, Path.Combine(AppContext.BaseDirectory, "SyvaLix.App.exe"), "--install --quiet"));
            Assert.True(File.Exists(Path.Combine(dir, "SyvaLix.App.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "SyvaLix.Common.dll")));
            Assert.Contains($"&quot;{Path.Combine(dir, "SyvaLix.App.exe")}&quot; --tray", File.ReadAllText(run));

            // Kaldırma kurulu kopyanın kendisinden çalıştırılır
            Assert.Equal(0, RunApp(home, Path.Combine(dir, "SyvaLix.App.exe"), "--uninstall --quiet"));
            Assert.False(Directory.Exists(dir));
            Assert.DoesNotContain("SYVALIX", File.ReadAllText(run));
        }
        finally { Directory.Delete(home, true); }
    }

    [Fact]
    public async Task AgentAcceptsViewerWithoutConsentAndStopsOnExit()
    {
        var settings = new AppSettings { Password = HostTests.Password, DirectEnabled = true, DirectPort = HostTests.FreePort(), HostId = "123456789" };
        string target = $"127.0.0.1:{settings.DirectPort}";
        // Ajanın gizli denetimi kendi iş parçacığında yaşar; testin await'leri WinForms bağlamına düşmez
        using var ready = new ManualResetEventSlim();
        using var stop = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            var agent = new AgentContext(settings);
            ready.Set();
            stop.Wait();
            agent.ExitThread();
        });
        thread.Start();
        Assert.True(ready.Wait(20_000));
        try { (await HostTests.ConnectAsync(target)).Dispose(); }
        finally { stop.Set(); thread.Join(); }
        await Assert.ThrowsAnyAsync<Exception>(() => HostTests.ConnectAsync(target));
    }
}
