using System.Drawing;
using System.Windows.Forms;
using SyvaLix.App;
using Xunit;

namespace SyvaLix.Tests;

/// <summary>Needs the stand-ins of stubs/winapi built and on LD_LIBRARY_PATH, as .ci/run does.</summary>
public class InputTests
{
    [Fact]
    public void MouseMoveLandsOnTheExactPixelClampedIntoTheScreen()
    {
        var v = SystemInformation.VirtualScreen;
        var half = new Rectangle(v.X + v.Width / 2, v.Y + v.Height / 2, v.Width - v.Width / 2, v.Height - v.Height / 2);
        foreach (var (screen, x, y, want) in new[]
        {
            (v, 1, 1, new Point(v.X + 1, v.Y + 1)),
            (v, -7, 99999, new Point(v.X, v.Bottom - 1)),
            (half, 0, 0, half.Location),
            (half, 99999, 2, new Point(half.Right - 1, half.Y + 2)),
        })
        {
            InputInjector.MouseMove(screen, x, y);
            Assert.Equal(want, Cursor.Position);
        }
    }
}
