namespace SyvaLix.App;

/// <summary>
/// Uzak klasör gezgini; seçilenleri indirir, seçilen ya da bırakılan dosya/klasörleri o anki
/// uzak klasöre yükler, ilerlemeyi ve sonuçları gösterir.
/// </summary>
internal sealed class FileTransferForm : PrForm
{
    private readonly ViewerSession _session;
    private readonly TextBox _pathBox = new();
    private readonly ListView _list = new() { View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false, BorderStyle = BorderStyle.None };
    private readonly ListBox _results = new() { IntegralHeight = false };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 300 };
    private string _path = "";
    private volatile string? _progress;     // ağ iş parçacığının yazdığı son ilerleme

    public FileTransferForm(ViewerSession session)
    {
        _session = session;
        Text = $"Dosya Aktarımı - {session.MachineName}";
        Size = new Size(820, 600);
        StartPosition = FormStartPosition.CenterParent;

        _list.Columns.Add("Ad", 400);
        _list.Columns.Add("Boyut", 110, HorizontalAlignment.Right);
        _list.Columns.Add("Tarih", 160);
        _status.ForeColor = Theme.Ikincil;

        var up = new PrButton("Yukarı", PrButtonKind.Secondary) { Dock = DockStyle.Left, Width = 90 };
        var top = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8) };
        top.Controls.Add(new FieldBox(_pathBox) { Dock = DockStyle.Fill });
        top.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 8 });
        top.Controls.Add(up);

        var download = new PrButton("İndir", PrButtonKind.Primary) { Dock = DockStyle.Right, Width = 100 };
        var upload = new PrButton("Yükle", PrButtonKind.Secondary) { Dock = DockStyle.Right, Width = 100 };
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8) };
        bar.Controls.Add(new Label { Text = "Dosya ve klasörleri yüklemek için pencereye sürükleyin.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Ikincil });
        bar.Controls.Add(upload);
        bar.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8 });
        bar.Controls.Add(download);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 0) };
        body.Controls.Add(new FieldBox(_list) { Dock = DockStyle.Fill });
        body.Controls.Add(_status);
        body.Controls.Add(new FieldBox(_results) { Dock = DockStyle.Bottom, Height = 100 });
        Controls.Add(body);
        Controls.Add(bar);
        Controls.Add(top);
        Theme.DarkScrollbars(_list);

        up.Click += (_, _) => List(ParentOf(_path));
        download.Click += (_, _) => DownloadSelected();
        upload.Click += (_, _) =>
        {
            if (!CanUpload()) return;
            using var dlg = new OpenFileDialog { Multiselect = true, Title = "Yüklenecek dosyalar" };
            if (dlg.ShowDialog(this) == DialogResult.OK) Upload(dlg.FileNames);
        };
        _pathBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            List(_pathBox.Text.Trim());
        };
        _list.DoubleClick += (_, _) =>
        {
            if (_list.SelectedItems.Count == 1 && _list.SelectedItems[0].Tag is RemoteEntry { IsDirectory: true } d)
                List(Path.Combine(_path, d.Name));
        };
        // Liste pencerenin çoğunu kaplar; bırakma hem listede hem pencerede çalışsın
        foreach (Control c in new Control[] { this, _list })
        {
            c.AllowDrop = true;
            c.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
            c.DragDrop += (_, e) => { if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths && CanUpload()) Upload(paths); };
        }
        _timer.Tick += (_, _) => ShowStatus();

        _session.DirectoryListed += OnListed;
        _session.TransferProgress += OnProgress;
        _session.TransferCompleted += OnCompleted;
        _session.InfoReceived += OnInfo;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _timer.Start();
        List("");
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _timer.Dispose();
        _session.DirectoryListed -= OnListed;
        _session.TransferProgress -= OnProgress;
        _session.TransferCompleted -= OnCompleted;
        _session.InfoReceived -= OnInfo;
        base.OnFormClosed(e);
    }

    private void List(string path)
    {
        _status.Text = "Listeleniyor...";
        _session.ListDirectory(path);
    }

    /// <summary>Üst klasör; bir sürücünün kökünden sürücü listesine ("") çıkılır.</summary>
    private static string ParentOf(string path)
    {
        string t = path.TrimEnd('\\', '/');
        int i = t.LastIndexOfAny(['\\', '/']);
        return i < 0 ? "" : t.Substring(0, i + 1);
    }

    private void OnListed(string path, IReadOnlyList<RemoteEntry> entries) => OnUi(() =>
    {
        _path = path;
        _pathBox.Text = path;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var e in entries)
            _list.Items.Add(new ListViewItem([
                e.Name,
                e.IsDirectory ? "Klasör" : FormatSize(e.Size),
                e.Modified == default ? "" : e.Modified.ToString("dd.MM.yyyy HH:mm"),
            ]) { Tag = e });
        _list.EndUpdate();
        _status.Text = path.Length == 0 ? "Sürücüler" : $"{entries.Count} öğe";
    });

    private void DownloadSelected()
    {
        var items = _list.SelectedItems.Cast<ListViewItem>().Select(i => (RemoteEntry)i.Tag).ToList();
        if (items.Count == 0) { _status.Text = "İndirmek için dosya veya klasör seçin."; return; }
        using var dlg = new FolderBrowserDialog { Description = "İndirilecek yerel klasörü seçin" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Mono'nun "Desktop" düğümü boş yol döndürür; göreli yola (çalışma klasörüne) inmesin
        if (!Directory.Exists(dlg.SelectedPath)) { _status.Text = "Geçerli bir yerel klasör seçin."; return; }
        foreach (var e in items)
        {
            string remote = Path.Combine(_path, e.Name);
            if (e.IsDirectory) _session.DownloadFolder(remote, dlg.SelectedPath);
            else _ = _session.DownloadAsync(remote, Path.Combine(dlg.SelectedPath, e.Name));
        }
    }

    /// <summary>Sürücü listesine yüklenemez; önce bir klasör açılmalı.</summary>
    private bool CanUpload()
    {
        if (_path.Length == 0) _status.Text = "Yüklemek için önce bir uzak klasör açın.";
        return _path.Length > 0;
    }

    private async void Upload(string[] paths)
    {
        string dir = _path;
        await _session.UploadPathsAsync(paths, dir);
        // Yükleme bittiğinde hâlâ aynı klasördeysek listeyi yenile
        if (!IsDisposed && _path == dir) _session.ListDirectory(dir);
    }

    private void OnProgress(string name, long done, long total) =>
        _progress = $"{name}: {(total > 0 ? done * 100 / total : 100)}% ({FormatSize(done)} / {FormatSize(total)})";

    private void OnCompleted(string name, string? error) => OnUi(() =>
    {
        _progress = null;
        _status.Text = error == null ? $"✔ {name} tamamlandı" : $"✖ {name}: {error}";
        AddResult(_status.Text);
    });

    private void OnInfo(string text) => OnUi(() => AddResult(_status.Text = "ℹ " + text));

    private void AddResult(string line)
    {
        _results.Items.Add($"{DateTime.Now:HH:mm:ss}  {line}");
        _results.TopIndex = _results.Items.Count - 1;
    }

    private void ShowStatus()
    {
        int pending = _session.PendingTransfers;
        if (pending == 0 && _progress == null) return;
        _status.Text = (_progress ?? "") + (pending > 0 ? $"   ·   Bekleyen iş: {pending}" : "");
    }

    private static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes;
        int i = 0;
        for (; v >= 1024 && i < units.Length - 1; i++) v /= 1024;
        return $"{v:0.#} {units[i]}";
    }

    private void OnUi(Action action)
    {
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }
}
