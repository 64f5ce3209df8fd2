namespace SyvaLix.App;

sealed record ScreenInfo(string Name, Rectangle Bounds, bool Primary);

/// <summary>
/// Parts holds JPEG-encoded tiles, each with the rectangle it covers within the Width by Height
/// frame.
/// </summary>
sealed record EncodedFrame(int Width, int Height, List<(Rectangle Rect, byte[] Jpeg)> Parts);
