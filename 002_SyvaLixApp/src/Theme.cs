namespace SyvaLix.App;

internal static class Theme
{
    public static Color Zemin = Color.Black, Yuzey = Color.Black, Kenar = Color.Gray, Kenar2 = Color.Gray, Yazi = Color.White, Yazi2 = Color.White, Ikincil = Color.Gray, Vurgu = Color.Blue, Yesil = Color.Green, Turuncu = Color.Orange;
    public static Font Normal = SystemFonts.DefaultFont, Kalin = SystemFonts.DefaultFont;
    public static Icon AppIcon => SystemIcons.Application;
    public static void DrawLogo(Graphics g, RectangleF r) { }
    public static Bitmap LogoBitmap(int size) => new(size, size);
    public static void DarkScrollbars(Control c) { }
}
