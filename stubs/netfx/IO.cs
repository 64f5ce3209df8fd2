// net48 backport: BinaryWriter.Write(ReadOnlySpan<byte>), which .NET Framework 4.8 lacks.
// Not product code.
namespace System.IO;

internal static class BinaryWriterBackport
{
    public static void Write(this BinaryWriter writer, ReadOnlySpan<byte> buffer) => writer.Write(buffer.ToArray());
}
