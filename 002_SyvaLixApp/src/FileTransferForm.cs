namespace SyvaLix.App;

internal sealed class FileTransferForm : PrForm
{
    public FileTransferForm(ViewerSession session) => throw new NotImplementedException("Remote shell and file transfer");
}
