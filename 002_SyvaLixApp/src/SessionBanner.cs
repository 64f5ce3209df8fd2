namespace SyvaLix.App;

internal sealed class SessionBanner : IDisposable
{
    public event Action? DisconnectClicked;
    public void UpdateSessions(IReadOnlyList<HostSession> sessions) { }
    public void Dispose() { }
}
