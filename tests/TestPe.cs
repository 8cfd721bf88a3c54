/*
 * Builds, entirely in memory, a minimal 32-bit PE DLL image for tests, with an export table in
 * .text and a version resource in .rsrc. Dll first fills the section buffers: WriteExports lays
 * out the export directory, and VersionInfo nests Block calls into a version tree that
 * WriteResources places behind a fixed three-level resource directory. Dll then writes the headers
 * and places the two sections at file offsets 0x200 and 0x400. The sizes these helpers return feed
 * the export and resource data directories.
 */
using System.Text;

namespace Security.Tests;

/// <summary>Builds a small 32-bit PE DLL with exports and a version resource.</summary>
public static class TestPe
{
    public static byte[] Dll((string name, uint rva)[] exports, params (string key, (string, string)[] strings)[] tables)
    {
        var text = new byte[0x200];
        var exportSize = WriteExports(text, exports);
        var version = VersionInfo(tables);
        // Rounds the directory bytes plus the version data up to the 0x200 file alignment; for
        // example, 0x58 + 0x300 = 0x358 becomes 0x400.
        var rsrc = new byte[(0x58 + version.Length + 0x1FF) & ~0x1FF];
        WriteResources(rsrc, version);

        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The MZ signature plus e_lfanew at 0x3C point the loader at the PE signature written at
        // 0x80.
        w.Write((ushort)0x5A4D); w.Seek(0x3C, SeekOrigin.Begin); w.Write(0x80);
        w.Seek(0x80, SeekOrigin.Begin); w.Write(0x00004550);
        // file header: i386, two sections, 224-byte optional header, executable 32-bit DLL
        w.Write((ushort)0x14c); w.Write((ushort)2); w.Write(0x5F000000); w.Write(0); w.Write(0); w.Write((ushort)224); w.Write((ushort)0x2102);
        // PE32 optional header: entry point 0x1100, code and data bases at the two section RVAs,
        // and image base 0x10000000.
        w.Write((ushort)0x10b); w.Write((byte)14); w.Write((byte)0);
        w.Write(0x200); w.Write(rsrc.Length); w.Write(0); w.Write(0x1100); w.Write(0x1000); w.Write(0x2000);
        w.Write(0x10000000); w.Write(0x1000); w.Write(0x200);
        foreach (var v in new ushort[] { 6, 0, 1, 2, 6, 0 }) w.Write(v);
        w.Write(0); w.Write(0x3000); w.Write(0x200); w.Write(0); w.Write((ushort)2); w.Write((ushort)0x140);
        foreach (var v in new[] { 0x100000, 0x1000, 0x100000, 0x1000, 0, 16 }) w.Write(v);
        // Data directories in order: export (RVA 0x1000), import (empty) and resource (RVA
        // 0x2000); the remaining 13 are zeroed.
        w.Write(0x1000); w.Write(exportSize);
        w.Write(0); w.Write(0);
        w.Write(0x2000); w.Write(0x58 + version.Length);
        w.Write(new byte[13 * 8]);
        Section(w, ".text", 0x1000, 0x200, 0x200, 0x60000020);
        Section(w, ".rsrc", 0x2000, (uint)rsrc.Length, 0x400, 0x40000040);
        // The headers end at 0x1C8, so seeking to 0x200 leaves zero padding before .text; .rsrc
        // follows at 0x400, matching its section pointer.
        w.Seek(0x200, SeekOrigin.Begin); w.Write(text); w.Write(rsrc);
        return ms.ToArray();
    }

    static void Section(BinaryWriter w, string name, uint va, uint size, uint ptr, uint flags)
    {
        w.Write(Encoding.ASCII.GetBytes(name.PadRight(8, '\0')));
        // VirtualSize and SizeOfRawData both take the same size.
        w.Write(size); w.Write(va); w.Write(size); w.Write(ptr); w.Write(0); w.Write(0); w.Write(0); w.Write(flags);
    }

    // export directory at RVA 0x1000, ordinal base 1, names in the given order; an RVA of 0 forwards to "other.NAME"
    static int WriteExports(byte[] text, (string name, uint rva)[] exports)
    {
        // The stream wraps the fixed 0x200-byte buffer and cannot grow, so a table larger than
        // 0x200 bytes makes a write throw.
        var w = new BinaryWriter(new MemoryStream(text));
        int n = exports.Length;
        // The arrays follow the 40-byte directory. For example, with n = 2 the functions sit at
        // 0x1028, names at 0x1030, ordinals at 0x1038 and strings at 0x103C.
        uint funcs = 0x1028, names = funcs + 4u * (uint)n, ords = names + 4u * (uint)n, strings = ords + 2u * (uint)n;
        w.Write(0); w.Write(0); w.Write(0); w.Write(strings); w.Write(1); w.Write(n); w.Write(n); w.Write(funcs); w.Write(names); w.Write(ords);
        var str = new MemoryStream();
        str.Write(Encoding.ASCII.GetBytes("test.dll\0"));
        for (int i = 0; i < n; i++)
        {
            w.Seek((int)(names - 0x1000 + 4 * i), SeekOrigin.Begin); w.Write((uint)(strings + str.Length));
            w.Seek((int)(ords - 0x1000 + 2 * i), SeekOrigin.Begin); w.Write((ushort)i);
            str.Write(Encoding.ASCII.GetBytes(exports[i].name + "\0"));
            // With RVA 0, the function entry points at the forwarder string written next, which
            // lies inside the export directory range.
            var rva = exports[i].rva != 0 ? exports[i].rva : strings + (uint)str.Length;
            if (exports[i].rva == 0) str.Write(Encoding.ASCII.GetBytes("other." + exports[i].name + "\0"));
            w.Seek((int)(funcs - 0x1000 + 4 * i), SeekOrigin.Begin); w.Write(rva);
        }
        w.Seek((int)(strings - 0x1000), SeekOrigin.Begin); w.Write(str.ToArray());
        // Size measured from the directory start at RVA 0x1000 to the end of the last string.
        return (int)(strings - 0x1000 + str.Length);
    }

    // root (type 16 "Version") -> name 1 -> language 0x409 -> data entry at 0x48, data at 0x58
    static void WriteResources(byte[] rsrc, byte[] version)
    {
        var w = new BinaryWriter(new MemoryStream(rsrc));
        // Each call writes a 16-byte header with one ID entry, 24 bytes in all, so the directories
        // land at 0, 0x18 and 0x30; the high bit marks a subdirectory target.
        void Dir(uint id, uint target) { w.Write(0); w.Write(0); w.Write(0); w.Write((ushort)0); w.Write((ushort)1); w.Write(id); w.Write(target); }
        Dir(16, 0x80000018); Dir(1, 0x80000030); Dir(0x409, 0x48);
        // The data entry holds an RVA, so the 0x58 offset is added to the section base 0x2000.
        w.Write(0x2058); w.Write(version.Length); w.Write(0); w.Write(0);
        w.Write(version);
    }

    static byte[] VersionInfo((string key, (string, string)[] strings)[] tables)
    {
        var fixedInfo = new MemoryStream();
        var fw = new BinaryWriter(fixedInfo);
        foreach (var v in new uint[] { 0xFEEF04BD, 0x10000, 0x00010002, 0x00030004, 0x00010002, 0x00030004, 0x3F, 0, 0x40004, 2, 0, 0, 0 }) fw.Write(v);
        var stringTables = tables.Select(t => Block(t.key, null, true, t.strings.Select(s => Block(s.Item1, s.Item2, true)).ToArray())).ToArray();
        return Block("VS_VERSION_INFO", fixedInfo.ToArray(), false, Block("StringFileInfo", null, true, stringTables));
    }

    static byte[] Block(string key, object value, bool text, params byte[][] children)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // A string value is stored as UTF-16 with a terminator, and null becomes empty; any other
        // non-byte[] object makes the cast throw.
        var valueBytes = value is string s ? Encoding.Unicode.GetBytes(s + "\0") : (byte[])value ?? [];
        // For text values the length counts UTF-16 characters; for binary values it counts bytes.
        w.Write((ushort)0); w.Write((ushort)(value is string ? valueBytes.Length / 2 : valueBytes.Length)); w.Write((ushort)(text ? 1 : 0));
        w.Write(Encoding.Unicode.GetBytes(key + "\0"));
        Pad(w); w.Write(valueBytes);
        foreach (var c in children) { Pad(w); w.Write(c); }
        Pad(w);
        // The length is patched only after the final padding, so it includes that padding.
        w.Seek(0, SeekOrigin.Begin); w.Write((ushort)ms.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// Each block is padded to a multiple of 4 and placed at a 4-aligned offset, so padding
    /// relative to its own stream also keeps it aligned inside its parent.
    /// </summary>
    static void Pad(BinaryWriter w) { while (w.BaseStream.Position % 4 != 0) w.Write((byte)0); }
}
