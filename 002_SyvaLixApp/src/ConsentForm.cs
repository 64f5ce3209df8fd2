namespace SyvaLix.App;

internal sealed class ConsentForm(string remoteName, string origin) : PrForm { public bool Allowed { get; private set; } }
