using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace SyvaLix.Common;

/// <summary>
/// Direct TCP link between two peers that share a relay session. Each side listens on its relay
/// connection's local port (ReuseAddress) and dials the other side's candidates from the same port
/// where the OS allows it. Either direction (or a simultaneous open) may connect, so every raw
/// connection starts with both sides sending a random 8-byte number: the side with the larger number
/// picks the first such connection and sends one byte on it; the other side keeps the connection
/// that brings that byte. So both end on one and the same connection.
/// </summary>
public sealed class Puncher(int localPort, IReadOnlyList<string> theirCandidates, CancellationToken ct) : IDisposable
{
    private readonly TaskCompletionSource<Stream?> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly List<Socket> _sockets = [];
    private readonly ulong _me = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8), 0);
    private int _picked;
    private bool _disposed;

    public static List<string> LocalCandidates(RelayLink link) => link.Candidates;

    /// <summary>The agreed connection, or null when none formed within <paramref name="timeout"/>.</summary>
    public async Task<Stream?> ConnectFirstAsync(TimeSpan timeout)
    {
        try
        {
            var listener = Track(NewSocket());
            listener.Bind(new IPEndPoint(IPAddress.Any, localPort));
            listener.Listen(8);
            _ = AcceptLoopAsync(listener);
        }
        catch (SocketException) { }  // dinlenemezse yalnız bağlanmayı dene
        foreach (var c in theirCandidates) _ = DialAsync(c);
        await Task.WhenAny(_result.Task, Task.Delay(timeout, ct));
        _result.TrySetResult(null);
        return await _result.Task;
    }

    private static Socket NewSocket()
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        return s;
    }

    private Socket Track(Socket s)
    {
        lock (_sockets)
        {
            if (_disposed) s.Dispose();
            else _sockets.Add(s);
        }
        return s;
    }

    private async Task AcceptLoopAsync(Socket listener)
    {
        try
        {
            while (true)
                _ = HandshakeAsync(Track(await Task.Factory.FromAsync(listener.BeginAccept, listener.EndAccept, null)));
        }
        catch { }  // Dispose dinleyiciyi kapattı
    }

    private async Task DialAsync(string candidate)
    {
        try
        {
            int i = candidate.LastIndexOf(':');
            var ep = new IPEndPoint(IPAddress.Parse(candidate[..i].Trim('[', ']')), int.Parse(candidate[(i + 1)..]));
            while (!_result.Task.IsCompleted)
            {
                var s = Track(NewSocket());
                // Windows aynı porttan çıkmaya izin verir; Linux dinleyici varken vermez, o zaman geçici port
                try { s.Bind(new IPEndPoint(IPAddress.Any, localPort)); } catch (SocketException) { }
                try
                {
                    await Task.Factory.FromAsync(s.BeginConnect, s.EndConnect, ep, null);
                    await HandshakeAsync(s);
                    return;
                }
                catch (SocketException)
                {
                    s.Dispose();
                    await Task.Delay(100);
                }
            }
        }
        catch { }  // geçersiz aday veya Dispose
    }

    private async Task HandshakeAsync(Socket s)
    {
        try
        {
            var ns = new NetworkStream(s, true);
            var buf = new byte[8];
            await ns.WriteAsync(BitConverter.GetBytes(_me), 0, 8);
            await ns.ReadExactlyAsync(buf);
            ulong them = BitConverter.ToUInt64(buf, 0);
            // Büyük sayılı taraf ilk bağlantıyı seçer ve bir baytla bildirir
            if (_me > them && Interlocked.Exchange(ref _picked, 1) == 0)
            {
                await ns.WriteAsync(buf, 0, 1);
                Keep(s, ns);
            }
            else if (_me < them && await ns.ReadAsync(buf, 0, 1) == 1)
                Keep(s, ns);
        }
        catch { }
    }

    private void Keep(Socket s, Stream ns)
    {
        lock (_sockets)
            if (!_disposed && _result.TrySetResult(ns)) _sockets.Remove(s);
    }

    /// <summary>Closes the listener and every connection except the one returned.</summary>
    public void Dispose()
    {
        _result.TrySetResult(null);
        lock (_sockets)
        {
            _disposed = true;
            foreach (var s in _sockets) s.Dispose();
        }
    }
}
