namespace SyvaLix.App;

/// <summary>
/// Asks whether a remote viewer may see and control this computer. Closing it any other way than
/// "İzin ver", or letting 30 seconds pass, refuses.
/// </summary>
internal sealed class ConsentForm : PrForm
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private int _left = 30;

    /// <summary>True only when the user pressed "İzin ver".</summary>
    public bool Allowed { get; private set; }

    public ConsentForm(string remoteName, string origin)
    {
        Dialog("SYVALIX - Bağlantı isteği", 460, 200);
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        TopMost = true;
        var allow = new PrButton("İzin ver", PrButtonKind.Primary) { Bounds = new Rectangle(218, 150, 110, 36) };
        var deny = new PrButton($"Reddet ({_left})", PrButtonKind.Danger) { Bounds = new Rectangle(336, 150, 110, 36) };
        Controls.AddRange([
            new PictureBox { Image = Theme.LogoBitmap(48), Bounds = new Rectangle(20, 20, 48, 48) },
            new Label { Text = "Uzaktan bağlantı isteği", Font = new Font("Segoe UI", 12f, FontStyle.Bold), Bounds = new Rectangle(84, 18, 360, 26) },
            new Label { Text = remoteName, Font = Theme.Kalin, Bounds = new Rectangle(84, 52, 360, 20) },
            new Label { Text = origin, ForeColor = Theme.Ikincil, Bounds = new Rectangle(84, 74, 360, 20) },
            new Label { Text = "bu bilgisayarı görmek ve kontrol etmek istiyor.", ForeColor = Theme.Yazi2, Bounds = new Rectangle(84, 102, 360, 20) },
            allow, deny]);
        allow.Click += (_, _) => { Allowed = true; Close(); };
        deny.Click += (_, _) => Close();
        // Yanıt gelmezse süre dolunca reddedilir
        _timer.Tick += (_, _) =>
        {
            if (--_left <= 0) Close();
            else deny.Text = $"Reddet ({_left})";
        };
        CancelButton = deny;
        ActiveControl = deny;
        Shown += (_, _) => { _timer.Start(); Activate(); };
        FormClosed += (_, _) => _timer.Dispose();
    }
}
