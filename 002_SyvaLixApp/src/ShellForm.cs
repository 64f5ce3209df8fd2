namespace SyvaLix.App;

internal sealed class ShellForm : PrForm
{
    public ShellForm(ViewerSession session) => throw new NotImplementedException("Remote shell and file transfer");
}
