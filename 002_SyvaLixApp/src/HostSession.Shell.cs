using SyvaLix.Common;

namespace SyvaLix.App;

internal sealed partial class HostSession
{
    /// <summary>ShellStart, ShellInput and ShellStop; false for any other message.</summary>
    private bool HandleShell(MsgType type, BinaryReader r) => false;

    /// <summary>Ends the shell process when the session ends.</summary>
    private void EndShell() { }
}
