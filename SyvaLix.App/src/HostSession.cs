using System.Threading.Channels;
using SyvaLix.Common;

namespace SyvaLix.App;

/// <summary>
/// One connected viewer on the host side. The core (this file) runs the channel, frames, input,
/// chat and clipboard; HostSession.Shell.cs and HostSession.Files.cs handle the shell and file
/// messages through <see cref="HandleShell"/> and <see cref="HandleFiles"/>.
/// </summary>
internal sealed partial class HostSession
{
    /// <summary>JPEG quality for the viewer's Düşük, Orta and Yüksek.</summary>
    static readonly long[] Qualities = [35, 60, 85];

    private readonly SecureChannel _ch;
    private readonly List<ScreenInfo> _screens;
    private readonly SynchronizationContext? _ui;
    private readonly CancellationTokenSource _cts = new();
    private readonly Channel<(byte[] Packet, TaskCompletionSource? Sent)> _out =
        Channel.CreateUnbounded<(byte[], TaskCompletionSource?)>(new UnboundedChannelOptions { SingleReader = true });
    // Bir kare yoldayken yenisi gönderilmez; FrameAck bunu serbest bırakır.
    private readonly SemaphoreSlim _ack = new(0, 1);
    private readonly ScreenCapture _capture = new();
    private volatile int _screen, _quality = 1;
    private volatile bool _forceFull = true;
    private int _closed;

    public HostSession(SecureChannel ch, string remoteName, string origin, List<ScreenInfo> screens, SynchronizationContext? ui)
    {
        _ch = ch;
        RemoteName = remoteName;
        Origin = origin;
        _screens = screens;
        _ui = ui;
    }

    public string RemoteName { get; }
    public string Origin { get; }
    public DateTime ConnectedAt { get; } = DateTime.Now;

    public event Action<string>? ChatReceived;
    public event Action? Ended;

    public override string ToString() => RemoteName;

    public void Start(int screen)
    {
        _screen = screen;
        ClipboardHub.TextCopied += OnLocalCopy;
        _ = SendLoopAsync();
        _ = ReceiveLoopAsync();
        _ = FrameLoopAsync();
    }

    public void Disconnect() => Close();

    public void SendChat(string text) => Post(Packet.Build(MsgType.Chat, w => w.Write(text)));

    /// <summary>Queues a packet; packets go out in order. Dropped once the session has closed.</summary>
    private void Post(byte[] packet) => _out.Writer.TryWrite((packet, null));

    /// <summary>Sends a packet and completes when it is written (file chunks use it for flow control).</summary>
    private Task SendAsync(byte[] packet)
    {
        var sent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_out.Writer.TryWrite((packet, sent))) sent.TrySetCanceled();
        return sent.Task;
    }

    /// <summary>Cancelled when the session ends.</summary>
    private CancellationToken Token => _cts.Token;

    /// <summary>A message the viewer's user should see.</summary>
    private void Info(string text) => Post(Packet.Build(MsgType.Info, w => w.Write(text)));

    private async Task SendLoopAsync()
    {
        try
        {
            await foreach (var (packet, sent) in _out.Reader.ReadAllAsync(Token))
            {
                await _ch.SendAsync(packet, Token).ConfigureAwait(false);
                sent?.TrySetResult();
            }
        }
        catch { Close(); }
    }

    private async Task ReceiveLoopAsync()
    {
        try
        {
            while (true)
                Handle(await _ch.ReceiveAsync(Token).ConfigureAwait(false));
        }
        catch { Close(); }
    }

    /// <summary>Captures and sends a frame, then waits for the viewer's FrameAck before the next one.</summary>
    private async Task FrameLoopAsync()
    {
        try
        {
            while (!Token.IsCancellationRequested)
            {
                var bounds = _screens[_screen].Bounds;
                bool force = _forceFull;
                _forceFull = false;
                var frame = _capture.Capture(bounds, Qualities[_quality], force);
                if (frame == null)
                {
                    await Task.Delay(80, Token).ConfigureAwait(false); // değişiklik yok
                    continue;
                }
                await SendAsync(Packet.Build(MsgType.Frame, w =>
                {
                    w.Write(frame.Width); w.Write(frame.Height); w.Write(frame.Parts.Count);
                    foreach (var (rect, jpeg) in frame.Parts)
                    {
                        w.Write(rect.X); w.Write(rect.Y); w.Write(rect.Width); w.Write(rect.Height);
                        w.Write(jpeg.Length); w.Write(jpeg);
                    }
                })).ConfigureAwait(false);
                await _ack.WaitAsync(Token).ConfigureAwait(false);
                await Task.Delay(40, Token).ConfigureAwait(false); // en fazla ~25 kare/sn
            }
        }
        catch (OperationCanceledException) { }
        catch { Close(); }
    }

    private void Handle(byte[] data)
    {
        var (type, r) = Packet.Parse(data);
        switch (type)
        {
            case MsgType.FrameAck:
                try { _ack.Release(); } catch (SemaphoreFullException) { }
                break;
            case MsgType.SetQuality:
                _quality = Math.Clamp((int)r.ReadByte(), 0, Qualities.Length - 1);
                _forceFull = true;
                break;
            case MsgType.SelectScreen:
                int index = r.ReadByte();
                if (index < _screens.Count) { _screen = index; _forceFull = true; }
                break;
            case MsgType.MouseMove:
                InputInjector.MouseMove(_screens[_screen].Bounds, r.ReadUInt16(), r.ReadUInt16());
                break;
            case MsgType.MouseButton:
                InputInjector.MouseButton(r.ReadByte(), r.ReadBoolean());
                break;
            case MsgType.MouseWheel:
                InputInjector.Wheel(r.ReadInt16());
                break;
            case MsgType.Key:
                InputInjector.Key(r.ReadUInt16(), r.ReadBoolean());
                break;
            case MsgType.SendSas:
                InputInjector.SendSas();
                break;
            case MsgType.Chat:
                ChatReceived?.Invoke(r.ReadString());
                break;
            case MsgType.ClipboardText:
                string text = r.ReadString();
                OnUi(() => ClipboardHub.SetText(text));
                break;
            default:
                if (!HandleShell(type, r)) HandleFiles(type, r);
                break;
        }
    }

    private void OnUi(Action a)
    {
        if (_ui != null) _ui.Post(_ => a(), null); else a();
    }

    private void OnLocalCopy(string text) => Post(Packet.Build(MsgType.ClipboardText, w => w.Write(text)));

    private void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        ClipboardHub.TextCopied -= OnLocalCopy;
        _cts.Cancel();
        _out.Writer.TryComplete();
        _ch.Dispose();
        EndShell();
        EndFiles();
        Ended?.Invoke();
    }
}
