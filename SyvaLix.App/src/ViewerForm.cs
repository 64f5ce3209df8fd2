/*
 * Runs one remote-desktop session window. A RemoteScreen fills the form, a toolbar above it holds
 * the session actions and the quality and monitor pickers, and a status strip below shows live
 * statistics. Mouse and keyboard input on the screen control is mapped and forwarded to the
 * ViewerSession. Session events (frames, disconnect, clipboard, chat) are handed to the UI thread
 * with BeginInvoke. A one-second timer refreshes the statistics, and a 250 ms timer feeds frames
 * to a Recorder only while a recording runs. Closing the form removes every handler it added,
 * closes its child windows and disposes the session.
 */
using System.Drawing;
using System.Windows.Forms;
using SyvaLix.App.UI;

namespace SyvaLix.App;

/// <summary>Uzak bilgisayar oturum penceresi.</summary>
internal sealed class ViewerForm : PrForm
{
    private readonly ViewerSession _session;
    private readonly RemoteScreen _screen;
    /// <summary>
    /// Spring makes this label take whatever width the status strip has left.
    /// </summary>
    private readonly ToolStripStatusLabel _stats = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly System.Windows.Forms.Timer _timer;
    private readonly System.Windows.Forms.Timer _recordTimer;
    /// <summary>
    /// Holds the key codes currently held down here, so the LostFocus handler can release them on
    /// the remote side.
    /// </summary>
    private readonly HashSet<ushort> _pressedKeys = [];
    private readonly ToolStripButton _clipboardBtn;
    private readonly ToolStripButton _recordBtn;
    /// <summary>
    /// Frames counted since the last statistics tick. OnFrame adds to it with Interlocked, and
    /// UpdateStats reads and resets it.
    /// </summary>
    private int _frames;
    /// <summary>
    /// Set to 1 while an Invalidate is posted but has not yet run, so bursts of frames cause only
    /// one repaint.
    /// </summary>
    private int _paintQueued;
    /// <summary>
    /// Value of BytesReceived at the previous tick, used to compute the bitrate as a difference.
    /// </summary>
    private long _lastBytes;
    private bool _userClosing;
    /// <summary>
    /// Result text of the last recording, shown in the status strip only when no recording is
    /// running.
    /// </summary>
    private string? _notice;
    private FileTransferForm? _filesForm;
    private ShellForm? _shellForm;
    private ChatForm? _chatForm;
    private Recorder? _recorder;

    public ViewerForm(ViewerSession session)
    {
        _session = session;
        _screen = new RemoteScreen(session) { Dock = DockStyle.Fill };

        Text = $"{session.MachineName} ({session.UserName}) - SYVALIX";
        StartPosition = FormStartPosition.Manual;
        KeyPreview = false;

        // Ekrana sığacak kadar, en-boy oranını koruyarak aç
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Example: a 1920×1040 working area and a 1920×1080 remote screen give width 1280 and
        // height 1280*1080/1920+90 = 810. That is below 1040-60, so the window is 1280×810. A
        // ScreenWidth of 0 falls back to 800, which avoids dividing by zero.
        int width = Math.Min(1280, area.Width - 80);
        int height = session.ScreenWidth > 0
            ? width * session.ScreenHeight / session.ScreenWidth + 90
            : 800;
        Size = new Size(width, Math.Min(height, area.Height - 60));

        var renderer = new PrToolStripRenderer();

        // Üst araç çubuğu - ortak kabuk görünümüyle uyumlu
        var tools = new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            Renderer = renderer,
            Padding = new Padding(10, 6, 10, 6),
            Font = Theme.Kalin,
            ForeColor = Theme.Yazi,
            ImageScalingSize = new Size(24, 24),
        };
        tools.Items.Add(new ToolStripLabel("SYVALIX", Theme.LogoBitmap(48))
        {
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Padding = new Padding(0, 0, 6, 0),
        });
        tools.Items.Add(new ToolStripSeparator());
        tools.Items.Add(new ToolStripLabel($"{session.MachineName}  ·  {session.UserName}")
        {
            Tag = "muted",
            Font = Theme.Normal,
        });

        // The click only gives focus back to the screen. OnLocalCopy and OnRemoteClipboard read
        // the Checked state, which CheckOnClick toggles.
        _clipboardBtn = Action("Pano", () => _screen.Focus());
        // Builds a radio-like group: clicking a button checks only that button, passes its index
        // to onSelect and returns focus to the screen. Every click handler captures the same
        // buttons list, which is how each one clears its siblings.
        ToolStripButton[] Segmented(string[] labels, int selected, Action<int> onSelect)
        {
            var buttons = new List<ToolStripButton>();
            for (int i = 0; i < labels.Length; i++)
            {
                // A separate copy per iteration, so each click handler gets its own index rather
                // than the loop's final value.
                int index = i;
                var button = new ToolStripButton(labels[i]) { Alignment = ToolStripItemAlignment.Right, Checked = i == selected, Font = Theme.Normal, Padding = new Padding(6, 4, 6, 4) };
                button.Click += (_, _) =>
                {
                    foreach (var other in buttons) other.Checked = other == button;
                    onSelect(index);
                    _screen.Focus();
                };
                buttons.Add(button);
            }
            return buttons.ToArray();
        }

        _clipboardBtn.CheckOnClick = true;
        _clipboardBtn.Checked = true;
        _clipboardBtn.Font = Theme.Normal;
        _clipboardBtn.ToolTipText = "Açıkken iki bilgisayar arasında kopyala-yapıştır çalışır";
        tools.Items.Add(Action("Bağlantıyı Kes", Close, "danger"));
        tools.Items.Add(Separator());
        tools.Items.Add(Action("Sohbet", () => OpenChat()));
        tools.Items.Add(Action("Komut Satırı", OpenShell));
        tools.Items.Add(Action("Ctrl+Alt+Del", () => _session.SendSas()));
        tools.Items.Add(Action("Dosya Aktarımı", OpenFiles));
        tools.Items.Add(Separator());
        _recordBtn = Action("● Kayıt", ToggleRecording);
        _recordBtn.Font = Theme.Normal;
        _recordBtn.ToolTipText = "Oturumu video dosyasına kaydet";
        tools.Items.Add(_recordBtn);
        tools.Items.Add(_clipboardBtn);
        tools.Items.Add(Separator());
        // Quality is sent as index 0, 1 or 2, and "Orta" (index 1) starts checked. Monitor labels
        // are 1-based, but SelectScreen receives the 0-based index.
        var quality = Segmented(["Düşük", "Orta", "Yüksek"], 1, i => _session.SetQuality((byte)i));
        var monitors = session.Screens.Count > 1
            ? Segmented(session.Screens.Select((_, i) => (i + 1).ToString()).ToArray(), session.CurrentScreen, i => _session.SelectScreen(i))
            : [];
        // Right-aligned items are laid out from the right edge, so adding in reverse makes the
        // group read left to right, with its label to its left.
        for (int i = quality.Length - 1; i >= 0; i--) tools.Items.Add(quality[i]);
        tools.Items.Add(Muted("Kalite"));
        if (monitors.Length > 0)
        {
            tools.Items.Add(Separator());
            for (int i = monitors.Length - 1; i >= 0; i--) tools.Items.Add(monitors[i]);
            tools.Items.Add(Muted("Ekran"));
        }

        var status = new StatusStrip
        {
            Renderer = renderer,
            SizingGrip = false,
            Font = Theme.Normal,
            Padding = new Padding(10, 2, 10, 2),
        };
        status.Items.Add(_stats);

        // The Fill control is added first; docking then gives the toolbar and status strip their
        // edges, and the screen keeps only the space between them.
        Controls.Add(_screen);
        Controls.Add(tools);
        Controls.Add(status);

        WireInput();

        // Each of these subscriptions is removed again in OnFormClosed.
        _session.FrameUpdated += OnFrame;
        _session.Disconnected += OnDisconnected;
        _session.ClipboardReceived += OnRemoteClipboard;
        _session.ChatReceived += OnChat;
        ClipboardHub.TextCopied += OnLocalCopy;

        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (_, _) => UpdateStats();
        _timer.Start();

        // This timer is not started here; only ToggleRecording starts it.
        _recordTimer = new System.Windows.Forms.Timer { Interval = 250 };
        _recordTimer.Tick += (_, _) => RecordFrame();

        // Gives focus to the screen so keystrokes go to the remote side at once.
        Shown += (_, _) => _screen.Focus();
    }

    private void UpdateStats()
    {
        long bytes = _session.BytesReceived;
        // Exchange reads and zeroes the counter in one step, so frames arriving in between are
        // kept for the next tick. Example: a rise of 250,000 bytes since the last tick shows
        // 250000*8/1000 = 2000 kbit/sn.
        int fps = Interlocked.Exchange(ref _frames, 0);
        string mode = _session.IsDirect ? "Doğrudan bağlantı" : "Relay üzerinden";
        string text = $"● Bağlı   ·   {mode}   ·   {fps} kare/sn   ·   {(bytes - _lastBytes) * 8 / 1000} kbit/sn   ·   " +
                      $"Uzak ekran {_session.ScreenWidth}×{_session.ScreenHeight}   ·   Uçtan uca şifreli";
        if (_recorder != null)
            text += $"   ·   ● Kaydediliyor ({_recorder.Frames / Recorder.Fps} sn)";
        else if (_notice != null)
            text += $"   ·   {_notice}";
        _stats.Text = text;
        _lastBytes = bytes;
    }

    #region Giriş olayları

    /// <summary>
    /// TryMap turns control coordinates into remote coordinates, and events it rejects are not
    /// sent. MouseDown sends a move before the press so the click lands where the pointer is.
    /// MouseUp skips the mapping, so a release is sent even outside the image.
    /// </summary>
    private void WireInput()
    {
        _screen.MouseMove += (_, e) =>
        {
            if (_screen.TryMap(e.Location, out ushort x, out ushort y))
                _session.SendMouseMove(x, y);
        };
        _screen.MouseDown += (_, e) =>
        {
            _screen.Focus();
            if (!_screen.TryMap(e.Location, out ushort x, out ushort y)) return;
            _session.SendMouseMove(x, y);
            if (ButtonCode(e.Button) is byte b) _session.SendMouseButton(b, true);
        };
        _screen.MouseUp += (_, e) =>
        {
            if (ButtonCode(e.Button) is byte b) _session.SendMouseButton(b, false);
        };
        _screen.MouseWheel += (_, e) =>
        {
            // The wheel delta is clamped into the short range the session call takes.
            _session.SendWheel((short)Math.Clamp(e.Delta, short.MinValue, short.MaxValue));
        };
        _screen.KeyDown += (_, e) =>
        {
            // The Keys value (the virtual-key code) is sent as-is; no translation is done here.
            ushort keyCode = (ushort)e.KeyCode;
            // A set, so auto-repeated KeyDown events do not store the same key twice.
            _pressedKeys.Add(keyCode);
            _session.SendKey(keyCode, true);
            e.Handled = true;
            // SuppressKeyPress also stops the matching KeyPress from being raised locally.
            e.SuppressKeyPress = true;
        };
        _screen.KeyUp += (_, e) =>
        {
            ushort keyCode = (ushort)e.KeyCode;
            _pressedKeys.Remove(keyCode);
            _session.SendKey(keyCode, false);
            e.Handled = true;
        };
        _screen.LostFocus += (_, _) =>
        {
            // Odak kaybolursa takılı kalan tuşlar uzakta bırakılır
            foreach (var key in _pressedKeys) _session.SendKey(key, false);
            _pressedKeys.Clear();
        };
    }

    /// <summary>
    /// Only left, right and middle buttons have codes; any other value gives null, and the handlers
    /// then send nothing.
    /// </summary>
    private static byte? ButtonCode(MouseButtons button) => button switch
    {
        MouseButtons.Left => 0,
        MouseButtons.Right => 1,
        MouseButtons.Middle => 2,
        _ => null,
    };
    #endregion

    #region Olaylar

    /// <summary>Kare ve bağlantı olaylarını arayüz iş parçacağına indirger.</summary>
    private void UI(Action a)
    {
        // Skipped once the form is disposed or has no handle. If BeginInvoke throws, the action is
        // dropped.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(a); } catch { }
    }

    private void OnFrame()
    {
        // Every frame is counted, including those whose repaint is skipped.
        Interlocked.Increment(ref _frames);

        // Yalnız son kare çizilir: yetişemiyorsak araya giren kareler atlanır
        if (Interlocked.Exchange(ref _paintQueued, 1) == 1) return;
        // The flag is reset here and in the catch below, because otherwise no later frame could
        // ever post a repaint.
        if (IsDisposed || !IsHandleCreated)
        {
            _paintQueued = 0;
            return;
        }
        try
        {
            BeginInvoke(() =>
            {
                // Cleared before Invalidate, so a frame arriving during the paint queues another
                // one.
                _paintQueued = 0;
                if (!IsDisposed) _screen.Invalidate();
            });
        }
        catch
        {
            _paintQueued = 0;
        }
    }

    private void OnDisconnected(string? reason)
    {
        UI(() =>
        {
            if (IsDisposed) return;
            // The message is shown only for a disconnect the user did not start, and only when a
            // reason is given. The window closes either way.
            if (!_userClosing && reason != null)
                MessageBox.Show(this, reason, "Bağlantı kesildi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        });
    }

    private void OnLocalCopy(string text)
    {
        if (_clipboardBtn.Checked)
            _session.SendClipboard(text);
    }

    private void OnRemoteClipboard(string text)
    {
        UI(() =>
        {
            if (_clipboardBtn.Checked)
                ClipboardHub.SetText(text);
        });
    }

    /// <summary>
    /// Reuses the open chat window or creates one owned by this form. It is returned so OnChat can
    /// append to it, which means an incoming message reopens a closed window.
    /// </summary>
    private ChatForm OpenChat()
    {
        if (_chatForm == null || _chatForm.IsDisposed)
        {
            _chatForm = new ChatForm(_session.MachineName);
            _chatForm.MessageEntered += text => _session.SendChat(text);
            _chatForm.Show(this);
        }
        else _chatForm.Activate();
        return _chatForm;
    }

    private void OnChat(string text)
    {
        UI(() => OpenChat().Append(_session.MachineName, text));
    }

    #endregion

    #region Kayıt

    private void ToggleRecording()
    {
        if (_recorder != null)
        {
            StopRecording();
            return;
        }

        // The recording size is taken from the current remote frame. With no frame yet, the click
        // does nothing.
        var size = Size.Empty;
        _session.WithFrame(bmp => size = bmp?.Size ?? Size.Empty);
        if (size.IsEmpty) return;

        using var dialog = new SaveFileDialog
        {
            Title = "Oturum kaydını kaydet",
            Filter = "AVI video (*.avi)|*.avi",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            FileName = $"SYVALIX-{_session.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}.avi",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // If the Recorder constructor throws, _recorder stays null and the button keeps its
            // idle state.
            _recorder = new Recorder(dialog.FileName, size);
            _recordBtn.Checked = true;
            _recordBtn.Text = "■ Kaydı Durdur";
            _recordTimer.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Kayıt başlatılamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Son uzak kareyi kayda ekler.</summary>
    private void RecordFrame()
    {
        // A local copy, because StopRecording sets the field to null.
        var rec = _recorder;
        if (rec == null) return;
        try
        {
            _session.WithFrame(bmp => { if (bmp != null) rec.AddFrame(bmp); });
            // A full recorder or any exception ends the recording, and StopRecording reports the
            // outcome through _notice.
            if (rec.Full) StopRecording();
        }
        catch
        {
            StopRecording();
        }
    }

    /// <summary>
    /// Can be called with no recording running, as OnFormClosed does; it then only stops the timer
    /// and resets the button.
    /// </summary>
    private void StopRecording()
    {
        _recordTimer.Stop();
        var rec = _recorder;
        _recorder = null;
        _recordBtn.Checked = false;
        _recordBtn.Text = "● Kayıt";
        if (rec == null) return;
        // The path or the error text appears in the status strip on the next statistics tick.
        try { rec.Dispose(); _notice = "Kayıt kaydedildi: " + rec.Path; }
        catch (Exception ex) { _notice = "Kayıt kaydedilemedi: " + ex.Message; }
    }

    #endregion

    /// <summary>
    /// At most one open file transfer window per viewer, owned by this form; a second click brings
    /// it to the front.
    /// </summary>
    private void OpenFiles()
    {
        if (_filesForm == null || _filesForm.IsDisposed)
        {
            _filesForm = new FileTransferForm(_session);
            _filesForm.Show(this);
        }
        else _filesForm.Activate();
    }

    private void OpenShell()
    {
        if (_shellForm == null || _shellForm.IsDisposed)
        {
            _shellForm = new ShellForm(_session);
            _shellForm.Show(this);
        }
        else _shellForm.Activate();
    }

    #region Klavye engelleri

    protected override void WndProc(ref Message m)
    {
        // Alt tek başına sistem menüsünü açmasın; zaten uzak ekranda olduğu için gereksiz
        const int WM_SYSCOMMAND = 0x0112;
        // The mask clears the low four bits of wParam before comparing. The message is swallowed
        // only while the remote screen has focus.
        if (m.Msg == WM_SYSCOMMAND && ((int)m.WParam & 0xFFF0) == 0xF100 && _screen.Focused)
            return;
        base.WndProc(ref m);
    }

    #endregion

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Set before closing goes on, so a disconnect raised by this close shows no message box.
        _userClosing = true;
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Timers and recording stop before the session is disposed, because RecordFrame reads
        // frames from it. Handlers are removed first, so events from the disposing session no
        // longer reach this form.
        _timer.Stop();
        StopRecording();
        _recordTimer.Dispose();
        ClipboardHub.TextCopied -= OnLocalCopy;
        _session.FrameUpdated -= OnFrame;
        _session.Disconnected -= OnDisconnected;
        _session.ClipboardReceived -= OnRemoteClipboard;
        _session.ChatReceived -= OnChat;
        _filesForm?.Close();
        _shellForm?.Close();
        _chatForm?.Close();
        _session.Dispose();
        base.OnFormClosed(e);
    }

    #region Araç çubuğu öğe üreticileri

    /// <summary>
    /// Every item built here is right-aligned. The click handler ignores the sender and event
    /// arguments and just runs onClick.
    /// </summary>
    internal static ToolStripButton Action(string text, Action onClick, string? tag = null) => new(text, null, delegate { onClick(); })
    {
        Alignment = ToolStripItemAlignment.Right,
        Tag = tag,
        Padding = new Padding(8, 4, 8, 4),
    };

    internal static ToolStripSeparator Separator() => new() { Alignment = ToolStripItemAlignment.Right };

    internal static ToolStripLabel Muted(string text) => new(text) { Alignment = ToolStripItemAlignment.Right, Tag = "muted", Font = Theme.Normal };

    #endregion
}
