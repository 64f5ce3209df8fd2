/*
 * The main window of a remote-access app. It shows this computer's ID and password, starts or
 * stops sharing through HostService, and lists the viewers connected to it. It also connects out
 * to other machines through ViewerSession, either from a typed target or from a saved contact
 * book. HostService events are routed through UI(), which refreshes the session list, state pill,
 * tray tooltip, banner and per-session chat windows. Every edit changes the single _settings
 * object and then calls Save. While sharing, minimizing or clicking X hides the window to the
 * tray, and a 30-second timer polls the relay for each contact's online state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyvaLix.Common;

namespace SyvaLix.App;

internal sealed class MainForm : PrForm
{
    /// <summary>
    /// Loaded once at construction and passed to HostService and SettingsForm, so all three work on
    /// the same settings object.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly HostService _host;
    private readonly SessionBanner _banner = new();
    /// <summary>
    /// Holds one chat window per host session. RefreshSessions closes and removes entries whose
    /// session has left _host.Sessions, and HostChat replaces an entry whose form has been
    /// disposed.
    /// </summary>
    private readonly Dictionary<HostSession, ChatForm> _chats = new();
    private readonly NotifyIcon _tray;
    /// <summary>
    /// Interval of 30,000 ms, so online state is re-queried every 30 seconds; the Shown handler
    /// runs the first query.
    /// </summary>
    private readonly System.Windows.Forms.Timer _onlineTimer = new() { Interval = 30_000 };
    private readonly Pill _statePill = new();
    /// <summary>
    /// Read once by SetVisibleCore so that only the first attempt to show the window keeps it
    /// hidden.
    /// </summary>
    private bool _startHidden;
    /// <summary>
    /// Set by the tray's exit item so OnFormClosing does not divert the close to the tray. It is
    /// reset if the user then declines to exit.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Prevents overlapping runs of QueryOnlineAsync when the timer, Shown, settings changes and
    /// contact edits all trigger it.
    /// </summary>
    private bool _querying;

    private readonly System.Windows.Forms.Label _idLabel = new()
    {
        Font = new Font("Segoe UI", 24, FontStyle.Bold),
        ForeColor = Theme.Yazi,
        Location = new Point(16, 66),
        Size = new Size(260, 46),
        BackColor = Color.Transparent,
    };

    private readonly TextBox _pwBox = new() { Font = new Font("Consolas", 11.5f) };
    private readonly PrButton _shareBtn = new("Paylaşımı Başlat", PrButtonKind.Primary) { Location = new Point(18, 202), Size = new Size(344, 42) };
    private readonly System.Windows.Forms.Label _hostStatus = new()
    {
        Location = new Point(18, 252),
        Size = new Size(344, 40),
        ForeColor = Theme.Ikincil,
        BackColor = Color.Transparent,
    };
    private readonly System.Windows.Forms.ListBox _sessionList = new()
    {
        DrawMode = DrawMode.OwnerDrawFixed,
        ItemHeight = 26,
        IntegralHeight = false,
    };
    private readonly PrButton _chatBtn = new("Sohbet", PrButtonKind.Secondary) { Location = new Point(18, 398), Size = new Size(100, 32) };
    private readonly PrButton _kickBtn = new("Seçili bağlantıyı kes", PrButtonKind.Danger) { Location = new Point(124, 398), Size = new Size(238, 32) };

    private readonly TextBox _remoteBox = new() { Font = new Font("Segoe UI", 12f) };
    private readonly TextBox _remotePw = new() { UseSystemPasswordChar = true, Font = new Font("Segoe UI", 10.5f) };
    private readonly PrButton _connectBtn = new("Bağlan", PrButtonKind.Primary) { Location = new Point(18, 188), Size = new Size(262, 42) };
    private readonly System.Windows.Forms.ListBox _contactList = new()
    {
        DrawMode = DrawMode.OwnerDrawFixed,
        ItemHeight = 26,
        IntegralHeight = false,
    };

    public MainForm(bool startInTray = false)
    {
        _startHidden = startInTray;
        _host = new HostService(_settings);
        ClipboardHub.Start();

        // Layout is suspended while the controls are built and resumed at the end without forcing
        // a layout pass.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        // With a 96 DPI base, the fixed pixel coordinates used below are scaled on higher-DPI
        // screens.
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "SYVALIX - Uzaktan Bağlantı";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(820, 540);

        var header = new HeaderBar { Dock = DockStyle.Top, Height = 60 };
        header.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "SYVALIX",
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = Theme.Yazi,
            Location = new Point(62, 9),
            AutoSize = true,
            BackColor = Color.Transparent,
        });
        header.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Uzaktan Bağlantı ve Kontrol",
            ForeColor = Theme.Ikincil,
            Font = new Font("Segoe UI", 8.5f),
            Location = new Point(64, 35),
            AutoSize = true,
            BackColor = Color.Transparent,
        });
        var logBtn = new PrButton("Günlük", PrButtonKind.Secondary) { Location = new Point(412, 14), Size = new Size(84, 32) };
        var setBtn = new PrButton("Ayarlar", PrButtonKind.Secondary) { Location = new Point(502, 14), Size = new Size(84, 32) };
        header.Controls.Add(logBtn);
        header.Controls.Add(setBtn);
        // This is only a starting position; UpdateShareState re-aligns the pill to the right edge
        // whenever its text changes.
        _statePill.Location = new Point(640, 16);
        header.Controls.Add(_statePill);

        // --- Local card ---
        var card = new Card("BU BİLGİSAYAR") { Location = new Point(16, 76), Size = new Size(380, 448) };
        card.Controls.Add(Ui.Caption("Kimliğiniz (ID)", 18, 46));
        card.Controls.Add(_idLabel);
        var copyId = new PrButton("Kopyala", PrButtonKind.Secondary) { Location = new Point(282, 74), Size = new Size(80, 30) };
        card.Controls.Add(copyId);
        card.Controls.Add(Ui.Caption("Şifre", 18, 120));
        card.Controls.Add(new FieldBox(_pwBox) { Location = new Point(18, 140), Size = new Size(196, 38) });
        var regen = new PrButton("Yeni", PrButtonKind.Secondary) { Location = new Point(222, 140), Size = new Size(66, 38) };
        var saveBtn = new PrButton("Kaydet", PrButtonKind.Secondary) { Location = new Point(294, 140), Size = new Size(68, 38) };
        card.Controls.Add(regen);
        card.Controls.Add(saveBtn);
        card.Controls.Add(_shareBtn);
        card.Controls.Add(_hostStatus);
        card.Controls.Add(Ui.Caption("Bağlı izleyiciler", 18, 296));
        card.Controls.Add(new FieldBox(_sessionList) { Location = new Point(18, 316), Size = new Size(344, 74) });
        card.Controls.Add(_chatBtn);
        card.Controls.Add(_kickBtn);

        // --- Connect card ---
        var connCard = new Card("UZAK BİLGİSAYARA BAĞLAN") { Location = new Point(412, 76), Size = new Size(392, 246) };
        connCard.Controls.Add(Ui.Caption("Uzak ID (yerel ağda IP:port da olur)", 18, 46));
        connCard.Controls.Add(new FieldBox(_remoteBox) { Location = new Point(18, 66), Size = new Size(356, 40) });
        connCard.Controls.Add(Ui.Caption("Şifre", 18, 114));
        connCard.Controls.Add(new FieldBox(_remotePw) { Location = new Point(18, 134), Size = new Size(356, 38) });
        connCard.Controls.Add(_connectBtn);
        var addBtn = new PrButton("Deftere ekle", PrButtonKind.Secondary)
        {
            Location = new Point(286, 188),
            Size = new Size(88, 42),
            Font = Theme.Normal,
        };
        connCard.Controls.Add(addBtn);

        // --- Contact book ---
        var bookCard = new Card("KAYITLI BİLGİSAYARLAR") { Location = new Point(412, 330), Size = new Size(392, 194) };
        bookCard.Controls.Add(new FieldBox(_contactList) { Location = new Point(18, 42), Size = new Size(356, 106) });
        var bookConnect = new PrButton("Bağlan", PrButtonKind.Primary) { Location = new Point(18, 154), Size = new Size(110, 30) };
        var bookRename = new PrButton("Yeniden adlandır", PrButtonKind.Secondary) { Location = new Point(134, 154), Size = new Size(140, 30) };
        var bookDelete = new PrButton("Sil", PrButtonKind.Danger) { Location = new Point(280, 154), Size = new Size(94, 30) };
        bookCard.Controls.AddRange(new Control[] { bookConnect, bookRename, bookDelete });

        Controls.Add(card);
        Controls.Add(connCard);
        Controls.Add(bookCard);
        Controls.Add(header);
        ResumeLayout(false);

        _sessionList.DrawItem += DrawSessionItem;
        _contactList.DrawItem += DrawContactItem;
        Theme.DarkScrollbars(_sessionList);
        Theme.DarkScrollbars(_contactList);

        // The label shows the formatted ID, while the copy button copies the raw HostId.
        _idLabel.Text = AppSettings.FormatId(_settings.HostId);
        _pwBox.Text = _settings.Password;
        _remoteBox.Text = _settings.LastRemote;
        _hostStatus.Text = "Başkasının bu bilgisayara bağlanması için paylaşımı başlatın.";
        RefreshContacts();
        UpdateShareState();
        // Pressing Enter anywhere on the form that does not consume it triggers a connect.
        AcceptButton = _connectBtn;
        ActiveControl = _remoteBox;

        _tray = new NotifyIcon
        {
            Icon = Theme.AppIcon,
            Text = "SYVALIX",
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => RestoreFromTray();
        var trayMenu = new ContextMenuStrip { Renderer = new PrToolStripRenderer(), ForeColor = Theme.Yazi };
        trayMenu.Items.Add("Göster", null, (_, _) => RestoreFromTray());
        // Sets _exiting before Close, so the close runs the full shutdown even while sharing.
        trayMenu.Items.Add("Çıkış", null, (_, _) => { _exiting = true; Close(); });
        _tray.ContextMenuStrip = trayMenu;

        copyId.Click += (_, _) =>
        {
            // Clipboard access can fail when another process holds the clipboard; the label then
            // says that the copy failed.
            try { Clipboard.SetDataObject(_settings.HostId, true); copyId.Text = "Kopyalandı"; }
            catch { copyId.Text = "Kopyalanamadı"; /* clipboard busy */ }
            // A one-shot timer puts the button's label back after 1.5 s and disposes itself on its
            // first tick.
            var t = new System.Windows.Forms.Timer { Interval = 1500 };
            t.Tick += (_, _) => { copyId.Text = "Kopyala"; t.Dispose(); };
            t.Start();
        };
        // The 10-character password goes through SavePassword, so it is validated against the
        // 8-character minimum and saved at once.
        regen.Click += (_, _) => { _pwBox.Text = AppSettings.GeneratePassword(10); SavePassword(); };
        saveBtn.Click += (_, _) => SavePassword();
        _shareBtn.Click += (_, _) => ToggleSharing();
        // Does nothing when SelectedSession returns null, that is, when nothing is selected and
        // the list does not hold exactly one session.
        _kickBtn.Click += (_, _) => SelectedSession()?.Disconnect();
        _chatBtn.Click += (_, _) =>
        {
            if (SelectedSession() is { } s) HostChat(s).Activate();
        };
        // ConnectAsync catches its own failures, so this async event handler does not let
        // exceptions escape.
        _connectBtn.Click += async (_, _) => await ConnectAsync(_remoteBox.Text, _remotePw.Text);
        addBtn.Click += (_, _) => AddContact();
        bookConnect.Click += async (_, _) => await ConnectContactAsync();
        _contactList.DoubleClick += async (_, _) => await ConnectContactAsync();
        bookRename.Click += (_, _) => RenameContact();
        bookDelete.Click += (_, _) => DeleteContact();
        logBtn.Click += (_, _) => { using var log = new LogForm(); log.ShowDialog(this); };
        setBtn.Click += (_, _) => OpenSettings();
        // Minimizing hides the window to the tray only while the host is running; otherwise it is
        // a normal minimize.
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized && _host.Running)
                HideToTray();
        };

        // Host events can come from other threads, so each handler goes through UI(), which drops
        // the call if the form has no handle or is disposed.
        _host.StatusChanged += s => UI(() => _hostStatus.Text = s);
        _host.SessionsChanged += () => UI(RefreshSessions);
        _host.SessionStarted += s => UI(() => _tray.ShowBalloonTip(6000, "Uzaktan bağlantı başladı",
            s.RemoteName + " bu bilgisayarı izliyor ve kontrol edebiliyor.", ToolTipIcon.Warning));
        _host.ChatReceived += (s, text) => UI(() => HostChat(s).Append(s.RemoteName, text));
        // Consent for incoming sessions is delegated to AskConsent, which answers false whenever
        // the dialog cannot be shown.
        _host.ConsentHandler = AskConsent;
        // The banner's single disconnect action drops every current session.
        _banner.DisconnectClicked += () =>
        {
            foreach (var s in _host.Sessions) s.Disconnect();
        };

        _onlineTimer.Tick += async (_, _) => await QueryOnlineAsync();
        _onlineTimer.Start();
        Shown += async (_, _) => await QueryOnlineAsync();

        // The wait is registered with an infinite timeout (-1) and executeOnlyOnce false, so every
        // signal restores the window. The callback runs on a thread-pool thread, which is why it
        // goes through UI().
        var showEvent = Program.ShowSignal;
        if (showEvent is not null)
            ThreadPool.RegisterWaitForSingleObject(showEvent, (_, _) => UI(RestoreFromTray), null, -1, false);

        // Sharing starts on its own only when three things hold: the window started in the tray,
        // ShareOnStartup is on, and a relay or direct mode is configured.
        if (startInTray && _settings.ShareOnStartup && CanShare)
            _host.Start();
        // Called a second time because _host.Start above may have changed Running.
        UpdateShareState();
    }

    /// <summary>
    /// Sharing needs a non-blank relay address or direct connections enabled. For example, Relay ""
    /// with DirectEnabled false gives false, and ToggleSharing then shows the information box.
    /// </summary>
    private bool CanShare => !string.IsNullOrWhiteSpace(_settings.Relay) || _settings.DirectEnabled;

    protected override void SetVisibleCore(bool value)
    {
        // On the first call when starting in the tray, the handle is created so that UI() and
        // BeginInvoke (both need IsHandleCreated) work while the window stays hidden. Clearing the
        // flag lets later Show calls behave normally.
        if (_startHidden)
        {
            _startHidden = false;
            if (!IsHandleCreated) CreateHandle();
            value = false; // arka planda başlat: pencere gizli oluşturulur
        }
        base.SetVisibleCore(value);
    }

    /// <summary>Aktif bağlantılar: yeşil nokta + ad.</summary>
    private void DrawSessionItem(object? sender, DrawItemEventArgs e)
    {
        // WinForms passes index -1 when there is no item to draw, for example when the list is
        // empty.
        if (e.Index < 0) return;
        using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Theme.Vurgu : Theme.Zemin))
            e.Graphics.FillRectangle(bg, e.Bounds);
        using (var dot = new SolidBrush(Theme.Yesil))
            e.Graphics.FillEllipse(dot, e.Bounds.X + 6, e.Bounds.Y + e.Bounds.Height / 2 - 4, 8, 8);
        // The text starts 20 px in, past the dot, and takes its wording from the HostSession
        // item's ToString.
        TextRenderer.DrawText(e.Graphics, _sessionList.Items[e.Index].ToString()!, _sessionList.Font,
            new Rectangle(e.Bounds.X + 20, e.Bounds.Y, e.Bounds.Width - 22, e.Bounds.Height),
            Theme.Yazi, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
    }

    /// <summary>Defter: önde durum noktası + ad; ad varsa ID sağa hizalı soluk metin.</summary>
    private void DrawContactItem(object? sender, DrawItemEventArgs e)
    {
        // Any item that is not a Contact is skipped.
        if (e.Index < 0 || _contactList.Items[e.Index] is not Contact c) return;
        var g = e.Graphics;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (var bg = new SolidBrush(selected ? Theme.Vurgu : Theme.Zemin))
            g.FillRectangle(bg, e.Bounds);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var dot = new Rectangle(e.Bounds.X + 6, e.Bounds.Y + e.Bounds.Height / 2 - 4, 8, 8);
        // The dot has three states: green for online, filled Kenar2 for offline, and an empty
        // outline for null. Null means not yet queried, not a relay ID, or the query failed.
        if (c.Online is { } on)
            using (var b = new SolidBrush(on ? Theme.Yesil : Theme.Kenar2))
                g.FillEllipse(b, dot);
        else
            using (var p = new Pen(Theme.Kenar2))
                g.DrawEllipse(p, dot);
        string id = AppSettings.FormatId(c.Target);
        // The ID's width plus 6 px of padding is reserved on the right. The name rectangle is
        // narrowed by that amount so the name ends in an ellipsis before reaching the ID column,
        // even when no ID is drawn.
        int idWidth = TextRenderer.MeasureText(id, _contactList.Font).Width + 6;
        TextRenderer.DrawText(g, c.ToString(), _contactList.Font,
            new Rectangle(e.Bounds.X + 20, e.Bounds.Y, e.Bounds.Width - 26 - idWidth, e.Bounds.Height),
            Theme.Yazi, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        // The faint ID column is drawn only for contacts that have a name.
        if (c.Name.Length > 0)
            TextRenderer.DrawText(g, id, _contactList.Font,
                new Rectangle(e.Bounds.Right - idWidth, e.Bounds.Y, idWidth, e.Bounds.Height),
                selected ? Theme.Yazi2 : Theme.Ikincil, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
    }

    private void UI(Action a)
    {
        // Calls made before the handle exists or after disposal are dropped without notice.
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            // BeginInvoke queues the action without waiting. If the handle is destroyed between
            // the check above and this call, the exception is swallowed.
            try { BeginInvoke(a); } catch { /* handle lost */ }
        }
        else a();
    }

    private void RestoreFromTray()
    {
        // Show comes first, then Normal undoes any minimized state left from before the window was
        // hidden.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void HideToTray()
    {
        Hide();
        _tray.ShowBalloonTip(3000, "SYVALIX", "Paylaşım arka planda devam ediyor. Kapatmak için bildirim alanındaki simgeye sağ tıklayın.", ToolTipIcon.Info);
    }

    private void UpdateShareState()
    {
        // Pill priority: active sessions first (orange, with the count, e.g. 2 sessions gives "2
        // aktif bağlantı"), then sharing on, then sharing off.
        int count = _host.Sessions.Count;
        _shareBtn.Text = _host.Running ? "Paylaşımı Durdur" : "Paylaşımı Başlat";
        _shareBtn.Kind = _host.Running ? PrButtonKind.Danger : PrButtonKind.Primary;
        _shareBtn.Invalidate();
        if (count > 0)
            _statePill.Set($"{count} aktif bağlantı", Theme.Turuncu);
        else if (_host.Running)
            _statePill.Set("Paylaşım açık", Theme.Yesil);
        else
            _statePill.Set("Paylaşım kapalı", Theme.Ikincil);
        // Right-aligns the pill 16 px from the client edge after Set may have changed its width.
        _statePill.Left = ClientSize.Width - _statePill.Width - 16;
    }

    private HostSession? SelectedSession()
    {
        if (_sessionList.SelectedItem is HostSession s) return s;
        // With no selection and exactly one session listed, that session is used, so chat and kick
        // work without selecting it.
        return _sessionList.Items.Count == 1 ? _sessionList.Items[0] as HostSession : null;
    }

    private void RefreshSessions()
    {
        // One snapshot is used for the list, the tray text, the banner and the chat pruning, so
        // all four agree.
        var sessions = _host.Sessions;
        _sessionList.BeginUpdate();
        _sessionList.Items.Clear();
        foreach (var s in sessions)
            _sessionList.Items.Add(s);
        _sessionList.EndUpdate();
        _tray.Text = sessions.Count > 0 ? $"SYVALIX - {sessions.Count} aktif bağlantı" : "SYVALIX";
        _banner.UpdateSessions(sessions);
        // ToList copies the stale keys first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var gone in _chats.Keys.Where(k => !sessions.Contains(k)).ToList())
        {
            _chats[gone].Close();
            _chats.Remove(gone);
        }
        UpdateShareState();
    }

    private Task<bool> AskConsent(HostSession s)
    {
        // Continuations run asynchronously, so code awaiting this task does not resume inline
        // inside the UI thread's FormClosed handler.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // With no usable window, consent is denied.
        if (IsDisposed || !IsHandleCreated) return Task.FromResult(false);
        try
        {
            // The dialog is shown modeless on the UI thread. The answer is read from form.Allowed
            // when it closes, and the form is then disposed.
            BeginInvoke(new Action(() =>
            {
                var form = new ConsentForm(s.RemoteName, s.Origin);
                form.FormClosed += (_, _) => { tcs.TrySetResult(form.Allowed); form.Dispose(); };
                form.Show();
            }));
        }
        catch
        {
            // If BeginInvoke fails, the session is denied rather than left waiting.
            tcs.TrySetResult(false);
        }
        return tcs.Task;
    }

    private ChatForm HostChat(HostSession s)
    {
        // An existing chat window is reused unless the user closed it, which disposed it.
        if (_chats.TryGetValue(s, out var existing) && !existing.IsDisposed)
            return existing;
        var form = new ChatForm(s.RemoteName);
        // Text typed in the window is sent to this session through SendChat.
        form.MessageEntered += s.SendChat;
        _chats[s] = form;
        form.Show();
        return form;
    }

    private void SavePassword()
    {
        // The password is trimmed and must be at least 8 characters. If it is too short, the box
        // is reset to the saved password and nothing is stored.
        string p = _pwBox.Text.Trim();
        if (p.Length < 8)
        {
            MessageBox.Show(this, "Şifre en az 8 karakter olmalı.", "SYVALIX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _pwBox.Text = _settings.Password;
            return;
        }
        _settings.Password = p;
        _settings.Save();
        // While sharing, the status line belongs to the host's own messages, so it is overwritten
        // only when sharing is off.
        if (!_host.Running)
            _hostStatus.Text = "Şifre kaydedildi.";
    }

    private void ToggleSharing()
    {
        if (_host.Running)
            _host.Stop();
        else
        {
            if (!CanShare)
            {
                MessageBox.Show(this,
                    "Paylaşım için Ayarlar'da bir relay sunucu adresi girin (internet üzerinden) veya yerel ağdan doğrudan bağlantıları açın.",
                    "SYVALIX", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _host.Start();
        }
        UpdateShareState();
    }

    private void OpenSettings()
    {
        using var form = new SettingsForm(_settings);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        // A running host is restarted so the new settings take effect. If they no longer allow
        // sharing, it stays stopped.
        if (_host.Running)
        {
            _host.Stop();
            if (CanShare) _host.Start();
        }
        UpdateShareState();
        if (!_host.Running)
            _hostStatus.Text = "Ayarlar kaydedildi.";
        // The relay may have changed, so online state is queried again without awaiting the
        // result.
        _ = QueryOnlineAsync();
    }

    // ---- Contact book -------------------------------------------------------------------

    private static string NormalizeTarget(string target)
    {
        target = target.Trim();
        // ID'ler gruplar halinde yazılabiliyor; depolanan biçim boşluksuz.
        return target.All(c => char.IsDigit(c) || c == ' ') ? target.Replace(" ", "") : target;
    }

    private void RefreshContacts()
    {
        // The selection is kept by reference. The same Contact instances are re-added, so Contains
        // finds it unless the contact was deleted.
        object? keep = _contactList.SelectedItem;
        _contactList.BeginUpdate();
        _contactList.Items.Clear();
        foreach (var c in _settings.Contacts)
            _contactList.Items.Add(c);
        _contactList.EndUpdate();
        if (keep is not null && _contactList.Items.Contains(keep))
            _contactList.SelectedItem = keep;
    }

    private void AddContact()
    {
        string target = NormalizeTarget(_remoteBox.Text);
        if (target.Length == 0)
        {
            MessageBox.Show(this, "Önce kaydedilecek ID'yi veya adresi yazın.", "SYVALIX", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Matching on the normalized target means re-adding an ID updates its name and password
        // instead of creating a duplicate.
        var existing = _settings.Contacts.FirstOrDefault(c => c.Target == target);
        string? name = Ui.Prompt(this, "Deftere ekle",
            _remotePw.Text.Length > 0 ? "Ad (şifre de Windows tarafından şifrelenerek kaydedilir):"
                                      : "Bu bilgisayar için bir ad yazın:", existing?.Name ?? "");
        // A null result from the prompt ends the method without changing anything.
        if (name is null) return;
        if (existing is null)
        {
            existing = new Contact { Target = target };
            _settings.Contacts.Add(existing);
        }
        existing.Name = name;
        // An empty password box keeps any stored password instead of clearing it.
        if (_remotePw.Text.Length > 0)
            existing.Password = _remotePw.Text;
        _settings.Save();
        RefreshContacts();
        _ = QueryOnlineAsync();
    }

    private void RenameContact()
    {
        if (_contactList.SelectedItem is not Contact c) return;
        string? name = Ui.Prompt(this, "Yeniden adlandır", "Ad:", c.Name);
        if (name is null) return;
        c.Name = name;
        _settings.Save();
        RefreshContacts();
    }

    private void DeleteContact()
    {
        if (_contactList.SelectedItem is not Contact c) return;
        if (MessageBox.Show(this, $"\"{c}\" defterden silinsin mi?", "SYVALIX",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _settings.Contacts.Remove(c);
        _settings.Save();
        RefreshContacts();
    }

    private async Task ConnectContactAsync()
    {
        if (_contactList.SelectedItem is not Contact c) return;
        // The box shows the formatted ID, but the connection uses the raw stored target.
        _remoteBox.Text = AppSettings.FormatId(c.Target);
        string pw = c.Password;
        // With no stored password, focus moves to the password box. A password already typed there
        // is used; otherwise the method returns so the user can type one.
        if (pw.Length == 0)
        {
            _remotePw.Focus();
            if (_remotePw.Text.Length == 0) return;
            pw = _remotePw.Text;
        }
        await ConnectAsync(c.Target, pw);
    }

    /// <summary>Defterdeki kayıtlı ID'ler için çevrimiçi durumunu relay'den sorgular.</summary>
    private async Task QueryOnlineAsync()
    {
        // Skips the query while one is already running or while the window is hidden.
        if (_querying || !Visible) return;
        var ids = _settings.Contacts.Select(c => c.Target)
                            .Where(t => t.Length is >= 6 and <= 12 && t.All(char.IsDigit)).ToList();
        if (ids.Count == 0 || string.IsNullOrWhiteSpace(_settings.Relay)) return;
        _querying = true;
        try
        {
            // The whole query is cancelled after 10 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var result = await RelayClient.QueryOnlineAsync(_settings.Relay, _settings.RelayKeyEffective, ids, cts.Token);
            foreach (var c in _settings.Contacts)
                c.Online = result.TryGetValue(c.Target, out bool on) ? on : null;
        }
        catch
        {
            // Any failure, including the timeout, resets every contact to unknown.
            foreach (var c in _settings.Contacts) c.Online = null;
        }
        finally
        {
            _querying = false;
        }
        // Redraws the list so the dots match the new state.
        if (!IsDisposed) _contactList.Invalidate();
    }

    private async Task ConnectAsync(string target, string password)
    {
        target = target.Trim();
        if (target.Length == 0)
        {
            MessageBox.Show(this, "Bağlanılacak ID'yi veya IP:port adresini girin.", "SYVALIX", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The button's Enabled state guards against re-entry, so a second click or Enter during a
        // connect is ignored.
        if (!_connectBtn.Enabled) return;
        _connectBtn.Enabled = false;
        _connectBtn.Text = "Bağlanıyor...";
        try
        {
            // The whole connect attempt, including progress updates, is limited to 75 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(75));
            var options = new ConnectOptions(_settings.Relay, _settings.RelayKeyEffective, _settings.P2PEnabled);
            // Status updates may arrive from other threads and are shown as the button's text
            // through UI().
            var session = await ViewerSession.ConnectAsync(target, password, options,
                status => UI(() => _connectBtn.Text = status), cts.Token);
            _settings.LastRemote = target;
            // A saved contact that matches the normalized target and has no name is given the
            // remote machine's name.
            var existing = _settings.Contacts.FirstOrDefault(c => c.Target == NormalizeTarget(target));
            if (existing is not null && existing.Name is "")
                existing.Name = session.MachineName;
            _settings.Save();
            RefreshContacts();
            // The viewer window is created before the session is started.
            new ViewerForm(session).Show();
            session.Start();
            // The typed password is cleared only after a successful connect.
            _remotePw.Clear();
        }
        catch (OperationCanceledException)
        {
            // Cancellation here comes from the 75-second token and is reported as a timeout.
            Error("Bağlantı zaman aşımına uğradı.");
        }
        catch (Exception ex)
        {
            Error(ex.Message);
        }
        finally
        {
            // Runs on success, timeout and error alike, so the button is always usable again.
            _connectBtn.Enabled = true;
            _connectBtn.Text = "Bağlan";
        }
    }

    private void Error(string message) =>
        MessageBox.Show(this, message, "Bağlanılamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Clicking X while sharing cancels the close and hides to the tray; the tray's exit item
        // sets _exiting to get past this.
        if (e.CloseReason == CloseReason.UserClosing && !_exiting && _host.Running)
        {
            e.Cancel = true; // X düğmesi: paylaşım sürerken tepsiye gönder; Çıkıştan kapat
            HideToTray();
            return;
        }
        // When viewers are connected, the user must confirm. Declining cancels the close and
        // resets _exiting, so a later X hides to the tray again.
        if (e.CloseReason == CloseReason.UserClosing && _host.Sessions.Count > 0 &&
            MessageBox.Show(this, "Bu bilgisayara bağlı izleyiciler var. Çıkılırsa bağlantıları kesilecek. Çıkılsın mı?",
                "SYVALIX", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            e.Cancel = true;
            _exiting = false;
            return;
        }
        // Shutdown order: stop the timer, stop the host, dispose the banner, then hide the tray
        // icon before disposing it.
        _onlineTimer.Dispose();
        _host.Stop();
        _banner.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        base.OnFormClosing(e);
    }

    /// <summary>Üstte marka şeridi: logo ve alt kenar çizgisi.</summary>
    private sealed class HeaderBar : Panel
    {
        public HeaderBar()
        {
            // Double-buffered user painting, with ResizeRedraw so the bottom border is repainted
            // at the new width.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Yuzey;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The whole background is painted here: a fill, a 1 px border at Height - 1, and the
            // 36 px logo at x 16, left of the title label at x 62.
            e.Graphics.Clear(Theme.Yuzey);
            using var p = new Pen(Theme.Kenar);
            e.Graphics.DrawLine(p, 0, Height - 1, Width, Height - 1);
            // Logo, başlık yazısının soluna çizilir.
            Theme.DrawLogo(e.Graphics, new RectangleF(16, 12, 36, 36));
        }
    }
}
