/*
 * Runs the viewer side of a remote screen session. ConnectAsync opens either a plain address
 * connection or a relay connection by ID, authenticates a secure channel, may swap to a
 * hole-punched direct stream, and returns a session. Start then runs three background loops over
 * it. The receive loop parses each packet in Handle: it draws frame tiles into a shared bitmap
 * under a lock, raises events for the shell, clipboard, chat and listings, and matches transfer
 * replies to integer IDs kept in concurrent dictionaries. Outgoing control packets go through Post
 * to the send loop, while file jobs run one at a time on the job loop. Close runs once, whether
 * reached from Dispose or from a failing network loop.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using SyvaLix.Common;

namespace SyvaLix.App;

/// <summary>
/// Bir uzak ekranla bağlantının oturum durumu. Tüm ağ işi arka plan görevlerinde
/// gerçekleşir; gelen kareler kilitli bir bitmap'e çizilir ve UI'ya olayla bildirilir.
///
/// Kuyruğa alınan paketler SendLoop'un tek iş parçacığında yazılır; dosya/klasör
/// işleri ise ayrı bir sırada tek tek çalıştırılır.
/// </summary>
internal sealed class ViewerSession : IDisposable
{
    /// <summary>
    /// Both the send loop and UploadFileAsync write to this channel; ReceiveLoopAsync is its only
    /// reader.
    /// </summary>
    private readonly SecureChannel _ch;
    /// <summary>
    /// Cancelled by Close; it ends the send and receive loops and aborts every transfer wait that
    /// passes its token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    // Giden paketlerin sırası kanalda sıralanır; ağ SendLoop'taki tek iş parçacığı tarafından yazılır.
    private readonly Channel<byte[]> _out = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    // Dosya/klasör işleri tek sırada yapılır — her işi sıramıza alıyor ve
    // ağ mesajlarını bu arada okumaya devam ediyoruz (kilitlenme yok).
    private readonly Channel<Func<Task>> _jobs = Channel.CreateUnbounded<Func<Task>>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Active downloads keyed by the ID sent in the Download packet; an entry lives from
    /// DownloadFileAsync until EndDownload, FailDownload or Close removes it.
    /// </summary>
    private readonly ConcurrentDictionary<int, DownloadState> _downloads = new();
    /// <summary>
    /// Active uploads keyed by the ID sent in FileBegin, removed in UploadFileAsync's finally block
    /// whatever the outcome.
    /// </summary>
    private readonly ConcurrentDictionary<int, UploadState> _uploads = new();
    /// <summary>
    /// Pending ListTree requests; a TreeListing reply or a timeout removes the entry, so each
    /// completion source is completed at most once.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<TreeResult>> _trees = new();
    /// <summary>
    /// Guards _frame for ApplyFrame, WithFrame and Close, which run on different threads.
    /// </summary>
    private readonly object _frameLock = new();
    private readonly DateTime _connectedAt = DateTime.Now;
    private Bitmap? _frame;
    /// <summary>
    /// One counter for upload, download and tree request IDs, so the IDs of different kinds never
    /// collide; Interlocked.Increment makes the first ID 1.
    /// </summary>
    private int _nextId;
    private int _pending;                  // kuyruktaki + çalışan işlerin sayısı (UI sayacı)
    /// <summary>
    /// 0 while open, 1 after Close has started; switched with Interlocked.Exchange.
    /// </summary>
    private int _closed;
    /// <summary>
    /// Sum of the lengths of all packets returned by ReceiveAsync, updated with Interlocked because
    /// the UI reads it from another thread.
    /// </summary>
    private long _bytesReceived;

    private ViewerSession(SecureChannel ch, string target, string machine, string user,
        List<RemoteScreenInfo> screens, int current, bool direct)
    {
        _ch = ch;
        Target = target;
        MachineName = machine;
        UserName = user;
        Screens = screens;
        // Keeps the index valid, e.g. a reported 5 with two screens becomes 1; with an empty list
        // Math.Max(0, -1) gives 0.
        CurrentScreen = Math.Clamp(current, 0, Math.Max(0, screens.Count - 1));
        IsDirect = direct;
    }

    public string Target { get;  }
    public string MachineName { get;  }
    public string UserName { get;  }
    public IReadOnlyList<RemoteScreenInfo> Screens { get;  }
    public int CurrentScreen { get; private set; }
    public bool IsDirect { get; }             // relay kullanılmadan doğrudan bağlantı
    /// <summary>
    /// Returns 0 instead of indexing an empty screen list.
    /// </summary>
    public int ScreenWidth => Screens.Count > 0 ? Screens[CurrentScreen].Width : 0;
    public int ScreenHeight => Screens.Count > 0 ? Screens[CurrentScreen].Height : 0;
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);
    /// <summary>Kuyrukta veya işlemde olan dosya/klasör işi sayısı.</summary>
    public int PendingTransfers => Volatile.Read(ref _pending);

    public event Action? FrameUpdated;
    public event Action<string>? ShellOutput;
    public event Action? ShellExited;
    public event Action<string, IReadOnlyList<RemoteEntry>>? DirectoryListed;
    public event Action<string>? InfoReceived;
    public event Action<string>? ClipboardReceived;
    public event Action<string>? ChatReceived;
    public event Action<string, long, long>? TransferProgress;
    public event Action<string, string?>? TransferCompleted;
    public event Action<string?>? Disconnected;

    private sealed record TreeResult(string? Error, string RootName, List<(string Rel, bool Dir)> Entries);

    /// <summary>
    /// Builds the transport, runs the password handshake, exchanges hello packets and optionally
    /// upgrades to a direct P2P stream; every failure disposes what was opened and rethrows.
    /// </summary>
    public static async Task<ViewerSession> ConnectAsync(string target, string password, ConnectOptions options,
        Action<string> status, CancellationToken ct)
    {
        target = target.Trim();
        // Digits and spaces only means an ID, e.g. "123 456 789"; any other character (a dot or
        // colon) means an address. An empty string therefore takes the ID path.
        bool isAddress = target.Any(c => !char.IsDigit(c) && c != ' ');
        RelayLink? relay = null;
        Stream raw;
        status?.Invoke("Bağlanıyor...");
        if (isAddress)
        {
            raw = await RelayClient.ConnectDirectAsync(target, ct);
        }
        else
        {
            // The ID path needs a relay server, so it fails early with a message telling the user
            // where to set one.
            if (string.IsNullOrWhiteSpace(options.Relay))
                throw new InvalidOperationException("ID ile bağlanmak için Ayarlar bölümüne relay sunucu adresini girin.\r\n" +
                    "Aynı ağdaysanız ID yerine IP:port da yazabilirsiniz.");
            // Spaces in the ID are removed, so "123 456 789" is sent as "123456789".
            relay = await RelayClient.ConnectToHostAsync(options.Relay, options.RelayKey,
                target.Replace(" ", ""), ct);
            raw = relay.Stream;
        }

        SecureChannel secure;
        try
        {
            status?.Invoke("Şifre doğrulanıyor...");
            // Only the raw stream exists at this point, so a failed handshake disposes just that.
            secure = await SecureChannel.ConnectAsViewerAsync(raw, password, ct);
        }
        catch
        {
            raw.Dispose();
            throw;
        }

        try
        {
            // P2P: yerel aday adresler
            var candidates = relay != null && options.P2P ? Puncher.LocalCandidates(relay) : new List<string>();
            await secure.SendAsync(Packet.Build(MsgType.ViewerHello,
                w => { w.Write(Environment.MachineName); w.Write(Environment.UserName); Packet.WriteList(w, candidates); }), ct);

            status?.Invoke("Karşı tarafın onayı bekleniyor...");
            // The first reply must be Hello or Denied; Denied carries the host's reason string for
            // the exception.
            var (type, r) = Packet.Parse(await secure.ReceiveAsync(ct));
            if (type == MsgType.Denied) throw new ConnectionDeniedException(r.ReadString());
            if (type != MsgType.Hello) throw new InvalidDataException("Uzak bilgisayardan beklenmeyen yanıt.");

            string uMachine = r.ReadString(), uUser = r.ReadString();
            int n = r.ReadInt32();
            // The screen count must be 0 to 32 before the list is allocated.
            if (n < 0 || n > 32) throw new InvalidDataException("Geçersiz ekran listesi.");
            var screens = new List<RemoteScreenInfo>(n);
            for (int i = 0; i < n; i++)
                screens.Add(new RemoteScreenInfo(r.ReadString(), r.ReadInt32(), r.ReadInt32(), r.ReadBoolean()));
            int current = r.ReadInt32();
            // The version is read and discarded to keep the reader aligned before the candidate
            // list.
            r.ReadUInt32();                                   // sunucu versiyonu
            var theirCandidates = Packet.ReadList(r, 32);

            bool direct = isAddress;                          // düz TCP her zaman doğrudandır

            // ID yolu ve karşı taraf da destekliyorsa P2P bağlantısını dene
            if (theirCandidates.Count > 0 && relay != null)
            {
                Stream? directStream = null;
                status?.Invoke("Doğrudan bağlantı deneniyor...");
                using var puncher = new Puncher(relay.LocalPort, theirCandidates, ct);
                // After 2.5 s the result may be null. That still has to be reported below, because
                // the host waits for this P2PSwitch.
                directStream = await puncher.ConnectFirstAsync(TimeSpan.FromMilliseconds(2500));

                // Sends whether a direct stream was obtained; the host answers with its own
                // P2PSwitch flag.
                await secure.SendAsync(Packet.Build(MsgType.P2PSwitch, w => w.Write(directStream != null)), ct);
                var (dt, dr) = Packet.Parse(await secure.ReceiveAsync(ct));
                if (dt != MsgType.P2PSwitch) throw new InvalidDataException("Uzak bilgisayardan beklenmeyen yanıt.");
                // The switch happens only when the host agrees and a stream exists; otherwise the
                // session stays on the relay and any unused direct stream is disposed.
                if (dr.ReadBoolean() && directStream != null)
                {
                    secure.SwitchStream(directStream);
                    direct = true;
                }
                else
                {
                    directStream?.Dispose();
                }
            }

            // The "(doğrudan)" suffix is added only when an ID connection became direct, since
            // address connections are direct from the start.
            ConnectionLog.Add("Giden", $"{uMachine}\\{uUser}", target + (direct && !isAddress ? " (doğrudan)" : ""), "Bağlandı");
            return new ViewerSession(secure, target, uMachine, uUser, screens, current, direct);
        }
        catch
        {
            // After the handshake both the secure channel and the raw stream are disposed before
            // rethrowing.
            secure.Dispose();
            raw.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Launches the three loops without awaiting them; subscribe to events first, because the
    /// receive loop may raise them at once and on a background thread.
    /// </summary>
    public void Start()
    {
        _ = SendLoopAsync();
        _ = ReceiveLoopAsync();
        _ = JobLoopAsync();
    }

    /// <summary>
    /// The TryWrite result is ignored: after Close completes the writer, posted packets are
    /// silently dropped.
    /// </summary>
    private void Post(byte[] packet) => _out.Writer.TryWrite(packet);

    private async Task SendLoopAsync()
    {
        try
        {
            // Packets go out in Post order, one at a time, until cancellation or a send error ends
            // the loop.
            await foreach (var packet in _out.Reader.ReadAllAsync(_cts.Token))
                await _ch.SendAsync(packet, _cts.Token);
        }
        catch (Exception ex)
        {
            // Cancellation means a deliberate close and gives a null reason; other errors pass a
            // readable reason to Disconnected.
            Close(ex is OperationCanceledException ? null : Describe(ex));
        }
    }

    private async Task ReceiveLoopAsync()
    {
        try
        {
            while (true)
            {
                var data = await _ch.ReceiveAsync(_cts.Token);
                Interlocked.Add(ref _bytesReceived, data.Length);
                // Handle runs inline here, so a slow handler delays reading, and any exception it
                // throws (such as an invalid frame) ends the session with that message.
                Handle(data);
            }
        }
        catch (Exception ex)
        {
            Close(ex is OperationCanceledException ? null : Describe(ex));
        }
    }

    /// <summary>
    /// Transport errors become one fixed "connection closed or lost" message; any other exception
    /// keeps its own message.
    /// </summary>
    private static string Describe(Exception ex) => ex is IOException or ObjectDisposedException or EndOfStreamException
        ? "Bağlantı karşı taraf tarafından kapatıldı veya koptu."
        : ex.Message;

    /// <summary>Son kareyi UI tarafından güvenle çizmek için kilitli erişim.</summary>
    public void WithFrame(Action<Bitmap> action)
    {
        // The lock is held for the whole action, so ApplyFrame cannot resize or redraw the bitmap
        // mid-paint; _frame stays null until the first Frame packet and again after Close.
        lock (_frameLock)
        {
            action(_frame!);
        }
    }

    private void ApplyFrame(BinaryReader r)
    {
        // Frame layout: width, height and tile count, then for each tile a rectangle, a byte
        // length and that many image bytes.
        int w = r.ReadInt32(), h = r.ReadInt32();
        int count = r.ReadInt32();
        // Each side must be 1 to 16384 pixels; a count of 0 is accepted and only acknowledges,
        // with no drawing and no FrameUpdated.
        if (w <= 0 || h <= 0 || w > 16384 || h > 16384 || count < 0)
            throw new InvalidDataException("Geçersiz kare.");

        lock (_frameLock)
        {
            // A size change, such as a new host resolution, replaces the bitmap with a blank one
            // of the new size, so earlier pixels are lost and later tiles repaint it.
            if (_frame == null || _frame.Width != w || _frame.Height != h)
            {
                _frame?.Dispose();
                _frame = new Bitmap(w, h, PixelFormat.Format32bppRgb);
            }
            if (count > 0)
            {
                using var g = Graphics.FromImage(_frame);
                // SourceCopy replaces pixels instead of blending, and nearest-neighbour sampling
                // with a half-pixel offset keeps tile edges exact at 1:1 size.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                for (int i = 0; i < count; i++)
                {
                    // Read in Rectangle constructor order: x, y, width, height.
                    var rect = new Rectangle(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                    // The length is read first, then that many image bytes (JPEG tiles) follow the rectangle.
                    byte[] jpeg = r.ReadBytes(r.ReadInt32());
                    using var ms = new MemoryStream(jpeg);
                    using var img = Image.FromStream(ms);
                    // Mono's libgdiplus draws SourceCopy unbounded (it clears the rest of the
                    // clip), so the clip is narrowed to the tile first.
                    g.SetClip(rect);
                    g.DrawImage(img, rect);
                }
            }
        }
        // Onay gidince karşı taraf bir sonraki kareyi gönderir
        Post(Packet.Build(MsgType.FrameAck));
        // Raised after the lock is released, on the receive loop's thread.
        if (count > 0)
            FrameUpdated?.Invoke();
    }

    private void Handle(byte[] data)
    {
        // Message types not listed in the switch fall through and are ignored.
        var (type, r) = Packet.Parse(data);
        switch (type)
        {
            case MsgType.Frame:
                ApplyFrame(r);
                break;

            case MsgType.ShellOutput:
                ShellOutput?.Invoke(r.ReadString());
                break;
            case MsgType.ShellExited:
                ShellExited?.Invoke();
                break;

            case MsgType.ClipboardText:
                ClipboardReceived?.Invoke(r.ReadString());
                break;
            case MsgType.Chat:
                ChatReceived?.Invoke(r.ReadString());
                break;

            case MsgType.DirListing:
            {
                string path = r.ReadString();
                int n = r.ReadInt32();
                var list = new List<RemoteEntry>();
                for (int i = 0; i < n; i++)
                    list.Add(new RemoteEntry(r.ReadString(), r.ReadBoolean(), r.ReadInt64(), new DateTime(r.ReadInt64())));
                DirectoryListed?.Invoke(path, list);
                break;
            }

            case MsgType.TreeListing:
            {
                int req = r.ReadInt32();
                // Replies whose request was never registered or already timed out are dropped.
                if (!_trees.TryRemove(req, out var tcs)) break;
                // A false flag means only an error string follows.
                if (!r.ReadBoolean())
                {
                    tcs.TrySetResult(new TreeResult(r.ReadString(), "", new List<(string, bool)>()));
                    break;
                }
                string root = r.ReadString();
                int n = r.ReadInt32();
                var entries = new List<(string, bool)>();
                for (int i = 0; i < n; i++)
                {
                    entries.Add((r.ReadString(), r.ReadBoolean()));
                    // Size and time are still read so the reader stays aligned with the next
                    // entry.
                    r.ReadInt64(); r.ReadInt64();   // boyut/tarih — burada kullanılmıyor
                }
                tcs.TrySetResult(new TreeResult(null, root, entries));
                break;
            }

            case MsgType.Info:
                InfoReceived?.Invoke(r.ReadString());
                break;

            case MsgType.FileBegin:
                BeginDownload(r.ReadInt32(), r.ReadString(), r.ReadInt64(), r.ReadInt64());
                break;

            case MsgType.FileChunk:
            {
                int id = r.ReadInt32();
                // The rest of the packet after the ID is the chunk data.
                var chunk = Packet.ReadRest(r);
                // Chunks for unknown IDs, or for downloads skipped as already complete (their
                // Stream is null), are discarded.
                if (_downloads.TryGetValue(id, out var d) && d.Stream != null)
                {
                    try
                    {
                        d.Stream.Write(chunk);
                        d.Done += chunk.Length;
                        TransferProgress?.Invoke(d.Name, d.Done, d.Size);
                    }
                    catch (Exception ex)
                    {
                        // A local write error removes the download and tells the host to stop
                        // sending.
                        FailDownload(id, ex.Message, notifyHost: true);
                    }
                }
                break;
            }

            case MsgType.FileEnd:
                EndDownload(r.ReadInt32());
                break;

            case MsgType.FileResume:
            {
                int id = r.ReadInt32();
                long offset = r.ReadInt64();
                if (_uploads.TryGetValue(id, out var u))
                    u.Resume.TrySetResult(offset);
                break;
            }

            case MsgType.FileError:
            {
                int id = r.ReadInt32();
                string msg = r.ReadString();
                // The host reported this failure itself, so no FileError is sent back.
                if (_downloads.ContainsKey(id)) FailDownload(id, msg, notifyHost: false);
                else if (_uploads.TryGetValue(id, out var u))
                {
                    // Error stops an upload already sending at its next chunk; the exception fails
                    // the wait if the upload is still waiting for FileResume.
                    u.Error = msg;
                    u.Resume.TrySetException(new IOException(msg));
                }
                else InfoReceived?.Invoke("Dosya hatası: " + msg);
                break;
            }
        }
    }

    // ---------------------------------------------------------------- input

    public void SendMouseMove(ushort x, ushort y) => Post(Packet.Build(MsgType.MouseMove, w => { w.Write(x); w.Write(y); }));
    /// <summary>
    /// All input goes through Post, so it reaches the host in call order.
    /// </summary>
    public void SendMouseButton(byte button, bool down) => Post(Packet.Build(MsgType.MouseButton, w => { w.Write(button); w.Write(down); }));
    public void SendWheel(short delta) => Post(Packet.Build(MsgType.MouseWheel, w => w.Write(delta)));
    public void SendKey(ushort vk, bool down) => Post(Packet.Build(MsgType.Key, w => { w.Write(vk); w.Write(down); }));
    public void SendSas() => Post(Packet.Build(MsgType.SendSas));
    public void SetQuality(byte level) => Post(Packet.Build(MsgType.SetQuality, w => w.Write(level)));

    public void SelectScreen(int index)
    {
        // Out-of-range indexes are ignored; with at most 32 screens the byte cast below always
        // fits.
        if (index < 0 || index >= Screens.Count) return;
        CurrentScreen = index;
        // CurrentScreen changes locally at once, before the host sends a frame for the new screen.
        Post(Packet.Build(MsgType.SelectScreen, w => w.Write((byte)index)));
    }

    public void SendClipboard(string text) => Post(Packet.Build(MsgType.ClipboardText, w => w.Write(text)));
    public void SendChat(string text) => Post(Packet.Build(MsgType.Chat, w => w.Write(text)));

    // -------------------------------------------------------------- remote shell

    public void StartShell() => Post(Packet.Build(MsgType.ShellStart));
    /// <summary>
    /// The shell's output and exit arrive later as ShellOutput and ShellExited events.
    /// </summary>
    public void SendShellInput(string text) => Post(Packet.Build(MsgType.ShellInput, w => w.Write(text)));
    public void StopShell() => Post(Packet.Build(MsgType.ShellStop));

    // ------------------------------------------------- uzak dosya gezgini

    public void ListDirectory(string path) => Post(Packet.Build(MsgType.ListDir, w => w.Write(path)));

    // ------------------------------------------------ yerel dosyaları yükleme

    /// <summary>İşler UI iş parçacığını bloklamamak için tek dosyalık sırada yapılır.</summary>
    private Task Enqueue(Func<Task> job)
    {
        // The returned task completes when the job ends, however it ends; asynchronous
        // continuations keep awaiters off the job loop's thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Counted before queuing, so PendingTransfers includes jobs still waiting in the queue.
        Interlocked.Increment(ref _pending);
        // TryWrite fails only after Close completes the channel; the counter is then undone and
        // the task completed at once, so no caller waits forever.
        if (!_jobs.Writer.TryWrite(async () =>
            {
                // Exceptions are swallowed so one failed job cannot stop the loop or fault the
                // awaiting caller.
                try { await job().ConfigureAwait(false); }
                catch { /* işler hatalarını kendileri raporlar */ }
                finally
                {
                    Interlocked.Decrement(ref _pending);
                    done.TrySetResult();
                }
            }))
        {
            Interlocked.Decrement(ref _pending);
            done.TrySetResult();
        }
        return done.Task;
    }

    /// <summary>
    /// Sıradaki dosya/klasör işlerini alım döngüsünden ayrı olarak tek tek çalıştırır —
    /// böylece uzun bir aktarım ağ mesajlarının okunmasını tıkamaz.
    /// </summary>
    private async Task JobLoopAsync()
    {
        // An exception from the reader ends the loop quietly; job exceptions never reach here,
        // because Enqueue's wrapper catches them.
        try
        {
            // No token here: the loop ends when Close completes the channel, so jobs queued before
            // that still run, and their tasks finish.
            await foreach (var job in _jobs.Reader.ReadAllAsync())
                await job().ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>
    /// The remote path is remoteDir plus the local file name, e.g. "C:\a\b.txt" into "D:\in" gives
    /// "D:\in\b.txt".
    /// </summary>
    public Task UploadAsync(string localPath, string remoteDir) =>
        Enqueue(() => UploadFileAsync(localPath, Path.Combine(remoteDir, Path.GetFileName(localPath))));

    /// <summary>
    /// Sürüklenen dosyaları/klasörleri çözer ve tümünü bitene kadar kuyruğa ekler.
    /// Sıra takılı oturumda bile kimseyi bloklamaz — dosyalar ortaya çıktıkça gider.
    /// </summary>
    public Task UploadPathsAsync(IEnumerable<string> paths, string remoteDir) => Task.Run(async () =>
    {
        var tasks = new List<Task>();
        // Inaccessible entries are skipped instead of throwing, subfolders are walked, and reparse
        // points are not followed.
        var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var path in paths)
        {
            // Files are queued directly, folders are walked, and paths that are neither are
            // skipped.
            if (File.Exists(path))
            {
                tasks.Add(UploadAsync(path, remoteDir));
                continue;
            }
            if (!Directory.Exists(path)) continue;

            var root = new DirectoryInfo(path);
            string remoteRoot = Path.Combine(remoteDir, root.Name);
            // Folders are created with separate MakeDir packets because an empty folder produces no
            // upload.
            Post(Packet.Build(MsgType.MakeDir, w => w.Write(remoteRoot)));   // boş klasörler de gitsin
            try
            {
                foreach (var fsi in root.EnumerateFileSystemInfos("*", opts))
                {
                    // Mirrors the local layout, e.g. root "C:\src\proj", file
                    // "C:\src\proj\lib\a.cs" and remoteDir "D:\in" give "D:\in\proj\lib\a.cs".
                    string remote = Path.Combine(remoteRoot, Path.GetRelativePath(root.FullName, fsi.FullName));
                    if (fsi is FileInfo fi)
                    {
                        // Partial download files written by BeginDownload end in this extension
                        // and are not uploaded.
                        if (fi.Name.EndsWith(".prpart", StringComparison.OrdinalIgnoreCase)) continue; // yarım kalmışlar değil
                        tasks.Add(Enqueue(() => UploadFileAsync(fi.FullName, remote)));
                    }
                    else
                    {
                        // Subfolders are created by posting MakeDir right away, while file uploads
                        // wait in the job queue.
                        Post(Packet.Build(MsgType.MakeDir, w => w.Write(remote)));
                    }
                }
            }
            catch (Exception ex)
            {
                // An enumeration error is reported under the folder's name; files already queued
                // still upload.
                TransferCompleted?.Invoke(root.Name, ex.Message);
            }
        }
        // İşlerin bitmesini burada bekliyoruz ki komple sürükleme tek "tamamlandı" olsun
        // — kullanıcı arayüzü işlerin bitmesine bağlı değil; her biri kendi sırasında ilerliyor.
        await Task.WhenAll(tasks).ConfigureAwait(false);
    });

    private async Task UploadFileAsync(string localPath, string remotePath)
    {
        // The entry is registered before FileBegin is sent, so an immediate FileResume or
        // FileError finds it.
        int id = Interlocked.Increment(ref _nextId);
        string name = Path.GetFileName(localPath);
        var state = new UploadState();
        _uploads[id] = state;

        try
        {
            long total;
            long mtime;
            // FileShare.ReadWrite lets the file stay open in other programs; the stream uses
            // asynchronous I/O with a 64 KB buffer.
            using (var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, true))
            {
                total = fs.Length;
                mtime = File.GetLastWriteTimeUtc(localPath).Ticks;
                // Sent straight on the channel rather than through Post, so the job awaits the
                // actual write of each packet.
                await _ch.SendAsync(Packet.Build(MsgType.FileBegin, w =>
                {
                    w.Write(id); w.Write(remotePath); w.Write(total); w.Write(mtime);
                }), _cts.Token).ConfigureAwait(false);

                // Karşı taraf FileBegin'e, elinde zaten bulunan bayt sayısıyla yanıt verir
                long offset = await state.Resume.Task.WaitAsync(TimeSpan.FromSeconds(60), _cts.Token).ConfigureAwait(false);
                // The host's offset is clamped to the file, e.g. 120 for a 100-byte file becomes
                // 100 and only FileEnd follows; a negative offset becomes 0.
                long done = Math.Clamp(offset, 0, total);
                fs.Seek(done, SeekOrigin.Begin);
                TransferProgress?.Invoke(name, done, total);

                var buf = new byte[64 * 1024];
                int read;
                while ((read = await fs.ReadAsync(buf, _cts.Token).ConfigureAwait(false)) > 0)
                {
                    // A FileError for this ID stops the upload before the next chunk.
                    if (state.Error is { } err) throw new IOException(err);
                    // Each chunk carries the ID and exactly the bytes read, up to 64 KB.
                    await _ch.SendAsync(Packet.Build(MsgType.FileChunk, w => { w.Write(id); w.Write(buf, 0, read); }), _cts.Token).ConfigureAwait(false);
                    done += read;
                    TransferProgress?.Invoke(name, done, total);
                }
                await _ch.SendAsync(Packet.Build(MsgType.FileEnd, w => w.Write(id)), _cts.Token).ConfigureAwait(false);
                // A FileError that arrives after the last chunk is still reported here as the
                // upload's error.
                TransferCompleted?.Invoke(name, state.Error);
            }
        }
        catch (OperationCanceledException) { }
        catch (TimeoutException)
        {
            // Raised by WaitAsync when no FileResume arrives within 60 seconds.
            TransferCompleted?.Invoke(name, "Karşı taraf yanıt vermedi.");
        }
        catch (Exception ex)
        {
            TransferCompleted?.Invoke(name, ex.Message);
        }
        finally
        {
            // After removal, a late FileError for this ID is only shown as an info message.
            _uploads.TryRemove(id, out _);
        }
    }

    // ---------------------------------------------- karşı taraftan dosya/klasör indirme

    /// <summary>Tek bir dosyayı <paramref name="localPath"/>'e indirir.</summary>
    public Task DownloadAsync(string remotePath, string localPath) =>
        Enqueue(() => DownloadFileAsync(remotePath, localPath));

    /// <summary>
    /// Fire-and-forget form of DownloadAsync.
    /// </summary>
    public void Download(string remotePath, string localPath) => _ = DownloadAsync(remotePath, localPath);

    private async Task DownloadFileAsync(string remotePath, string localPath)
    {
        int id = Interlocked.Increment(ref _nextId);
        var state = new DownloadState { LocalPath = localPath, Name = Path.GetFileName(remotePath) };
        // Registered before the Download request is posted, so the host's FileBegin finds the
        // entry.
        _downloads[id] = state;
        Post(Packet.Build(MsgType.Download, w => { w.Write(id); w.Write(remotePath); }));
        string? err;
        // No timeout applies; the wait ends when EndDownload or FailDownload sets the result, or
        // when Close cancels the token.
        try { err = await state.Completion.Task.WaitAsync(_cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        TransferCompleted?.Invoke(state.Name, err);
    }

    /// <summary>
    /// Bir uzak klasöre ağaç isteği gönderir ve öğeleri bekletmeden indirir.
    /// </summary>
    public void DownloadFolder(string remotePath, string localParent) => Enqueue(async () =>
    {
        // Trailing separators are trimmed first, so "C:\data\" gives the label "data".
        string label = Path.GetFileName(remotePath.TrimEnd('\\', '/'));
        int req = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<TreeResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request is registered before it is sent, so a fast TreeListing reply finds its entry.
        _trees[req] = tcs;
        Post(Packet.Build(MsgType.ListTree, w => { w.Write(req); w.Write(remotePath); }));
        TreeResult res;
        // Waits up to two minutes for the tree; Close cancels the wait instead.
        try { res = await tcs.Task.WaitAsync(TimeSpan.FromMinutes(2), _cts.Token).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            // Removing the request makes a late TreeListing reply a no-op.
            _trees.TryRemove(req, out _);
            TransferCompleted?.Invoke(label, "Klasör içeriği alınamadı (zaman aşımı).");
            return;
        }
        catch (OperationCanceledException) { return; }
        if (res.Error != null) { TransferCompleted?.Invoke(label, res.Error); return; }

        try
        {
            // Kök klasör adındaki geçersiz karakterler ayıklanır
            string root = string.Concat(res.RootName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
            // A name that is empty after filtering falls back to "indirilen".
            if (root.Length == 0) root = "indirilen";
            string localRoot = Path.GetFullPath(Path.Combine(localParent, root));
            Directory.CreateDirectory(localRoot);
            foreach (var (rel, isDir) in res.Entries)
            {
                string local = Path.GetFullPath(Path.Combine(localRoot, rel));
                // Rooted entries, and entries that resolve outside localRoot such as "..\x", are
                // skipped; an empty rel resolves to localRoot itself, lacks the trailing
                // separator, and is skipped too.
                if (Path.IsPathRooted(rel) || !local.StartsWith(localRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue; // geçersiz yol — dışarı kaçamaz
                if (isDir)
                {
                    Directory.CreateDirectory(local);
                    continue;
                }
                // Aktarımın bitmesini bekleme — her dosya sıraya ayrı bir iş olarak eklenir
                string remoteFile = Path.Combine(remotePath, rel);
                // Runs inside a job, so each file is queued behind the current job and starts
                // after it returns; it is not awaited.
                Enqueue(() => DownloadFileAsync(remoteFile, local));
            }
        }
        catch (Exception ex)
        {
            TransferCompleted?.Invoke(label, ex.Message);
        }
    });

    /// <summary>
    /// Runs on the receive loop when the host answers a Download; unknown IDs are ignored.
    /// </summary>
    private void BeginDownload(int id, string name, long size, long mtime)
    {
        if (!_downloads.TryGetValue(id, out var d)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(d.LocalPath))!);
            long offset = 0;
            var target = new FileInfo(d.LocalPath);
            // Yerelde aynı boyut ve tarihte tamamlanmış dosya varsa yeniden indirme
            if (target.Exists && target.Length == size && target.LastWriteTimeUtc.Ticks == mtime)
            {
                d.Skip = true;
                offset = size;
            }
            else
            {
                // Boyut+tarih damgasıyla benzersizleştirilmiş ad — yarım kalmış bir indirme,
                // karşı taraftaki dosya değişmediyse bir sonraki seferde kaldığı yerden sürer.
                d.PartPath = $"{d.LocalPath}.{size:x}-{mtime:x}.prpart";
                // OpenOrCreate keeps bytes from an earlier attempt so the download can resume.
                d.Stream = new FileStream(d.PartPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None,
                    64 * 1024);
                // A part longer than the expected size cannot belong to this file, so it is
                // emptied.
                if (d.Stream.Length > size)
                    d.Stream.SetLength(0); // beklenenden uzun parça geçersizdir, baştan başla
                // Resumes after the bytes already on disk, e.g. a 1000-byte part of a 4096-byte
                // file sends offset 1000 and shows 1000/4096.
                offset = d.Stream.Length;
                d.Stream.Seek(offset, SeekOrigin.Begin);
            }
            d.Size = size;
            d.Done = offset;
            d.Mtime = mtime;
            Post(Packet.Build(MsgType.FileResume, w => { w.Write(id); w.Write(offset); }));
            TransferProgress?.Invoke(d.Name, offset, size);
        }
        catch (Exception ex)
        {
            // Any setup error reaches the host as FileError and completes the download with the
            // message.
            FailDownload(id, ex.Message, notifyHost: true);
        }
    }

    private void EndDownload(int id)
    {
        // The entry is removed first, so FileChunk that arrives late for this ID is ignored.
        if (!_downloads.TryRemove(id, out var d)) return;
        string? error = null;
        try
        {
            // The part file's stream is closed before the move so the file is not still held open
            // by this process.
            d.Stream?.Dispose();
            // Skipped downloads keep the existing file; otherwise the part file replaces any file
            // at LocalPath.
            if (!d.Skip && d.PartPath != null)
            {
                File.Move(d.PartPath, d.LocalPath, overwrite: true);
                // The remote write time is applied only when positive, and a failure to set it
                // does not fail the download.
                if (d.Mtime > 0)
                    try { File.SetLastWriteTimeUtc(d.LocalPath, new DateTime(d.Mtime, DateTimeKind.Utc)); } catch { }
            }
        }
        catch (Exception ex)
        {
            error = ex.Message; // parça dosyası kalır, bir dahaki sefer kaldığı yerden devam eder
        }
        // A null result means success; DownloadFileAsync reports it through TransferCompleted.
        d.Completion.TrySetResult(error);
    }

    private void FailDownload(int id, string message, bool notifyHost)
    {
        // Removing first means that of FailDownload and EndDownload, only the first to remove the
        // entry completes it; the part file stays on disk.
        if (!_downloads.TryRemove(id, out var d)) return;
        d.Stream?.Dispose();
        if (notifyHost) Post(Packet.Build(MsgType.FileError, w => { w.Write(id); w.Write(message); }));
        d.Completion.TrySetResult(message);
    }

    // ------------------------------------------------------------ lifecycle

    private void Close(string? reason)
    {
        // Only the first caller tears down; the other loop's failure and Dispose return here.
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        // Cancelling first stops both network loops and aborts transfer waits before the channel
        // is disposed.
        _cts.Cancel();
        _out.Writer.TryComplete();
        // Completing the job writer lets the job loop finish the jobs already queued and then end.
        _jobs.Writer.TryComplete();
        _ch.Dispose();
        // Yarım kalan indirmeler parça dosyası olarak kalır,
        // bir dahaki sefer devam edebilmeleri için
        foreach (var id in _downloads.Keys.ToList())
        {
            // Streams are closed but Completion is not set here; pending DownloadFileAsync calls
            // end through the cancelled token instead.
            if (_downloads.TryRemove(id, out var d))
                d.Stream?.Dispose();
        }
        ConnectionLog.Add("Giden", $"{MachineName}\\{UserName}", Target,
            $"Bitti ({ConnectionLog.Duration(_connectedAt)})");
        // Raised before the bitmap is freed; the reason is null for Dispose or cancellation.
        Disconnected?.Invoke(reason);
        // Taking the lock lets a WithFrame call already in progress finish before the bitmap is
        // disposed.
        lock (_frameLock)
        {
            _frame?.Dispose();
            _frame = null;
        }
    }

    /// <summary>
    /// Dispose closes without a reason, so Disconnected receives null.
    /// </summary>
    public void Dispose() => Close(null);

    /// <summary>
    /// Per-download state: Stream stays null until BeginDownload opens a part file or marks the
    /// download as Skip; Done and Size drive the progress events; Completion carries null on
    /// success or an error message.
    /// </summary>
    private sealed class DownloadState
    {
        public required string LocalPath;
        public required string Name;
        public FileStream? Stream;
        public string? PartPath;
        public bool Skip;
        public long Size;
        public long Done;
        public long Mtime;
        public readonly TaskCompletionSource<string?> Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Per-upload state: Error is volatile because the receive loop writes it while the job loop
    /// reads it; Resume is completed by FileResume or faulted by FileError.
    /// </summary>
    private sealed class UploadState
    {
        public volatile string? Error;
        public readonly TaskCompletionSource<long> Resume = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
