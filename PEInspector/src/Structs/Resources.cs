/*
 * Reads the PE resource tree on demand from the resource table. A ResourceDir reads the entries
 * that follow its header. Each ResourceDirEntry opens its subdirectory only the first time
 * Directory is read, and its leaf only when LoadData is called, and caches both. Offsets inside
 * the tree are relative to the table's start. Every read goes through Open, which throws when a
 * range falls outside the table. Level 0 holds resource types, deeper levels hold names and
 * languages, and only level 0 maps ids to type names.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ParsersStub;

namespace PEInspector.Structs
{
    /// <summary>A resource leaf (IMAGE_RESOURCE_DATA_ENTRY); OffsetToData is an RVA.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ResourceData
    {
        public uint OffsetToData;
        public uint Size;
        public uint CodePage;
        public uint Reserved;
    }

    public class ResourceDirEntry
    {
        /// <summary>
        /// The directory that read this entry; it resolves the entry's relative offsets.
        /// </summary>
        private readonly ResourceDir Owner;
        private readonly RESOURCE_DIRECTORY_ENTRY Raw;
        private readonly int Level;
        private ResourceDir _Directory;

        /// <summary>
        /// High bit clear: a numeric id; set: an offset to a length-prefixed name.
        /// </summary>
        public bool IsIdEntry => (Raw.NameOrId & 0x80000000) == 0;
        /// <summary>
        /// High bit set: the offset of a subdirectory; clear: the offset of a ResourceData leaf.
        /// </summary>
        public bool IsDirectory => (Raw.OffsetToData & 0x80000000) != 0;
        /// <summary>
        /// For a named entry this still holds the flag bit and the name offset.
        /// </summary>
        public uint Id => Raw.NameOrId;
        public string Name { get; }
        public ResourceData Data { get; private set; }

        /// <summary>Standard type name of an id entry of the root directory, "unknown" for other ids.</summary>
        public string NameResolved => IsIdEntry ? (Level == 0 && StandardTypes.TryGetValue(Id, out var n) ? n : "unknown") : Name;

        public ResourceDir Directory
        {
            get
            {
                // Masks off the flag bit to get the table-relative offset; the result is cached,
                // and it stays null for a leaf.
                if (_Directory == null && IsDirectory)
                    _Directory = Owner.OpenSubdirectory(Raw.OffsetToData & 0x7FFFFFFF, Level + 1);
                return _Directory;
            }
        }

        internal ResourceDirEntry(ResourceDir owner, RESOURCE_DIRECTORY_ENTRY raw, int level)
        {
            Owner = owner;
            Raw = raw;
            Level = level;
            // Named entries read their name right away, so a name offset outside the table throws
            // from the constructor.
            if (!IsIdEntry)
                Name = owner.ReadName(raw.NameOrId & 0x7FFFFFFF);
        }

        public void LoadData()
        {
            // Data stays null until this call, so Leafs yields only the leaves loaded beforehand.
            if (!IsDirectory && Data == null)
                Data = Owner.ReadData(Raw.OffsetToData);
        }

        /// <summary>
        /// Ids 13, 15 and 18 have no entry and resolve to "unknown".
        /// </summary>
        private static readonly Dictionary<uint, string> StandardTypes = new()
        {
            {1, "Cursor"}, {2, "Bitmap"}, {3, "Icon"}, {4, "Menu"}, {5, "Dialog"}, {6, "String"}, {7, "FontDir"},
            {8, "Font"}, {9, "Accelerator"}, {10, "RCData"}, {11, "MessageTable"}, {12, "GroupCursor"},
            {14, "GroupIcon"}, {16, "Version"}, {17, "DlgInclude"}, {19, "PlugPlay"}, {20, "VXD"},
            {21, "AniCursor"}, {22, "AniIcon"}, {23, "HTML"}, {24, "Manifest"},
        };
    }

    public class ResourceDir
    {
        private readonly PEFile PE;
        /// <summary>
        /// File offset where the resource table starts; Size is that table's length in bytes and
        /// bounds every read.
        /// </summary>
        private readonly long RootOffset;
        private readonly uint Size;
        public readonly RESOURCE_DIRECTORY_TABLE Header;
        public readonly List<ResourceDirEntry> Entries = new();

        /// <summary>level: 0 for the root (resource types), deeper for names and languages.</summary>
        public ResourceDir(PEFile pe, long rootOffset, long dirOffset, uint size, RESOURCE_DIRECTORY_TABLE header, int level = 0)
        {
            PE = pe;
            RootOffset = rootOffset;
            Size = size;
            Header = header;
            // Named entries come first and id entries after them, in one contiguous array after
            // the header.
            var count = header.NumberOfNameEntries + header.NumberOfIdEntries;
            var first = dirOffset + Marshal.SizeOf<RESOURCE_DIRECTORY_TABLE>();
            var raws = new List<RESOURCE_DIRECTORY_ENTRY>();
            // Subtracting rootOffset turns the file offset back into a table-relative one for the
            // bounds check.
            using (var reader = Open(first - rootOffset, count * Marshal.SizeOf<RESOURCE_DIRECTORY_ENTRY>()))
                for (int i = 0; i < count; i++)
                    raws.Add(reader.ReadStruct<RESOURCE_DIRECTORY_ENTRY>());
            // Every entry carries this directory's level; its subdirectories are opened at level +
            // 1.
            Entries.AddRange(raws.Select(x => new ResourceDirEntry(this, x, level)));
        }

        /// <summary>Every leaf loaded beneath this directory.</summary>
        public IEnumerable<ResourceData> Leafs => Entries.SelectMany(x => x.Directory?.Leafs ?? (x.Data == null ? Enumerable.Empty<ResourceData>() : new[] { x.Data }));

        /// <summary>
        /// E.g. with Size 0x400, a 16-byte read at 0x3F8 throws, because 0x3F8 + 0x10 = 0x408 is
        /// past the end.
        /// </summary>
        private BinaryReader Open(long relOffset, long size)
        {
            if (relOffset < 0 || relOffset + size > Size)
                throw new InvalidDataException("Resource entry outside the resource table");
            return new BinaryReader(PE.GetBuffer(RootOffset + relOffset, size));
        }

        internal ResourceDir OpenSubdirectory(uint relOffset, int level)
        {
            RESOURCE_DIRECTORY_TABLE hdr;
            using (var reader = Open(relOffset, Marshal.SizeOf<RESOURCE_DIRECTORY_TABLE>()))
                hdr = reader.ReadStruct<RESOURCE_DIRECTORY_TABLE>();
            // Shares the root offset and size, so deeper levels are checked against the same table
            // bounds.
            return new ResourceDir(PE, RootOffset, RootOffset + relOffset, Size, hdr, level);
        }

        internal string ReadName(uint relOffset)
        {
            using (var reader = Open(relOffset, 2))
            {
                // The name is a count of UTF-16 units with no terminator after them; e.g. a count
                // of 3 reads 6 bytes.
                var len = reader.ReadUInt16();
                using (var chars = Open(relOffset + 2, len * 2))
                    return Encoding.Unicode.GetString(chars.ReadBytes(len * 2));
            }
        }

        internal ResourceData ReadData(uint relOffset)
        {
            using (var reader = Open(relOffset, Marshal.SizeOf<ResourceData>()))
                return reader.ReadStruct<ResourceData>();
        }
    }
}
