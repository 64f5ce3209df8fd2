namespace SyvaLix.App;

internal static class InputInjector
{
    public static void MouseMove(Rectangle screen, int x, int y) => throw new NotImplementedException("Sharing and remote control");
    public static void MouseButton(byte button, bool down) => throw new NotImplementedException("Sharing and remote control");
    public static void Wheel(short delta) => throw new NotImplementedException("Sharing and remote control");
    public static void Key(ushort vk, bool down) => throw new NotImplementedException("Sharing and remote control");
    public static void SendSas() => throw new NotImplementedException("Sharing and remote control");
}
