namespace SyvaLix.App;

internal sealed class LogForm : PrForm { }
