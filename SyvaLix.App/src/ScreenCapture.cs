using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SyvaLix.App;

sealed record ScreenInfo(string Name, Rectangle Bounds, bool Primary);

/// <summary>
/// Parts holds JPEG-encoded tiles, each with the rectangle it covers within the Width by Height
/// frame.
/// </summary>
sealed record EncodedFrame(int Width, int Height, List<(Rectangle Rect, byte[] Jpeg)> Parts);

/// <summary>
/// Captures a screen and encodes only the tiles that changed since the previous frame as JPEG.
/// A forced frame (the first one, a screen or quality change) sends every tile.
/// </summary>
sealed class ScreenCapture
{
    public const int Tile = 64;

    static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    byte[]? _prev;
    int _prevWidth, _prevHeight;

    public static List<ScreenInfo> Screens() =>
        Screen.AllScreens.Select(s => new ScreenInfo(s.DeviceName, s.Bounds, s.Primary)).ToList();

    /// <summary>Null when nothing changed and the frame is not forced.</summary>
    public EncodedFrame? Capture(Rectangle bounds, long jpegQuality, bool force)
    {
        using var bmp = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
        using (var g = Graphics.FromImage(bmp))
            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        return Encode(bmp, jpegQuality, force);
    }

    public EncodedFrame? Encode(Bitmap bmp, long jpegQuality, bool force)
    {
        int w = bmp.Width, h = bmp.Height, stride = w * 4;
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly,
            PixelFormat.Format32bppRgb);
        var pixels = new byte[stride * h];
        try
        {
            // Satırlar tek tek kopyalanır: bitmap'in kendi satır adımı (Stride) w*4'ten büyük olabilir.
            for (int y = 0; y < h; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * stride, stride);
        }
        finally { bmp.UnlockBits(data); }

        // A size change makes the previous pixels meaningless, so every tile goes out.
        bool all = force || _prev == null || _prevWidth != w || _prevHeight != h;
        var parts = new List<(Rectangle Rect, byte[] Jpeg)>();
        using var encoding = new EncoderParameters(1);
        encoding.Param[0] = new EncoderParameter(Encoder.Quality, jpegQuality);
        for (int ty = 0; ty < h; ty += Tile)
            for (int tx = 0; tx < w; tx += Tile)
            {
                var rect = new Rectangle(tx, ty, Math.Min(Tile, w - tx), Math.Min(Tile, h - ty));
                if (!all && Same(pixels, _prev!, stride, rect)) continue;
                using var tile = bmp.Clone(rect, PixelFormat.Format24bppRgb);
                using var ms = new MemoryStream();
                tile.Save(ms, JpegCodec, encoding);
                parts.Add((rect, ms.ToArray()));
            }
        _prev = pixels;
        _prevWidth = w;
        _prevHeight = h;
        return parts.Count > 0 || all ? new EncodedFrame(w, h, parts) : null;
    }

    static bool Same(byte[] a, byte[] b, int stride, Rectangle r)
    {
        for (int y = r.Top; y < r.Bottom; y++)
        {
            int o = y * stride + r.X * 4;
            if (!a.AsSpan(o, r.Width * 4).SequenceEqual(b.AsSpan(o, r.Width * 4))) return false;
        }
        return true;
    }
}
