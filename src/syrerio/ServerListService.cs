/*
 * Adds a server entry to the top of the game's servers.dat, or moves an existing one there,
 * reading and writing the file as NBT. The file is read whole, unpacked if its first bytes are the
 * gzip magic, and parsed into a small tree of tag objects. The servers list is edited in that
 * tree, and the tree is written back with the same compression it had. The reader and writer cover
 * every tag type from Byte to LongArray, using big-endian numbers and Java modified UTF-8 strings,
 * so entries and fields this code does not touch are re-encoded rather than dropped. A file that
 * fails to parse is copied to .bak and replaced by a fresh list.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace syrerio;

public class PlayersData { public int online { get; set; } public int max { get; set; } }
public static class ServerListService
{
    /// <summary>
    /// An entry matches when its ip equals serverAddress after NormalizeIp, ignoring case. When
    /// replaceManagedEntries is set, an entry also matches if its name is one of three fixed names.
    /// Every match is removed, but the first one is reused so its other keys survive; only name and
    /// ip are overwritten. Example: [A, H with ip play.x/, B] and address play.x gives [H updated,
    /// A, B].
    /// </summary>
    public static void HorizonSunucusunuEkle(string gameDirectory, string serverName, string serverAddress, bool replaceManagedEntries = false)
    {
        Directory.CreateDirectory(gameDirectory);
        var path = Path.Combine(gameDirectory, "servers.dat");
        var hadGzip = false;
        NbtCompound root;
        // A zero-length file is treated like a missing one and starts from an empty root.
        if (File.Exists(path) && new FileInfo(path).Length > 0)
        {
            try
            {
                var raw = File.ReadAllBytes(path);
                // hadGzip becomes true only through GzipAc, so a plain file is written back
                // uncompressed.
                root = NbtOku(GzipMi(raw) ? GzipAc(raw, out hadGzip) : raw);
            }
            catch
            {
                // A corrupt server list is not a launch blocker; preserve the bytes before replacing.
                try { File.Copy(path, path + ".bak", true); } catch { }
                root = new NbtCompound();
            }
        }
        else root = new NbtCompound();
        // The servers key is replaced by an empty compound list if it is missing, holds some other
        // tag, or is a list of non-compound elements; its old value is dropped.
        if (!root.Values.TryGetValue("servers", out var serversTag) || serversTag is not NbtList servers || servers.ElementType != NbtTagType.Compound)
        {
            servers = new NbtList(NbtTagType.Compound);
            root.Values["servers"] = servers;
        }
        NbtCompound? existing = null;
        // Iterates a snapshot because matching items are removed from Items inside the loop.
        foreach (var item in servers.Items.ToArray())
        {
            if (item is NbtCompound entry && (string.Equals(NormalizeIp(entry.GetString("ip")), NormalizeIp(serverAddress), StringComparison.OrdinalIgnoreCase)
                || (replaceManagedEntries && (entry.GetString("name") == "Horizon Network" || entry.GetString("name") == "ZenleZa" || entry.GetString("name") == "ZenleZa (Test)"))))
            {
                existing ??= entry;
                servers.Items.Remove(item);
            }
        }
        existing ??= new NbtCompound();
        existing.Values["name"] = new NbtString(serverName);
        existing.Values["ip"] = new NbtString(serverAddress);
        servers.Items.Insert(0, existing);
        DosyayaYaz(path, root, hadGzip);
    }

    /// <summary>
    /// Example: " play.x/ " becomes "play.x", and null becomes an empty string, so entries without
    /// an ip compare as empty.
    /// </summary>
    private static string NormalizeIp(string? ip) => (ip ?? string.Empty).Trim().TrimEnd('/');

    /// <summary>
    /// Checks for the two-byte gzip magic 1F 8B; anything shorter than two bytes is treated as
    /// uncompressed.
    /// </summary>
    private static bool GzipMi(byte[] raw) => raw.Length >= 2 && raw[0] == 0x1f && raw[1] == 0x8b;

    private static byte[] GzipAc(byte[] raw, out bool gzipliydi)
    {
        gzipliydi = true;
        using var input = new MemoryStream(raw);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        gzip.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// The gzip stream and file are disposed at the end of the if block, which flushes them before
    /// the move. The old file is deleted and the temp file renamed into its place.
    /// </summary>
    private static void DosyayaYaz(string path, NbtCompound root, bool gzipliYaz)
    {
        var bytes = NbtYaz(root);
        var temp = path + ".tmp";
        if (gzipliYaz)
        {
            using var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None);
            using var gzip = new GZipStream(stream, CompressionLevel.Optimal);
            gzip.Write(bytes, 0, bytes.Length);
        }
        else File.WriteAllBytes(temp, bytes);
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
    }

    /// <summary>
    /// Byte values are the tag ids written in the file, so the cast in NbtCompoundOku and the
    /// writes in NbtPayloadYaz rely on them.
    /// </summary>
    private enum NbtTagType : byte { End = 0, Byte = 1, Short = 2, Int = 3, Long = 4, Float = 5, Double = 6, ByteArray = 7, String = 8, List = 9, Compound = 10, IntArray = 11, LongArray = 12 }
    private abstract class NbtTag { public abstract NbtTagType Type { get; } }
    private sealed class NbtByte(byte value) : NbtTag { public override NbtTagType Type => NbtTagType.Byte; public byte Value { get; } = value; }
    private sealed class NbtShort(short value) : NbtTag { public override NbtTagType Type => NbtTagType.Short; public short Value { get; } = value; }
    private sealed class NbtInt(int value) : NbtTag { public override NbtTagType Type => NbtTagType.Int; public int Value { get; } = value; }
    private sealed class NbtLong(long value) : NbtTag { public override NbtTagType Type => NbtTagType.Long; public long Value { get; } = value; }
    private sealed class NbtFloat(float value) : NbtTag { public override NbtTagType Type => NbtTagType.Float; public float Value { get; } = value; }
    private sealed class NbtDouble(double value) : NbtTag { public override NbtTagType Type => NbtTagType.Double; public double Value { get; } = value; }
    private sealed class NbtByteArray(byte[] value) : NbtTag { public override NbtTagType Type => NbtTagType.ByteArray; public byte[] Value { get; } = value; }
    private sealed class NbtString(string value) : NbtTag { public override NbtTagType Type => NbtTagType.String; public string Value { get; } = value; }
    private sealed class NbtIntArray(int[] value) : NbtTag { public override NbtTagType Type => NbtTagType.IntArray; public int[] Value { get; } = value; }
    private sealed class NbtLongArray(long[] value) : NbtTag { public override NbtTagType Type => NbtTagType.LongArray; public long[] Value { get; } = value; }
    /// <summary>
    /// The element type is stored apart from the items, so an empty list keeps its declared type
    /// when written back.
    /// </summary>
    private sealed class NbtList(NbtTagType elementType) : NbtTag { public override NbtTagType Type => NbtTagType.List; public NbtTagType ElementType { get; } = elementType; public List<NbtTag> Items { get; } = new(); }
    /// <summary>
    /// Keys compare ordinally; GetString returns null when the key is missing or its tag is not a
    /// string.
    /// </summary>
    private sealed class NbtCompound : NbtTag { public override NbtTagType Type => NbtTagType.Compound; public Dictionary<string, NbtTag> Values { get; } = new(StringComparer.Ordinal); public string? GetString(string key) => Values.TryGetValue(key, out var tag) && tag is NbtString s ? s.Value : null; }

    /// <summary>
    /// The root must begin with the compound type byte; its name is read and discarded, and NbtYaz
    /// writes it back as an empty name.
    /// </summary>
    private static NbtCompound NbtOku(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var br = new BinaryReader(ms, Encoding.UTF8, false);
        if (br.ReadByte() != (byte)NbtTagType.Compound) throw new InvalidDataException("servers.dat kök etiketi compound değil.");
        NbtStringOku(br);
        return NbtCompoundOku(br);
    }

    private static byte[] NbtYaz(NbtCompound root)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms, Encoding.UTF8, false);
        bw.Write((byte)NbtTagType.Compound); NbtStringYaz(bw, string.Empty); NbtCompoundYaz(bw, root); bw.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Arrays are prefixed with a big-endian int32 count; floats and doubles are read as integer
    /// bits and reinterpreted, so their bit patterns are kept.
    /// </summary>
    private static NbtTag NbtPayloadOku(BinaryReader br, NbtTagType type) => type switch
    {
        NbtTagType.Byte => new NbtByte(br.ReadByte()),
        NbtTagType.Short => new NbtShort(ReadInt16BE(br)),
        NbtTagType.Int => new NbtInt(ReadInt32BE(br)),
        NbtTagType.Long => new NbtLong(ReadInt64BE(br)),
        NbtTagType.Float => new NbtFloat(BitConverter.Int32BitsToSingle(ReadInt32BE(br))),
        NbtTagType.Double => new NbtDouble(BitConverter.Int64BitsToDouble(ReadInt64BE(br))),
        NbtTagType.ByteArray => new NbtByteArray(br.ReadBytes(ReadInt32BE(br))),
        NbtTagType.String => new NbtString(NbtStringOku(br)),
        NbtTagType.List => NbtListOku(br),
        NbtTagType.Compound => NbtCompoundOku(br),
        NbtTagType.IntArray => new NbtIntArray(Enumerable.Range(0, ReadInt32BE(br)).Select(_ => ReadInt32BE(br)).ToArray()),
        NbtTagType.LongArray => new NbtLongArray(Enumerable.Range(0, ReadInt32BE(br)).Select(_ => ReadInt64BE(br)).ToArray()),
        _ => throw new InvalidDataException("Bilinmeyen NBT etiketi: " + type),
    };

    /// <summary>
    /// Each entry is a type byte, a name and a payload, until an End byte; a repeated name keeps
    /// the last value read.
    /// </summary>
    private static NbtCompound NbtCompoundOku(BinaryReader br)
    {
        var compound = new NbtCompound();
        while (true)
        {
            var tagType = (NbtTagType)br.ReadByte();
            if (tagType == NbtTagType.End) break;
            var name = NbtStringOku(br);
            compound.Values[name] = NbtPayloadOku(br, tagType);
        }
        return compound;
    }

    /// <summary>
    /// A list header is one element-type byte and an int32 count; a zero or negative count gives an
    /// empty list.
    /// </summary>
    private static NbtList NbtListOku(BinaryReader br)
    {
        var elementType = (NbtTagType)br.ReadByte();
        var count = ReadInt32BE(br);
        var list = new NbtList(elementType);
        for (var i = 0; i < count; i++) list.Items.Add(NbtPayloadOku(br, elementType));
        return list;
    }

    private static void NbtPayloadYaz(BinaryWriter bw, NbtTag tag)
    {
        switch (tag)
        {
            case NbtByte b: bw.Write(b.Value); return;
            case NbtShort s: WriteInt16BE(bw, s.Value); return;
            case NbtInt i: WriteInt32BE(bw, i.Value); return;
            case NbtLong l: WriteInt64BE(bw, l.Value); return;
            case NbtFloat f: WriteInt32BE(bw, BitConverter.SingleToInt32Bits(f.Value)); return;
            case NbtDouble d: WriteInt64BE(bw, BitConverter.DoubleToInt64Bits(d.Value)); return;
            case NbtByteArray ba: WriteInt32BE(bw, ba.Value.Length); bw.Write(ba.Value); return;
            case NbtString s: NbtStringYaz(bw, s.Value); return;
            // The header uses the list's declared ElementType, not the types of its items.
            case NbtList list: bw.Write((byte)list.ElementType); WriteInt32BE(bw, list.Items.Count); foreach (var item in list.Items) NbtPayloadYaz(bw, item); return;
            case NbtCompound compound: NbtCompoundYaz(bw, compound); return;
            case NbtIntArray ia: WriteInt32BE(bw, ia.Value.Length); foreach (var v in ia.Value) WriteInt32BE(bw, v); return;
            case NbtLongArray la: WriteInt32BE(bw, la.Value.Length); foreach (var v in la.Value) WriteInt64BE(bw, v); return;
            default: throw new InvalidDataException("Yazılamayan NBT etiketi: " + tag.GetType().Name);
        }
    }

    /// <summary>
    /// Each entry is written as type byte, name and payload, then a single End byte closes the
    /// compound.
    /// </summary>
    private static void NbtCompoundYaz(BinaryWriter bw, NbtCompound compound)
    {
        foreach (var pair in compound.Values)
        {
            bw.Write((byte)pair.Value.Type);
            NbtStringYaz(bw, pair.Key);
            NbtPayloadYaz(bw, pair.Value);
        }
        bw.Write((byte)NbtTagType.End);
    }

    /// <summary>
    /// A lead byte of E0 or above starts a three-byte form, C0 to DF a two-byte form, and anything
    /// lower is taken as is. Example: C0 80 decodes to 0, restoring NUL. Each surrogate half
    /// decodes to its own char, so the pair reassembles in the UTF-16 string.
    /// </summary>
    private static string NbtStringOku(BinaryReader br)
    {
        var length = ReadUInt16BE(br);
        var raw = br.ReadBytes(length);
        // NBT strings are Java modified UTF-8: NUL is C0 80 and each half of a surrogate pair has its own 3-byte form.
        var text = new StringBuilder(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            int b = raw[i];
            if (b >= 0xE0) b = ((b & 0x0F) << 12) | ((raw[++i] & 0x3F) << 6) | (raw[++i] & 0x3F);
            else if (b >= 0xC0) b = ((b & 0x1F) << 6) | (raw[++i] & 0x3F);
            text.Append((char)b);
        }
        return text.ToString();
    }

    /// <summary>
    /// The c != 0 test sends NUL to the two-byte branch, writing C0 80. Example: U+015F becomes C5
    /// 9F, from 0xC0 | 0x05 and 0x80 | 0x1F. Surrogate halves take the three-byte branch. The
    /// length limit counts encoded bytes, not chars.
    /// </summary>
    private static void NbtStringYaz(BinaryWriter bw, string value)
    {
        var raw = new List<byte>(value.Length);
        foreach (var c in value)
        {
            if (c != 0 && c < 0x80) raw.Add((byte)c);
            else if (c < 0x800) raw.AddRange([(byte)(0xC0 | (c >> 6)), (byte)(0x80 | (c & 0x3F))]);
            else raw.AddRange([(byte)(0xE0 | (c >> 12)), (byte)(0x80 | ((c >> 6) & 0x3F)), (byte)(0x80 | (c & 0x3F))]);
        }
        if (raw.Count > ushort.MaxValue) throw new InvalidDataException("NBT string çok uzun.");
        WriteUInt16BE(bw, (ushort)raw.Count);
        bw.Write(raw.ToArray());
    }

    /// <summary>
    /// ReadBytes returns fewer bytes at the end of the stream instead of throwing, so the length
    /// check turns a short read into EndOfStreamException.
    /// </summary>
    private static ushort ReadUInt16BE(BinaryReader br)
    {
        var raw = br.ReadBytes(2);
        if (raw.Length != 2) throw new EndOfStreamException();
        return (ushort)((raw[0] << 8) | raw[1]);
    }

    /// <summary>
    /// Reinterprets the bits: 0xFFFF becomes -1.
    /// </summary>
    private static short ReadInt16BE(BinaryReader br) => unchecked((short)ReadUInt16BE(br));

    private static int ReadInt32BE(BinaryReader br)
    {
        var raw = br.ReadBytes(4);
        if (raw.Length != 4) throw new EndOfStreamException();
        // Shifting into the sign bit wraps without error in an unchecked context: FF FF FF FE
        // gives -2.
        return (raw[0] << 24) | (raw[1] << 16) | (raw[2] << 8) | raw[3];
    }

    private static long ReadInt64BE(BinaryReader br)
    {
        var raw = br.ReadBytes(8);
        if (raw.Length != 8) throw new EndOfStreamException();
        return ((long)raw[0] << 56) | ((long)raw[1] << 48) | ((long)raw[2] << 40) | ((long)raw[3] << 32)
               | ((long)raw[4] << 24) | ((long)raw[5] << 16) | ((long)raw[6] << 8) | raw[7];
    }

    private static void WriteUInt16BE(BinaryWriter bw, ushort value)
    { bw.Write((byte)(value >> 8)); bw.Write((byte)value); }

    private static void WriteInt16BE(BinaryWriter bw, short value) => WriteUInt16BE(bw, unchecked((ushort)value));

    /// <summary>
    /// Each cast to byte keeps only the low eight bits, so arithmetic right shifts of negative
    /// values still emit the correct big-endian bytes.
    /// </summary>
    private static void WriteInt32BE(BinaryWriter bw, int value)
    { bw.Write((byte)(value >> 24)); bw.Write((byte)(value >> 16)); bw.Write((byte)(value >> 8)); bw.Write((byte)value); }

    private static void WriteInt64BE(BinaryWriter bw, long value)
    { bw.Write((byte)(value >> 56)); bw.Write((byte)(value >> 48)); bw.Write((byte)(value >> 40)); bw.Write((byte)(value >> 32)); bw.Write((byte)(value >> 24)); bw.Write((byte)(value >> 16)); bw.Write((byte)(value >> 8)); bw.Write((byte)value); }
}
