namespace SyvaLix.App;

internal sealed class SettingsForm(AppSettings settings) : PrForm { }
