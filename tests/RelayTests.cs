using System.Net;
using System.Threading.Channels;
using SyvaLix.Common;
using SyvaLix.Relay;
using Xunit;

namespace SyvaLix.Tests;

public sealed class RelayTests : IDisposable
{
    readonly RelayServer _server = new(IPAddress.Loopback, 0, "anahtar");
    readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(30));
    readonly Channel<RelayLink> _viewers = Channel.CreateUnbounded<RelayLink>();
    readonly Channel<string?> _states = Channel.CreateUnbounded<string?>();
    string Relay => "127.0.0.1:" + _server.Port;

    /// <summary>Starts the host loop the way HostService does and waits until its ID is registered.</summary>
    async Task HostAsync(string id, string key = "anahtar")
    {
        _ = RelayClient.RunHostAsync(Relay, key, id, l => _viewers.Writer.TryWrite(l), s => _states.Writer.TryWrite(s), _cts.Token);
        Assert.Null(await _states.Reader.ReadAsync(_cts.Token));
    }

    static async Task<byte[]> ReadAsync(Stream s, int n)
    {
        var b = new byte[n];
        await s.ReadExactlyAsync(b);
        return b;
    }

    [Fact]
    public async Task ViewersReachHostByIdAndBytesFlowBothWays()
    {
        await HostAsync("123456789");
        for (int i = 0; i < 2; i++)
        {
            var viewer = await RelayClient.ConnectToHostAsync(Relay, "anahtar", "123456789", _cts.Token);
            var host = await _viewers.Reader.ReadAsync(_cts.Token);
            await viewer.Stream.WriteAsync(new byte[] { 1, 2, (byte)i }, 0, 3);
            Assert.Equal(new byte[] { 1, 2, (byte)i }, await ReadAsync(host.Stream, 3));
            await host.Stream.WriteAsync(new byte[70_000], 0, 70_000);
            Assert.Equal(70_000, (await ReadAsync(viewer.Stream, 70_000)).Length);
            // Host registers again at once, so the next viewer gets through too
            Assert.Null(await _states.Reader.ReadAsync(_cts.Token));
            viewer.Stream.Dispose();
            host.Stream.Dispose();
        }
    }

    [Fact]
    public async Task WrongKeyIsRefusedForHostAndViewer()
    {
        _ = RelayClient.RunHostAsync(Relay, "yanlis", "123456789", _ => { }, s => _states.Writer.TryWrite(s), _cts.Token);
        Assert.Equal("Relay anahtarı geçersiz.", await _states.Reader.ReadAsync(_cts.Token));
        var e = await Assert.ThrowsAnyAsync<IOException>(() => RelayClient.ConnectToHostAsync(Relay, "yanlis", "123456789", _cts.Token));
        Assert.Equal("Relay anahtarı geçersiz.", e.Message);
    }

    [Fact]
    public async Task OnlineQueryAndUnknownIdRefused()
    {
        await HostAsync("111222333");
        var online = await RelayClient.QueryOnlineAsync(Relay, "anahtar", ["111222333", "999888777"], _cts.Token);
        Assert.True(online["111222333"]);
        Assert.False(online["999888777"]);
        var e = await Assert.ThrowsAnyAsync<IOException>(() => RelayClient.ConnectToHostAsync(Relay, "anahtar", "999888777", _cts.Token));
        Assert.Equal("Bu ID çevrimiçi değil.", e.Message);
    }

    [Fact]
    public async Task BadDirectAddressGivesTurkishMessage()
    {
        var e = await Assert.ThrowsAnyAsync<IOException>(() => RelayClient.ConnectDirectAsync("127.0.0.1:port", _cts.Token));
        Assert.StartsWith("Geçersiz adres", e.Message);
    }

    [Fact]
    public async Task PunchersEndOnOneConnectionCarryingBytesBothWays()
    {
        await HostAsync("555666777");
        for (int i = 0; i < 5; i++)
        {
            var viewer = await RelayClient.ConnectToHostAsync(Relay, "anahtar", "555666777", _cts.Token);
            var host = await _viewers.Reader.ReadAsync(_cts.Token);
            Assert.Null(await _states.Reader.ReadAsync(_cts.Token));
            using var pv = new Puncher(viewer.LocalPort, Puncher.LocalCandidates(host), _cts.Token);
            using var ph = new Puncher(host.LocalPort, Puncher.LocalCandidates(viewer), _cts.Token);
            var sv = pv.ConnectFirstAsync(TimeSpan.FromSeconds(3));
            using var h = await ph.ConnectFirstAsync(TimeSpan.FromSeconds(3));
            using var v = await sv;
            Assert.NotNull(h);
            Assert.NotNull(v);
            await v!.WriteAsync(new byte[] { 7 }, 0, 1);
            Assert.Equal(7, (await ReadAsync(h!, 1))[0]);
            await h.WriteAsync(new byte[] { 8 }, 0, 1);
            Assert.Equal(8, (await ReadAsync(v, 1))[0]);
            viewer.Stream.Dispose();
            host.Stream.Dispose();
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _server.Dispose();
    }
}
