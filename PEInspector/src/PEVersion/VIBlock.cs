/*
 * Parses the VS_VERSIONINFO resource into a tree of items and formats that tree as indented text.
 * ParseBlock reads one block at the stream position and recurses into its children until the
 * block's declared end. It returns a VIFixedBlock when the value carries the fixed-info signature,
 * a VIString for a text value, and a plain VIBlock otherwise. Key, value and children are each
 * 32-bit aligned. Every call leaves the stream at its own block's end, so the next sibling can be
 * read at once. FormatLines walks the same tree and indents each level by two spaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PEInspector.PEVersion
{
    /// <summary>A node of the VS_VERSIONINFO tree with its children.</summary>
    public class VIBlock : VIItem
    {
        /// <summary>
        /// Items in file order; the indexer returns the first match, so a duplicate key hides the
        /// later ones.
        /// </summary>
        public readonly List<VIItem> Children = new List<VIItem>();

        public VIBlock(string key) : base(key)
        {
        }

        /// <summary>
        /// Exact, case-sensitive match on Key; null when no child has the key.
        /// </summary>
        public VIItem this[string key] => Children.FirstOrDefault(x => x.Key == key);

        public override IEnumerable<string> FormatLines()
        {
            yield return Key;
            // Nested lines get the prefix once per level, so a grandchild's line starts with four
            // spaces.
            foreach (var line in Children.SelectMany(x => x.FormatLines()))
                yield return "  " + line;
        }

        /// <summary>
        /// Reads one block (wLength, wValueLength, wType, key, value, children) at the stream's
        /// position, which must be 32-bit aligned; the stream ends up after the block.
        /// </summary>
        public static VIItem ParseBlock(Stream sm)
        {
            // Leaves the stream open so the caller and the recursive calls can keep reading it.
            var reader = new BinaryReader(sm, Encoding.Unicode, true);
            long start = sm.Position;
            int length = reader.ReadUInt16();
            int valueLength = reader.ReadUInt16();
            int type = reader.ReadUInt16();
            // wLength counts from the block's first byte and includes the padding of its children,
            // so it bounds everything read below.
            long end = start + length;
            // Six bytes is the three header words alone, so anything shorter, or anything reaching
            // past the stream's end, is rejected.
            if (length < 6 || end > sm.Length)
                throw new InvalidDataException("Bad version block length");

            var key = new StringBuilder();
            char c;
            // The key is null-terminated UTF-16; the end check stops a key with no terminator at
            // the block's end.
            while (sm.Position + 2 <= end && (c = (char)reader.ReadUInt16()) != 0)
                key.Append(c);
            Align(sm);

            VIBlock block;
            // A binary value counts as fixed info only when it holds all 52 bytes and fits inside
            // the block.
            if (type == 0 && valueLength >= VIFixedBlock.FixedInfoSize && sm.Position + valueLength <= end)
            {
                var value = reader.ReadBytes(valueLength);
                block = BitConverter.ToUInt32(value, 0) == VIFixedBlock.Signature
                    ? new VIFixedBlock(key.ToString(), value)
                    : new VIBlock(key.ToString());
            }
            else if (type == 1 && valueLength > 0)
            {
                // The length counts characters, though some linkers write bytes: the block end bounds it.
                var bytes = reader.ReadBytes((int)Math.Min(valueLength * 2, end - sm.Position));
                // A string block has no children, so the rest of the block, padding included, is
                // skipped.
                sm.Position = end;
                return new VIString(key.ToString(), Encoding.Unicode.GetString(bytes).TrimEnd('\0'));
            }
            else
            {
                // Skips a value that is not parsed, clamped so an oversized wValueLength cannot
                // move past the block's end.
                sm.Position = Math.Min(end, sm.Position + valueLength);
                block = new VIBlock(key.ToString());
            }

            Align(sm);
            // Six bytes is the smallest child header; a smaller remainder is padding.
            while (sm.Position + 6 <= end)
            {
                // A child that fails its length check throws, which aborts the whole parse.
                block.Children.Add(ParseBlock(sm));
                Align(sm);
            }
            // Resyncs to the declared end, whatever the children consumed.
            sm.Position = end;
            return block;
        }

        private static void Align(Stream sm)
        {
            // E.g. position 10 moves to 12; a position already divisible by 4 stays where it is.
            if (sm.Position % 4 != 0)
                sm.Position += 4 - sm.Position % 4;
        }
    }

    public class VIString : VIItem
    {
        public readonly string Value;

        public VIString(string key, string value) : base(key)
        {
            Value = value;
        }

        public override IEnumerable<string> FormatLines()
        {
            yield return $"{Key}: {Value}";
        }
    }

    /// <summary>
    /// The low word holds the window system and the high word the base OS, so a value combines one
    /// of each, e.g. 0x40004 for VOS_NT with VOS__WINDOWS32.
    /// </summary>
    [Flags]
    public enum FileOS : uint
    {
        VOS__WINDOWS16 = 0x1,
        VOS__PM16 = 0x2,
        VOS__PM32 = 0x3,
        VOS__WINDOWS32 = 0x4,
        VOS_DOS = 0x10000,
        VOS_OS216 = 0x20000,
        VOS_OS232 = 0x30000,
        VOS_NT = 0x40000,
        VOS_WINCE = 0x50000,
    }

    public enum FileType : uint
    {
        VFT_UNKNOWN = 0,
        VFT_APP = 1,
        VFT_DLL = 2,
        VFT_DRV = 3,
        VFT_FONT = 4,
        VFT_VXD = 5,
        VFT_STATIC_LIB = 7,
    }

    /// <summary>The VS_VERSIONINFO root, holding VS_FIXEDFILEINFO.</summary>
    public class VIFixedBlock : VIBlock
    {
        internal const uint Signature = 0xFEEF04BD;
        /// <summary>
        /// Size of VS_FIXEDFILEINFO: thirteen 32-bit fields.
        /// </summary>
        internal const int FixedInfoSize = 52;

        public readonly Version FileVersion;
        public readonly Version ProductVersion;
        public readonly uint FileFlagsMask;
        public readonly uint FileFlags;
        public readonly FileOS FileOS;
        public readonly FileType FileType;
        public readonly uint? FileSubtype;

        public VIFixedBlock(string key, byte[] info) : base(key)
        {
            // Reads the i-th 32-bit field; field 0 is the signature and field 1 the structure
            // version, and neither is kept.
            uint U(int i) => BitConverter.ToUInt32(info, i * 4);
            // Each version is two fields, with the more significant part in the high half:
            // 0x00010002 followed by 0x00030004 gives 1.2.3.4.
            FileVersion = new Version((int)(U(2) >> 16), (int)(U(2) & 0xFFFF), (int)(U(3) >> 16), (int)(U(3) & 0xFFFF));
            ProductVersion = new Version((int)(U(4) >> 16), (int)(U(4) & 0xFFFF), (int)(U(5) >> 16), (int)(U(5) & 0xFFFF));
            FileFlagsMask = U(6);
            FileFlags = U(7);
            FileOS = (FileOS)U(8);
            FileType = (FileType)U(9);
            FileSubtype = U(10);
        }

        /// <summary>The string tables of StringFileInfo, keyed like "040904b0".</summary>
        public IEnumerable<VIBlock> StringTables => (this["StringFileInfo"] as VIBlock)?.Children.OfType<VIBlock>() ?? Enumerable.Empty<VIBlock>();
    }
}
