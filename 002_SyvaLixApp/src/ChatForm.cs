namespace SyvaLix.App;

internal sealed class ChatForm(string remoteName) : PrForm
{
    public event Action<string>? MessageEntered;
    public void Append(string who, string text) { }
}
