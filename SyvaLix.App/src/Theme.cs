using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace SyvaLix.App;

/// <summary>The dark palette, fonts and logo shared by every window.</summary>
internal static class Theme
{
    public static readonly Color
        Zemin = Color.FromArgb(22, 24, 29),
        Yuzey = Color.FromArgb(31, 34, 41),
        Kenar = Color.FromArgb(46, 50, 60),
        Kenar2 = Color.FromArgb(69, 75, 87),
        Yazi = Color.FromArgb(232, 234, 237),
        Yazi2 = Color.FromArgb(200, 204, 212),
        Ikincil = Color.FromArgb(139, 147, 161),
        Vurgu = Color.FromArgb(59, 130, 246),
        Yesil = Color.FromArgb(34, 197, 94),
        Turuncu = Color.FromArgb(245, 158, 11),
        Kirmizi = Color.FromArgb(220, 60, 60);

    public static readonly Font Normal = new("Segoe UI", 9f), Kalin = new("Segoe UI", 9f, FontStyle.Bold);

    /// <summary>The window and tray icon, drawn from the logo (declared after the colours it uses).</summary>
    public static readonly Icon AppIcon = Icon.FromHandle(LogoBitmap(32).GetHicon());

    /// <summary>Logo: a rounded blue square with a screen and a pointer in white.</summary>
    public static void DrawLogo(Graphics g, RectangleF r)
    {
        PointF P(float x, float y) => new(r.X + x * r.Width, r.Y + y * r.Height);
        var old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = Round(r, r.Width * 0.22f))
        using (var bg = new LinearGradientBrush(r, Vurgu, Color.FromArgb(34, 211, 238), 45f))
            g.FillPath(bg, path);
        using (var pen = new Pen(Color.White, Math.Max(1f, r.Width * 0.07f)) { LineJoin = LineJoin.Round })
        using (var screen = Round(new RectangleF(P(0.2f, 0.24f), new SizeF(r.Width * 0.6f, r.Height * 0.42f)), r.Width * 0.06f))
        {
            g.DrawPath(pen, screen);
            g.DrawLine(pen, P(0.5f, 0.66f), P(0.5f, 0.76f));
            g.DrawLine(pen, P(0.36f, 0.77f), P(0.64f, 0.77f));
        }
        // Ekranın içinde fare imleci
        using (var w = new SolidBrush(Color.White))
            g.FillPolygon(w, [P(0.44f, 0.32f), P(0.44f, 0.58f), P(0.5f, 0.52f), P(0.54f, 0.6f), P(0.58f, 0.58f), P(0.54f, 0.5f), P(0.62f, 0.49f)]);
        g.SmoothingMode = old;
    }

    public static Bitmap LogoBitmap(int size)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        DrawLogo(g, new RectangleF(0, 0, size, size));
        return bmp;
    }

    /// <summary>A rectangle with rounded corners of the given radius.</summary>
    internal static GraphicsPath Round(RectangleF r, float radius)
    {
        float d = Math.Max(1f, Math.Min(radius * 2, Math.Min(r.Width, r.Height)));
        var p = new GraphicsPath();
        p.AddArc(r.X, r.Y, d, d, 180, 90);
        p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
        p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
        p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    /// <summary>Blends <paramref name="a"/> toward <paramref name="b"/> by <paramref name="t"/> (0..1).</summary>
    internal static Color Mix(Color a, Color b, float t) => Color.FromArgb(
        (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    static extern int SetWindowTheme(IntPtr hWnd, string? pszSubAppName, string? pszSubIdList);

    /// <summary>Gives the control's scroll bars the dark Explorer look, now and whenever its handle is made again.</summary>
    public static void DarkScrollbars(Control c)
    {
        void Apply()
        {
            // uxtheme olmayan yerde (stand-in yokken) kaydırma çubukları açık renkte kalır
            try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        }
        if (c.IsHandleCreated) Apply();
        c.HandleCreated += (_, _) => Apply();
    }
}
