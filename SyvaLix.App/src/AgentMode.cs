namespace SyvaLix.App;

/// <summary>The unattended agent (--agent) that the service starts in the console session.</summary>
internal static class AgentMode
{
    /// <summary>
    /// Called before the first settings load: the agent uses the machine-wide settings the service
    /// install copied, and watches the clipboard like the main window does for its host.
    /// </summary>
    public static void ActivateAgent()
    {
        AppSettings.MachineWide = true;
        ClipboardHub.Start();
    }
}

/// <summary>
/// Shares this computer with no main window and no consent prompt (the password is the gate);
/// shows the session banner and chat windows. Runs until its process is ended.
/// </summary>
internal sealed class AgentContext : ApplicationContext
{
    readonly HostService _host;
    readonly SessionBanner _banner = new();
    readonly Dictionary<HostSession, ChatForm> _chats = new();
    readonly Control _ui = new(); // ana iş parçacığına aktarım için gizli denetim

    public AgentContext() : this(AppSettings.Load()) { }

    internal AgentContext(AppSettings settings)
    {
        _ = _ui.Handle;
        _host = new HostService(settings);
        _host.SessionsChanged += () => UI(() => _banner.UpdateSessions(_host.Sessions));
        _host.ChatReceived += (s, text) => UI(() => Chat(s).Append(s.RemoteName, text));
        _banner.DisconnectClicked += () =>
        {
            foreach (var s in _host.Sessions) s.Disconnect();
        };
        if (!string.IsNullOrWhiteSpace(settings.Relay) || settings.DirectEnabled)
            _host.Start();
    }

    void UI(Action a)
    {
        try { _ui.BeginInvoke(a); } catch { /* kapanıyor */ }
    }

    ChatForm Chat(HostSession s)
    {
        if (_chats.TryGetValue(s, out var form) && !form.IsDisposed) return form;
        form = new ChatForm(s.RemoteName);
        form.MessageEntered += s.SendChat;
        _chats[s] = form;
        form.Show();
        return form;
    }

    protected override void ExitThreadCore()
    {
        _host.Stop();
        _banner.Dispose();
        _ui.Dispose();
        base.ExitThreadCore();
    }
}
