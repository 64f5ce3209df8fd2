// net48 backport: ApplicationConfiguration.Initialize, which the .NET 8 Windows Forms template
// generates at build time. Not product code.
namespace SyvaLix.App;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
