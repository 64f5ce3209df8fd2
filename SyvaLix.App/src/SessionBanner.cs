namespace SyvaLix.App;

/// <summary>
/// A small always-on-top strip at the top centre of the primary screen, shown while viewers are
/// connected, with a button that ends every connection.
/// </summary>
internal sealed class SessionBanner : IDisposable
{
    private readonly BannerForm _form = new();
    private readonly Label _label = new() { Font = Theme.Kalin, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Location = new Point(30, 1) };
    private readonly PrButton _button = new("Bağlantıyı kes", PrButtonKind.Danger) { Size = new Size(130, 30) };

    public event Action? DisconnectClicked;

    public SessionBanner()
    {
        _form.Controls.Add(_label);
        _form.Controls.Add(_button);
        _button.Click += (_, _) => DisconnectClicked?.Invoke();
    }

    /// <summary>Shows the names of the connected viewers, or hides the banner when there are none.</summary>
    public void UpdateSessions(IReadOnlyList<HostSession> sessions)
    {
        if (sessions.Count == 0)
        {
            _form.Hide();
            return;
        }
        _label.Text = "Bu bilgisayar uzaktan izleniyor: " + string.Join(", ", sessions.Select(s => s.RemoteName));
        int w = Math.Min(TextRenderer.MeasureText(_label.Text, _label.Font).Width + 4, 560);
        _label.Size = new Size(w, 42);
        _button.Location = new Point(w + 40, 7);
        _form.ClientSize = new Size(w + 40 + _button.Width + 8, 44);
        var area = Screen.PrimaryScreen.WorkingArea;
        _form.Location = new Point(area.Left + (area.Width - _form.Width) / 2, area.Top);
        _form.Show();
        _form.Invalidate();
    }

    public void Dispose() => _form.Dispose();

    private sealed class BannerForm : PrForm
    {
        public BannerForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Theme.Yuzey;
        }

        // Gösterilince odağı kullanıcının çalıştığı pencereden almaz
        protected override bool ShowWithoutActivation => true;

        protected override void OnPaint(PaintEventArgs e)
        {
            using (var p = new Pen(Theme.Turuncu)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            using (var b = new SolidBrush(Theme.Turuncu)) e.Graphics.FillEllipse(b, 12, Height / 2 - 5, 10, 10);
        }
    }
}
