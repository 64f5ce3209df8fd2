using SyvaLix.Common;

namespace SyvaLix.App;

/// <summary>
/// One connected viewer on the host side. The core (this file) runs the channel, frames, input,
/// chat and clipboard; HostSession.Shell.cs and HostSession.Files.cs handle the shell and file
/// messages through <see cref="HandleShell"/> and <see cref="HandleFiles"/>.
/// </summary>
internal sealed partial class HostSession
{
    public string RemoteName => throw new NotImplementedException("Sharing and remote control");
    public string Origin => throw new NotImplementedException("Sharing and remote control");
    public void Disconnect() => throw new NotImplementedException("Sharing and remote control");
    public void SendChat(string text) => throw new NotImplementedException("Sharing and remote control");

    /// <summary>Queues a packet; packets go out in order. Dropped once the session has closed.</summary>
    private void Post(byte[] packet) => throw new NotImplementedException("Sharing and remote control");

    /// <summary>Sends a packet and completes when it is written (file chunks use it for flow control).</summary>
    private Task SendAsync(byte[] packet) => throw new NotImplementedException("Sharing and remote control");

    /// <summary>Cancelled when the session ends.</summary>
    private CancellationToken Token => throw new NotImplementedException("Sharing and remote control");

    /// <summary>A message the viewer's user should see.</summary>
    private void Info(string text) => Post(Packet.Build(MsgType.Info, w => w.Write(text)));
}
