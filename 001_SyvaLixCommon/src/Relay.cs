namespace SyvaLix.Common;

public sealed class RelayLink
{
    public Stream Stream { get; } = Stream.Null;
    public int LocalPort { get; }
}

public static class RelayClient
{
    public static async Task<Stream> ConnectDirectAsync(string target, CancellationToken ct)
    {
        int i = target.LastIndexOf(':');
        var c = new System.Net.Sockets.TcpClient();
        await c.ConnectAsync(target.Substring(0, i), int.Parse(target.Substring(i + 1)));
        return c.GetStream();
    }
    public static Task<RelayLink> ConnectToHostAsync(string relay, string key, string id, CancellationToken ct) => throw new NotImplementedException("Relay and direct switch");
    public static Task RunHostAsync(string relay, string key, string id, Action<RelayLink> onViewer, Action<string?> relayState, CancellationToken ct) => throw new NotImplementedException("Relay and direct switch");
    public static Task<Dictionary<string, bool>> QueryOnlineAsync(string relay, string key, IEnumerable<string> ids, CancellationToken ct) => throw new NotImplementedException("Relay and direct switch");
}

public sealed class Puncher(int localPort, IReadOnlyList<string> candidates, CancellationToken ct) : IDisposable
{
    public static List<string> LocalCandidates(RelayLink link) => throw new NotImplementedException("Relay and direct switch");
    public Task<Stream?> ConnectFirstAsync(TimeSpan timeout) => throw new NotImplementedException("Relay and direct switch");
    public void Dispose() { }
}
