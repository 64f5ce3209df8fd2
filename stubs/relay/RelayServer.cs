// Stand-in for the product's relay server, which is not in this repository. It speaks the line
// protocol of SyvaLix.Common's RelayClient: checks the key, keeps hosts registered by ID, answers
// online queries, tells each client the address it saw, pairs a viewer with the waiting host and
// then pipes bytes both ways until either side closes.
// Start: mono stubs/relay/bin/Debug/net48/SyvaLix.Relay.exe 127.0.0.1 5651 <key>
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SyvaLix.Relay;

public sealed class RelayServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly string _key;
    // Bekleyen host kayıtları: ID -> eşleşen izleyicinin akışı ve görülen adresi
    private readonly ConcurrentDictionary<string, TaskCompletionSource<(Stream, string)>> _hosts = new();

    public RelayServer(IPAddress ip, int port, string key)
    {
        _key = key;
        _listener = new TcpListener(ip, port);
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static void Main(string[] a)
    {
        using var relay = new RelayServer(IPAddress.Parse(a.ElementAtOrDefault(0) ?? "127.0.0.1"),
            int.Parse(a.ElementAtOrDefault(1) ?? "5651"), a.ElementAtOrDefault(2) ?? "");
        Console.WriteLine($"SYVALIX relay stand-in: {a.ElementAtOrDefault(0) ?? "127.0.0.1"}:{relay.Port}");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            Socket s;
            try { s = await _listener.AcceptSocketAsync(); } catch { return; }
            _ = ServeAsync(s);
        }
    }

    private async Task ServeAsync(Socket s)
    {
        var ns = new NetworkStream(s, true);
        bool handedOver = false;
        try
        {
            string seen = s.RemoteEndPoint.ToString();
            var p = (await ReadLineAsync(ns)).Split([' '], 3);
            if (p.Length < 3) await SendAsync(ns, "ERR Geçersiz istek.");
            else if (p[2] != _key) await SendAsync(ns, "ERR Relay anahtarı geçersiz.");
            else if (p[0] == "ONLINE") await SendAsync(ns, "OK " + string.Join(",", p[1].Split(',').Where(_hosts.ContainsKey)));
            else if (p[0] == "VIEW")
            {
                handedOver = _hosts.TryRemove(p[1], out var host) && host.TrySetResult((ns, seen));
                if (!handedOver) await SendAsync(ns, "ERR Bu ID çevrimiçi değil.");
            }
            else if (p[0] == "HOST") await HostAsync(ns, p[1], seen);
            else await SendAsync(ns, "ERR Geçersiz istek.");
        }
        catch { }
        finally
        {
            if (!handedOver) ns.Dispose();
        }
    }

    private async Task HostAsync(Stream host, string id, string seen)
    {
        var waiting = new TaskCompletionSource<(Stream, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _hosts[id] = waiting;
        await SendAsync(host, "OK " + seen);
        // Beklerken hostun okunması kopmayı fark ettirir; sonra gelen veri izleyiciye gider
        var buf = new byte[65536];
        var firstRead = host.ReadAsync(buf, 0, buf.Length);
        if (await Task.WhenAny(firstRead, waiting.Task) == firstRead)
        {
            ((ICollection<KeyValuePair<string, TaskCompletionSource<(Stream, string)>>>)_hosts).Remove(new(id, waiting));
            if (waiting.TrySetCanceled()) return;
        }
        var (viewer, viewerSeen) = await waiting.Task;
        using (viewer)
        {
            await SendAsync(viewer, "OK " + viewerSeen);
            await SendAsync(host, "GO");
            var buf2 = new byte[65536];
            await Task.WhenAny(PipeAsync(firstRead, buf, host, viewer), PipeAsync(viewer.ReadAsync(buf2, 0, buf2.Length), buf2, viewer, host));
        }
    }

    private static async Task PipeAsync(Task<int> read, byte[] buf, Stream from, Stream to)
    {
        int n;
        while ((n = await read) > 0)
        {
            await to.WriteAsync(buf, 0, n);
            read = from.ReadAsync(buf, 0, buf.Length);
        }
    }

    private static Task SendAsync(Stream s, string line)
    {
        var b = Encoding.UTF8.GetBytes(line + "\n");
        return s.WriteAsync(b, 0, b.Length);
    }

    private static async Task<string> ReadLineAsync(Stream s)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (await s.ReadAsync(one, 0, 1) == 1 && one[0] != '\n' && line.Count < 4096) line.Add(one[0]);
        return Encoding.UTF8.GetString(line.ToArray());
    }

    public void Dispose() => _listener.Stop();
}
