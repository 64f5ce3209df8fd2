using SyvaLix.Common;
namespace SyvaLix.App;

internal sealed class HostService(AppSettings settings)
{
    public bool Running => false;
    public IReadOnlyList<HostSession> Sessions => [];
    public event Action<string>? StatusChanged;
    public event Action? SessionsChanged;
    public event Action<HostSession>? SessionStarted;
    public event Action<HostSession, string>? ChatReceived;
    public Func<HostSession, Task<bool>>? ConsentHandler { get; set; }
    public void Start() => throw new NotImplementedException("Sharing and remote control");
    public void Stop() { }
}
