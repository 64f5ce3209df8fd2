using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using SyvaLix.Common;

namespace SyvaLix.App;

/// <summary>
/// Bu bilgisayarın paylaşımı: doğrudan bağlantıları ayarlardaki portta dinler ve/veya ID'yi relay'de
/// kayıtlı tutar. Her bağlantı şifreyle (SRP) doğrulanır, onay sorulur ve bir <see cref="HostSession"/> olur.
/// </summary>
internal sealed class HostService(AppSettings settings)
{
    /// <summary>This many failed attempts in a row from one origin lock it out for <see cref="LockTime"/>.</summary>
    const int MaxFailures = 5;
    static readonly TimeSpan LockTime = TimeSpan.FromMinutes(5);
    public const uint Version = 1;

    private readonly object _lock = new();
    private readonly List<HostSession> _sessions = [];
    private readonly Dictionary<string, (int Count, DateTime Until)> _failures = new();
    // The UI thread's context (main window or agent): clipboard work must run there.
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private CancellationTokenSource? _cts;
    private TcpListener? _listener;
    private string? _directState, _relayState;

    public bool Running => _cts != null;
    public IReadOnlyList<HostSession> Sessions { get { lock (_lock) return _sessions.ToList(); } }

    public event Action<string>? StatusChanged;
    public event Action? SessionsChanged;
    public event Action<HostSession>? SessionStarted;
    public event Action<HostSession, string>? ChatReceived;

    /// <summary>Asked before a viewer gets the screen; when none is set (the agent) every viewer is allowed.</summary>
    public Func<HostSession, Task<bool>>? ConsentHandler { get; set; }

    public void Start()
    {
        if (Running) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _directState = _relayState = null;
        if (settings.DirectEnabled)
        {
            try
            {
                _listener = new TcpListener(IPAddress.Any, settings.DirectPort);
                _listener.Start();
                _directState = $"Yerel ağ: {LocalAddress()}:{settings.DirectPort}";
                _ = AcceptLoopAsync(_listener, ct);
            }
            catch (SocketException ex)
            {
                _listener = null;
                _directState = $"Port {settings.DirectPort} açılamadı: {ex.Message}";
            }
        }
        if (!string.IsNullOrWhiteSpace(settings.Relay))
        {
            _relayState = "Relay sunucusuna bağlanıyor...";
            _ = RelayClient.RunHostAsync(settings.Relay, settings.RelayKeyEffective, settings.HostId,
                link => _ = HandleAsync(link.Stream, "ID ile (relay üzerinden)", link, ct),
                error =>
                {
                    if (ct.IsCancellationRequested) return;
                    _relayState = error ?? $"ID: {AppSettings.FormatId(settings.HostId)} (relay'de kayıtlı)";
                    ReportStatus();
                }, ct);
        }
        ReportStatus();
    }

    public void Stop()
    {
        if (_cts == null) return;
        _cts.Cancel();
        _cts = null;
        try { _listener?.Stop(); } catch { }
        _listener = null;
        foreach (var s in Sessions) s.Disconnect();
        StatusChanged?.Invoke("Paylaşım durduruldu.");
    }

    private void ReportStatus()
    {
        var parts = new[] { _relayState, _directState }.Where(p => p != null);
        StatusChanged?.Invoke("Paylaşım açık. " + string.Join("\r\n", parts));
    }

    /// <summary>Only for the status text: the first IPv4 address of this machine other than loopback.</summary>
    private static string LocalAddress()
    {
        try
        {
            return Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString() ?? "127.0.0.1";
        }
        catch (SocketException) { return "127.0.0.1"; }
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch { return; } // Stop dinleyiciyi kapattı
            client.NoDelay = true;
            string origin = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
            _ = HandleAsync(client.GetStream(), origin, null, ct);
        }
    }

    /// <summary>
    /// Counts an attempt before its handshake, so that a quick retry cannot overtake the count of
    /// the one before; a right password clears it. False while the origin is locked out.
    /// </summary>
    private bool TryAttempt(string origin)
    {
        lock (_lock)
        {
            var now = DateTime.Now;
            // After the lock time has passed the count starts again.
            int count = _failures.TryGetValue(origin, out var f) && f.Until > now ? f.Count : 0;
            if (count >= MaxFailures) return false;
            _failures[origin] = (count + 1, now + LockTime);
            return true;
        }
    }

    /// <summary>
    /// One incoming connection: lockout check, SRP, ViewerHello, consent, Hello or Denied, the P2P
    /// switch on a relay link, then the session runs until either side closes.
    /// </summary>
    private async Task HandleAsync(Stream stream, string origin, RelayLink? link, CancellationToken ct)
    {
        if (!TryAttempt(origin))
        {
            // Closing before the handshake is what the viewer reports as a refusal.
            stream.Dispose();
            ConnectionLog.Add("Gelen", "", origin, "Reddedildi (çok fazla hatalı deneme)");
            return;
        }
        SecureChannel ch;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            ch = await SecureChannel.AcceptAsHostAsync(stream, settings.Password, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            stream.Dispose();
            if (ex is AuthenticationException)
                ConnectionLog.Add("Gelen", "", origin, "Hatalı şifre");
            return;
        }
        lock (_lock) _failures.Remove(origin);

        HostSession? session = null;
        try
        {
            var (type, r) = Packet.Parse(await ch.ReceiveAsync(ct).ConfigureAwait(false));
            if (type != MsgType.ViewerHello) throw new InvalidDataException("Beklenmeyen ilk mesaj.");
            string machine = r.ReadString(), user = r.ReadString();
            var theirCandidates = Packet.ReadList(r, 32);
            var screens = ScreenCapture.Screens();
            session = new HostSession(ch, $"{machine}\\{user}", origin, screens, _ui);

            if (ConsentHandler is { } ask && !await ask(session).ConfigureAwait(false))
            {
                await ch.SendAsync(Packet.Build(MsgType.Denied, w => w.Write("Bağlantı isteği karşı tarafça reddedildi.")), ct).ConfigureAwait(false);
                ConnectionLog.Add("Gelen", session.RemoteName, origin, "Reddedildi");
                ch.Dispose();
                return;
            }

            // Candidates go out only on a relay link with P2P on; the viewer then punches and sends
            // its P2PSwitch result, so this side must take part in the exchange too.
            var candidates = link != null && settings.P2PEnabled ? Puncher.LocalCandidates(link) : new List<string>();
            int current = Math.Max(0, screens.FindIndex(s => s.Primary));
            await ch.SendAsync(Packet.Build(MsgType.Hello, w =>
            {
                w.Write(Environment.MachineName); w.Write(Environment.UserName);
                w.Write(screens.Count);
                foreach (var s in screens) { w.Write(s.Name); w.Write(s.Bounds.Width); w.Write(s.Bounds.Height); w.Write(s.Primary); }
                w.Write(current);
                w.Write(Version);
                Packet.WriteList(w, candidates);
            }), ct).ConfigureAwait(false);

            bool direct = link == null;
            if (candidates.Count > 0)
            {
                Stream? directStream = null;
                using (var puncher = new Puncher(link!.LocalPort, theirCandidates, ct))
                    directStream = theirCandidates.Count > 0 ? await puncher.ConnectFirstAsync(TimeSpan.FromMilliseconds(2500)).ConfigureAwait(false) : null;
                await ch.SendAsync(Packet.Build(MsgType.P2PSwitch, w => w.Write(directStream != null)), ct).ConfigureAwait(false);
                var (st, sr) = Packet.Parse(await ch.ReceiveAsync(ct).ConfigureAwait(false));
                if (st != MsgType.P2PSwitch) throw new InvalidDataException("Beklenmeyen yanıt.");
                // Switched only when both sides reached the same direct link.
                if (sr.ReadBoolean() && directStream != null)
                {
                    ch.SwitchStream(directStream);
                    direct = true;
                }
                else directStream?.Dispose();
            }

            session.ChatReceived += text => ChatReceived?.Invoke(session, text);
            session.Ended += () => OnEnded(session);
            lock (_lock) _sessions.Add(session);
            ConnectionLog.Add("Gelen", session.RemoteName, origin + (direct && link != null ? " (doğrudan)" : ""), "Bağlandı");
            session.Start(current);
            SessionsChanged?.Invoke();
            SessionStarted?.Invoke(session);
        }
        catch
        {
            ch.Dispose();
        }
    }

    private void OnEnded(HostSession session)
    {
        lock (_lock)
            if (!_sessions.Remove(session)) return;
        ConnectionLog.Add("Gelen", session.RemoteName, session.Origin, $"Bitti ({ConnectionLog.Duration(session.ConnectedAt)})");
        SessionsChanged?.Invoke();
    }
}
