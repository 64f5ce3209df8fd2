using System.Text;

namespace SyvaLix.Common;

/// <summary>
/// A message on the SecureChannel: one MsgType byte followed by the fields a BinaryWriter wrote
/// (strings length-prefixed, numbers little-endian).
/// </summary>
public static class Packet
{
    public static byte[] Build(MsgType type, Action<BinaryWriter>? write = null)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
        {
            w.Write((byte)type);
            write?.Invoke(w);
        }
        return ms.ToArray();
    }

    /// <summary>The reader is positioned just after the type byte.</summary>
    public static (MsgType Type, BinaryReader Reader) Parse(byte[] data)
    {
        if (data.Length == 0) throw new InvalidDataException("Boş paket.");
        return ((MsgType)data[0], new BinaryReader(new MemoryStream(data, 1, data.Length - 1, false), Encoding.UTF8));
    }

    /// <summary>A count followed by the strings.</summary>
    public static void WriteList(BinaryWriter w, IReadOnlyCollection<string> items)
    {
        w.Write(items.Count);
        foreach (var s in items) w.Write(s);
    }

    /// <summary>Throws InvalidDataException when the count is negative or above <paramref name="max"/>.</summary>
    public static List<string> ReadList(BinaryReader r, int max)
    {
        int n = r.ReadInt32();
        if (n < 0 || n > max) throw new InvalidDataException("Geçersiz liste.");
        var list = new List<string>(n);
        for (int i = 0; i < n; i++) list.Add(r.ReadString());
        return list;
    }

    /// <summary>Every byte left after the reader's position.</summary>
    public static byte[] ReadRest(BinaryReader r) => r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));
}
