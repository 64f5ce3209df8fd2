using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SyvaLix.Common;

/// <summary>A relay connection paired with the other side, plus its endpoints for <see cref="Puncher"/>.</summary>
public sealed class RelayLink(Stream stream, int localPort, List<string> candidates)
{
    public Stream Stream { get; } = stream;
    public int LocalPort { get; } = localPort;
    internal List<string> Candidates { get; } = candidates;
}

/// <summary>
/// Client side of the relay. Protocol: one UTF-8 line per request, "HOST|VIEW|ONLINE &lt;id[,id..]&gt; &lt;key&gt;";
/// the relay answers "OK &lt;address it saw | online ids&gt;" or "ERR &lt;message&gt;". A host line is
/// followed by "GO" when a viewer is paired; after that the relay only pipes bytes.
/// </summary>
public static class RelayClient
{
    private const int DefaultRelayPort = 5651, DefaultDirectPort = 5650;

    // Kullanıcıya olduğu gibi gösterilen, Türkçe metinli ağ hatası
    private sealed class NetError(string message) : IOException(message);

    public static async Task<Stream> ConnectDirectAsync(string target, CancellationToken ct) =>
        (await OpenAsync(target, DefaultDirectPort, "Uzak bilgisayara", ct)).GetStream();

    public static async Task<RelayLink> ConnectToHostAsync(string relay, string key, string id, CancellationToken ct) =>
        (await RequestAsync(relay, $"VIEW {id} {key}", ct)).Link;

    public static async Task<Dictionary<string, bool>> QueryOnlineAsync(string relay, string key, IEnumerable<string> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        var (link, reply) = await RequestAsync(relay, $"ONLINE {string.Join(",", list)} {key}", ct);
        link.Stream.Dispose();
        var online = reply.Split(',');
        return list.ToDictionary(i => i, online.Contains);
    }

    /// <summary>
    /// Keeps one registration of <paramref name="id"/> waiting at the relay until <paramref name="ct"/> is
    /// cancelled. A paired viewer goes to <paramref name="onViewer"/> on the thread pool, which then owns it.
    /// </summary>
    public static async Task RunHostAsync(string relay, string key, string id, Action<RelayLink> onViewer,
        Action<string?> relayState, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            RelayLink? link = null;
            try
            {
                link = (await RequestAsync(relay, $"HOST {id} {key}", ct)).Link;
                relayState(null);
                using (ct.Register(link.Stream.Dispose))
                    if (await ReadLineAsync(link.Stream) != "GO") throw new NetError("Relay'den beklenmeyen yanıt.");
                var paired = link;
                _ = Task.Run(() => onViewer(paired));
            }
            catch (Exception e)
            {
                link?.Stream.Dispose();
                if (ct.IsCancellationRequested) return;
                relayState(e is NetError ? e.Message : "Relay bağlantısı koptu.");
                // Birkaç saniye sonra yeniden kaydol
                try { await Task.Delay(5000, ct); } catch (OperationCanceledException) { return; }
            }
        }
    }

    private static async Task<(RelayLink Link, string Reply)> RequestAsync(string relay, string line, CancellationToken ct)
    {
        var tcp = await OpenAsync(relay, DefaultRelayPort, "Relay sunucusuna", ct);
        var s = tcp.GetStream();
        try
        {
            using (ct.Register(tcp.Dispose))
            {
                var bytes = Encoding.UTF8.GetBytes(line + "\n");
                await s.WriteAsync(bytes, 0, bytes.Length, ct);
                string reply = await ReadLineAsync(s);
                if (reply.StartsWith("ERR ")) throw new NetError(reply[4..]);
                if (!reply.StartsWith("OK ")) throw new NetError("Relay'den beklenmeyen yanıt.");
                reply = reply[3..];
                // Adaylar: bağlantının yerel ucu ve relay'in gördüğü uç
                var candidates = new[] { tcp.Client.LocalEndPoint.ToString(), reply }.Distinct().ToList();
                return (new RelayLink(s, ((IPEndPoint)tcp.Client.LocalEndPoint).Port, candidates), reply);
            }
        }
        catch (Exception e)
        {
            tcp.Dispose();
            ct.ThrowIfCancellationRequested();
            if (e is NetError) throw;
            throw new NetError("Relay bağlantısı koptu.");
        }
    }

    /// <summary>
    /// Opens a TCP connection to "host[:port]". The socket is bound with ReuseAddress first so that
    /// <see cref="Puncher"/> can listen on the same local port later.
    /// </summary>
    private static async Task<TcpClient> OpenAsync(string target, int defaultPort, string what, CancellationToken ct)
    {
        target = target.Trim();
        int i = target.LastIndexOf(':'), port = defaultPort;
        string host = i < 0 ? target : target[..i];
        if (host.Length == 0 || i >= 0 && !(int.TryParse(target[(i + 1)..], out port) && port is > 0 and < 65536))
            throw new NetError($"Geçersiz adres: \"{target}\". Örnek: 192.168.1.10:{defaultPort}");
        var tcp = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
        try
        {
            using (ct.Register(tcp.Dispose))
            {
                tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                tcp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                var ip = IPAddress.TryParse(host, out var a) ? a
                    : (await Dns.GetHostAddressesAsync(host)).First(x => x.AddressFamily == AddressFamily.InterNetwork);
                await tcp.ConnectAsync(ip, port);
                return tcp;
            }
        }
        catch
        {
            tcp.Dispose();
            ct.ThrowIfCancellationRequested();
            throw new NetError($"{what} bağlanılamadı ({target}).");
        }
    }

    /// <summary>Reads one line byte by byte, so nothing after it is consumed.</summary>
    private static async Task<string> ReadLineAsync(Stream s)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (await s.ReadAsync(one, 0, 1) == 0) throw new NetError("Relay bağlantısı koptu.");
            if (one[0] == '\n') return Encoding.UTF8.GetString(line.ToArray());
            if (line.Count > 4096) throw new NetError("Relay'den beklenmeyen yanıt.");
            line.Add(one[0]);
        }
    }
}
