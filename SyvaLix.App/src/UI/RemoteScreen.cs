namespace SyvaLix.App.UI;

/// <summary>
/// Draws the session's latest frame scaled to fit the control with its aspect ratio kept, and maps
/// control points back to the remote screen for input.
/// </summary>
internal sealed class RemoteScreen : Control
{
    private readonly ViewerSession _session;

    public RemoteScreen(ViewerSession session)
    {
        _session = session;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = Theme.Zemin;
        TabStop = true;
    }

    /// <summary>The rectangle the remote image takes in the control: as large as fits, centred.</summary>
    private Rectangle ImageRect(int width, int height)
    {
        if (width <= 0 || height <= 0 || ClientSize.Width <= 0 || ClientSize.Height <= 0) return Rectangle.Empty;
        double scale = Math.Min((double)ClientSize.Width / width, (double)ClientSize.Height / height);
        int w = (int)(width * scale), h = (int)(height * scale);
        return new Rectangle((ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
    }

    /// <summary>
    /// The coordinates the host expects are pixels of the selected remote screen from its top-left
    /// (0..ScreenWidth-1, 0..ScreenHeight-1): the point's offset inside the fitted image, scaled by
    /// the remote size over the image size. Points outside the image give false. The host clamps
    /// them into that screen and adds its origin (InputInjector.MouseMove).
    /// </summary>
    public bool TryMap(Point p, out ushort x, out ushort y)
    {
        x = y = 0;
        int sw = _session.ScreenWidth, sh = _session.ScreenHeight;
        var r = ImageRect(sw, sh);
        if (r.IsEmpty || !r.Contains(p)) return false;
        x = (ushort)Math.Min(sw - 1, (long)(p.X - r.X) * sw / r.Width);
        y = (ushort)Math.Min(sh - 1, (long)(p.Y - r.Y) * sh / r.Height);
        return true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        _session.WithFrame(frame =>
        {
            if (frame == null) return;
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            e.Graphics.DrawImage(frame, ImageRect(frame.Width, frame.Height));
        });
    }

    /// <summary>Arrows, Tab and the other navigation keys go to the remote instead of moving focus.</summary>
    protected override bool IsInputKey(Keys keyData) => true;
}
