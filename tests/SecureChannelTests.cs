using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using SyvaLix.Common;
using Xunit;

namespace SyvaLix.Tests;

public class SecureChannelTests
{
    /// <summary>A connected loopback TCP pair: (host end, viewer end).</summary>
    internal static async Task<(NetworkStream Host, NetworkStream Viewer)> TcpPairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        return (server.GetStream(), client.GetStream());
    }

    static async Task<(SecureChannel Host, SecureChannel Viewer)> HandshakeAsync(Stream host, Stream viewer, string hostPw, string viewerPw)
    {
        var h = SecureChannel.AcceptAsHostAsync(host, hostPw, default);
        var v = SecureChannel.ConnectAsViewerAsync(viewer, viewerPw, default);
        return (await h, await v);
    }

    [Fact]
    public async Task RightPasswordGivesChannelsThatCarryMessagesBothWays()
    {
        var (hs, vs) = await TcpPairAsync();
        var (host, viewer) = await HandshakeAsync(hs, vs, "dogru-sifre", "dogru-sifre");
        await viewer.SendAsync(new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, await host.ReceiveAsync());
        await host.SendAsync(new byte[] { 9 });
        await host.SendAsync(new byte[70_000]);
        Assert.Equal(new byte[] { 9 }, await viewer.ReceiveAsync());
        Assert.Equal(70_000, (await viewer.ReceiveAsync()).Length);
        host.Dispose(); viewer.Dispose();
    }

    [Fact]
    public async Task WrongPasswordFailsOnBothSides()
    {
        var (hs, vs) = await TcpPairAsync();
        var h = SecureChannel.AcceptAsHostAsync(hs, "dogru-sifre", default);
        var v = SecureChannel.ConnectAsViewerAsync(vs, "yanlis-sifre", default);
        await Assert.ThrowsAsync<AuthenticationException>(() => h);
        await Assert.ThrowsAsync<AuthenticationException>(() => v);
    }

    [Fact]
    public async Task FrameAlteredOnTheWireFailsToDecrypt()
    {
        var (hs, vs) = await TcpPairAsync();
        var tamper = new FlipStream(vs);
        var (host, viewer) = await HandshakeAsync(hs, tamper, "dogru-sifre", "dogru-sifre");
        tamper.Flip = true;
        await viewer.SendAsync(new byte[] { 1, 2, 3, 4 });
        await Assert.ThrowsAnyAsync<System.Security.Cryptography.CryptographicException>(() => host.ReceiveAsync());
    }

    [Fact]
    public void PacketRoundTripWithListAndRest()
    {
        var data = Packet.Build(MsgType.Hello, w => { w.Write("makine"); Packet.WriteList(w, ["a:1", "b:2"]); w.Write(new byte[] { 7, 8 }); });
        var (type, r) = Packet.Parse(data);
        Assert.Equal(MsgType.Hello, type);
        Assert.Equal("makine", r.ReadString());
        Assert.Equal(["a:1", "b:2"], Packet.ReadList(r, 32));
        Assert.Equal(new byte[] { 7, 8 }, Packet.ReadRest(r));
        var (_, tooMany) = Packet.Parse(Packet.Build(MsgType.Hello, w => Packet.WriteList(w, ["x", "y", "z"])));
        Assert.Throws<InvalidDataException>(() => Packet.ReadList(tooMany, 2));
    }

    /// <summary>Flips the last byte of each write once Flip is set.</summary>
    sealed class FlipStream(Stream inner) : Stream
    {
        public bool Flip;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (Flip) buffer[offset + count - 1] ^= 1;
            inner.Write(buffer, offset, count);
        }
    }
}
