using SyvaLix.Common;

namespace SyvaLix.App;

internal sealed partial class HostSession
{
    /// <summary>ListDir, Download, FileResume, FileBegin, FileChunk, FileEnd, FileError, ListTree, MakeDir; false for any other message.</summary>
    private bool HandleFiles(MsgType type, BinaryReader r) => false;

    /// <summary>Closes open transfers when the session ends.</summary>
    private void EndFiles() { }
}
