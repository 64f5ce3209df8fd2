namespace SyvaLix.App.UI;

internal sealed class RemoteScreen : Control
{
    public RemoteScreen(ViewerSession session) => throw new NotImplementedException("Sharing and remote control");
    public bool TryMap(Point p, out ushort x, out ushort y) => throw new NotImplementedException("Sharing and remote control");
}
