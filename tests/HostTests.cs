using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using SyvaLix.App;
using Xunit;

namespace SyvaLix.Tests;

public class HostTests
{
    internal const string Password = "test-sifre-123";

    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>A sharing HostService with direct connections on a free loopback port.</summary>
    internal static (HostService Host, string Target) StartHost(Func<HostSession, Task<bool>>? consent = null)
    {
        var settings = new AppSettings { Password = Password, DirectEnabled = true, DirectPort = FreePort(), HostId = "123456789" };
        var host = new HostService(settings) { ConsentHandler = consent };
        host.Start();
        return (host, $"127.0.0.1:{settings.DirectPort}");
    }

    internal static async Task<ViewerSession> ConnectAsync(string target, string password = Password)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return await ViewerSession.ConnectAsync(target, password, new ConnectOptions("", "", false), _ => { }, cts.Token);
    }

    [Fact]
    public async Task AllowedViewerGetsFirstFrameAndChatGoesBothWays()
    {
        var (host, target) = StartHost(_ => Task.FromResult(true));
        try
        {
            var session = await ConnectAsync(target);
            var frame = new TaskCompletionSource<bool>();
            var fromHost = new TaskCompletionSource<string>();
            var fromViewer = new TaskCompletionSource<string>();
            session.FrameUpdated += () => frame.TrySetResult(true);
            session.ChatReceived += t => fromHost.TrySetResult(t);
            host.ChatReceived += (_, t) => fromViewer.TrySetResult(t);
            session.Start();
            await frame.Task.WaitAsync(TimeSpan.FromSeconds(20));
            // Every tile lands where it belongs: the top-left pixel matches the host's screen.
            using var screen = new Bitmap(1, 1);
            using (var g = Graphics.FromImage(screen)) g.CopyFromScreen(0, 0, 0, 0, new Size(1, 1));
            session.WithFrame(bmp =>
            {
                Assert.Equal(session.ScreenWidth, bmp.Width);
                Assert.InRange(bmp.GetPixel(0, 0).R - screen.GetPixel(0, 0).R, -16, 16);
            });

            session.SendChat("merhaba");
            Assert.Equal("merhaba", await fromViewer.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Single(host.Sessions).SendChat("selam");
            Assert.Equal("selam", await fromHost.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            session.Dispose();
        }
        finally { host.Stop(); }
    }

    [Fact]
    public async Task ByIdThroughRelayWithP2PSwitchesToDirectLink()
    {
        using var relay = new SyvaLix.Relay.RelayServer(IPAddress.Loopback, 0, "anahtar");
        string address = $"127.0.0.1:{relay.Port}";
        var settings = new AppSettings { Password = Password, HostId = "555666777", Relay = address, RelayKey = "anahtar" };
        var registered = new TaskCompletionSource<bool>();
        var host = new HostService(settings);
        host.StatusChanged += s => { if (s.Contains("kayıtlı")) registered.TrySetResult(true); };
        host.Start();
        try
        {
            await registered.Task.WaitAsync(TimeSpan.FromSeconds(10));
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var session = await ViewerSession.ConnectAsync("555 666 777", Password, new ConnectOptions(address, "anahtar", true), _ => { }, cts.Token);
            Assert.True(session.IsDirect);
            var chat = new TaskCompletionSource<string>();
            host.ChatReceived += (_, t) => chat.TrySetResult(t);
            session.Start();
            session.SendChat("doğrudan");
            Assert.Equal("doğrudan", await chat.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            session.Dispose();
        }
        finally { host.Stop(); }
    }

    [Fact]
    public async Task RefusedConsentGivesConnectionDenied()
    {
        var (host, target) = StartHost(_ => Task.FromResult(false));
        try { await Assert.ThrowsAsync<ConnectionDeniedException>(() => ConnectAsync(target)); }
        finally { host.Stop(); }
    }

    [Fact]
    public async Task RepeatedWrongPasswordsLockTheOriginOut()
    {
        var (host, target) = StartHost();
        try
        {
            for (int i = 0; i < 5; i++)
            {
                var ex = await Assert.ThrowsAsync<AuthenticationException>(() => ConnectAsync(target, "yanlis-sifre"));
                Assert.Equal("Şifre yanlış.", ex.Message);
            }
            // Locked out: even the right password is refused before the handshake.
            var locked = await Assert.ThrowsAsync<AuthenticationException>(() => ConnectAsync(target));
            Assert.Contains("reddedildi", locked.Message);
        }
        finally { host.Stop(); }
    }

    [Fact]
    public void ChangedRegionSendsOnlyItsTiles()
    {
        var capture = new ScreenCapture();
        using var bmp = new Bitmap(200, 130);
        using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Black);
        Assert.Equal(4 * 3, capture.Encode(bmp, 60, force: false)!.Parts.Count);
        Assert.Null(capture.Encode(bmp, 60, force: false));
        using (var g = Graphics.FromImage(bmp)) g.FillRectangle(Brushes.White, 70, 10, 5, 5);
        var frame = capture.Encode(bmp, 60, force: false)!;
        Assert.Equal(new Rectangle(64, 0, 64, 64), Assert.Single(frame.Parts).Rect);
        Assert.Equal(12, capture.Encode(bmp, 60, force: true)!.Parts.Count);
    }
}
