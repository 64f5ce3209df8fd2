namespace SyvaLix.App;

internal static class Installer
{
    public static string InstallDir => throw new NotImplementedException("Install, service and agent");
    public static void Install() => throw new NotImplementedException("Install, service and agent");
    public static void Uninstall() => throw new NotImplementedException("Install, service and agent");
}
