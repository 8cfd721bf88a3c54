/*
 * Mirrors the on-disk PE headers as packed structs, so they can be read byte for byte from a file.
 * Pack = 1 keeps each field offset equal to the file layout. The fixed arrays are marshaled by
 * value, so each struct's marshaled size equals its record size in the file. The 32-bit optional
 * header differs from the 64-bit one in BaseOfData and in the width of ImageBase and of the stack
 * and heap sizes. FromHeader32 widens a 32-bit header so later code can work on one layout.
 */
using System.Runtime.InteropServices;

namespace PEInspector.Structs
{
    /// <summary>
    /// 64 bytes at file offset 0; only e_magic and e_lfanew lead to the NT headers, and the other
    /// fields describe the DOS stub.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IMAGE_DOS_HEADER
    {
        public ushort e_magic;
        public ushort e_cblp;
        public ushort e_cp;
        public ushort e_crlc;
        public ushort e_cparhdr;
        public ushort e_minalloc;
        public ushort e_maxalloc;
        public ushort e_ss;
        public ushort e_sp;
        public ushort e_csum;
        public ushort e_ip;
        public ushort e_cs;
        public ushort e_lfarlc;
        public ushort e_ovno;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public ushort[] e_res1;
        public ushort e_oemid;
        public ushort e_oeminfo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public ushort[] e_res2;
        /// <summary>
        /// File offset of the NT headers' signature; it sits at byte 60 of this header, after 30
        /// words.
        /// </summary>
        public int e_lfanew;

        public bool IsValid => e_magic == 0x5A4D; // "MZ"
    }

    /// <summary>
    /// 20 bytes, directly after the 4-byte NT signature.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IMAGE_FILE_HEADER
    {
        public MachineType Machine;
        /// <summary>
        /// Number of 40-byte section headers in the section table.
        /// </summary>
        public ushort NumberOfSections;
        public uint TimeDateStamp;
        public uint PointerToSymbolTable;
        public uint NumberOfSymbols;
        /// <summary>
        /// The section table starts this many bytes after the file header, so a file with fewer
        /// directories has a shorter header than this struct.
        /// </summary>
        public ushort SizeOfOptionalHeader;
        public ImageFlags Characteristics;
    }

    /// <summary>
    /// An RVA and a byte size; a directory whose size is zero is absent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IMAGE_DATA_DIRECTORY
    {
        public uint VirtualAddress;
        public uint Size;
    }

    /// <summary>
    /// 224 bytes when all 16 directories are present; only the first NumberOfRvaAndSizes of them
    /// exist in the file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IMAGE_OPTIONAL_HEADER32
    {
        public MagicType Magic;
        public byte MajorLinkerVersion;
        public byte MinorLinkerVersion;
        public uint SizeOfCode;
        public uint SizeOfInitializedData;
        public uint SizeOfUninitializedData;
        public uint AddressOfEntryPoint;
        public uint BaseOfCode;
        public uint BaseOfData;
        /// <summary>
        /// Preferred load address; RVAs are offsets from it.
        /// </summary>
        public uint ImageBase;
        /// <summary>
        /// Sections start at multiples of SectionAlignment in memory and of FileAlignment in the
        /// file, which is why RVA and file offset differ by section.
        /// </summary>
        public uint SectionAlignment;
        public uint FileAlignment;
        public ushort MajorOperatingSystemVersion;
        public ushort MinorOperatingSystemVersion;
        public ushort MajorImageVersion;
        public ushort MinorImageVersion;
        public ushort MajorSubsystemVersion;
        public ushort MinorSubsystemVersion;
        public uint Win32VersionValue;
        public uint SizeOfImage;
        public uint SizeOfHeaders;
        public uint CheckSum;
        public SubSystemType Subsystem;
        public DllCharacteristicsType DllCharacteristics;
        public uint SizeOfStackReserve;
        public uint SizeOfStackCommit;
        public uint SizeOfHeapReserve;
        public uint SizeOfHeapCommit;
        public uint LoaderFlags;
        /// <summary>
        /// Directories at or past this count hold no valid data, even when bytes follow.
        /// </summary>
        public uint NumberOfRvaAndSizes;
        public IMAGE_DATA_DIRECTORY ExportTable;
        public IMAGE_DATA_DIRECTORY ImportTable;
        public IMAGE_DATA_DIRECTORY ResourceTable;
        public IMAGE_DATA_DIRECTORY ExceptionTable;
        /// <summary>
        /// Unlike the other directories, its VirtualAddress is a file offset, not an RVA, because
        /// certificates are not loaded into memory.
        /// </summary>
        public IMAGE_DATA_DIRECTORY CertificateTable;
        public IMAGE_DATA_DIRECTORY BaseRelocationTable;
        public IMAGE_DATA_DIRECTORY Debug;
        public IMAGE_DATA_DIRECTORY Architecture;
        public IMAGE_DATA_DIRECTORY GlobalPtr;
        public IMAGE_DATA_DIRECTORY TLSTable;
        public IMAGE_DATA_DIRECTORY LoadConfigTable;
        public IMAGE_DATA_DIRECTORY BoundImport;
        public IMAGE_DATA_DIRECTORY IAT;
        public IMAGE_DATA_DIRECTORY DelayImportDescriptor;
        public IMAGE_DATA_DIRECTORY CLRRuntimeHeader;
        public IMAGE_DATA_DIRECTORY Reserved;
    }

    /// <summary>
    /// 240 bytes with all 16 directories; BaseOfData is gone, and ImageBase and the four stack and
    /// heap sizes are 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IMAGE_OPTIONAL_HEADER64
    {
        public MagicType Magic;
        public byte MajorLinkerVersion;
        public byte MinorLinkerVersion;
        public uint SizeOfCode;
        public uint SizeOfInitializedData;
        public uint SizeOfUninitializedData;
        public uint AddressOfEntryPoint;
        public uint BaseOfCode;
        /// <summary>
        /// Takes the place of the 32-bit BaseOfData and ImageBase, so offsets match again from
        /// SectionAlignment on.
        /// </summary>
        public ulong ImageBase;
        public uint SectionAlignment;
        public uint FileAlignment;
        public ushort MajorOperatingSystemVersion;
        public ushort MinorOperatingSystemVersion;
        public ushort MajorImageVersion;
        public ushort MinorImageVersion;
        public ushort MajorSubsystemVersion;
        public ushort MinorSubsystemVersion;
        public uint Win32VersionValue;
        public uint SizeOfImage;
        public uint SizeOfHeaders;
        public uint CheckSum;
        public SubSystemType Subsystem;
        public DllCharacteristicsType DllCharacteristics;
        public ulong SizeOfStackReserve;
        public ulong SizeOfStackCommit;
        public ulong SizeOfHeapReserve;
        public ulong SizeOfHeapCommit;
        public uint LoaderFlags;
        public uint NumberOfRvaAndSizes;
        public IMAGE_DATA_DIRECTORY ExportTable;
        public IMAGE_DATA_DIRECTORY ImportTable;
        public IMAGE_DATA_DIRECTORY ResourceTable;
        public IMAGE_DATA_DIRECTORY ExceptionTable;
        public IMAGE_DATA_DIRECTORY CertificateTable;
        public IMAGE_DATA_DIRECTORY BaseRelocationTable;
        public IMAGE_DATA_DIRECTORY Debug;
        public IMAGE_DATA_DIRECTORY Architecture;
        public IMAGE_DATA_DIRECTORY GlobalPtr;
        public IMAGE_DATA_DIRECTORY TLSTable;
        public IMAGE_DATA_DIRECTORY LoadConfigTable;
        public IMAGE_DATA_DIRECTORY BoundImport;
        public IMAGE_DATA_DIRECTORY IAT;
        public IMAGE_DATA_DIRECTORY DelayImportDescriptor;
        public IMAGE_DATA_DIRECTORY CLRRuntimeHeader;
        public IMAGE_DATA_DIRECTORY Reserved;

        /// <summary>Widens a 32-bit optional header; BaseOfData has no 64-bit counterpart.</summary>
        public static IMAGE_OPTIONAL_HEADER64 FromHeader32(IMAGE_OPTIONAL_HEADER32 h) => new IMAGE_OPTIONAL_HEADER64
        {
            Magic = h.Magic, MajorLinkerVersion = h.MajorLinkerVersion, MinorLinkerVersion = h.MinorLinkerVersion,
            SizeOfCode = h.SizeOfCode, SizeOfInitializedData = h.SizeOfInitializedData, SizeOfUninitializedData = h.SizeOfUninitializedData,
            AddressOfEntryPoint = h.AddressOfEntryPoint, BaseOfCode = h.BaseOfCode, ImageBase = h.ImageBase,
            SectionAlignment = h.SectionAlignment, FileAlignment = h.FileAlignment,
            MajorOperatingSystemVersion = h.MajorOperatingSystemVersion, MinorOperatingSystemVersion = h.MinorOperatingSystemVersion,
            MajorImageVersion = h.MajorImageVersion, MinorImageVersion = h.MinorImageVersion,
            MajorSubsystemVersion = h.MajorSubsystemVersion, MinorSubsystemVersion = h.MinorSubsystemVersion,
            Win32VersionValue = h.Win32VersionValue, SizeOfImage = h.SizeOfImage, SizeOfHeaders = h.SizeOfHeaders, CheckSum = h.CheckSum,
            Subsystem = h.Subsystem, DllCharacteristics = h.DllCharacteristics,
            SizeOfStackReserve = h.SizeOfStackReserve, SizeOfStackCommit = h.SizeOfStackCommit,
            SizeOfHeapReserve = h.SizeOfHeapReserve, SizeOfHeapCommit = h.SizeOfHeapCommit,
            LoaderFlags = h.LoaderFlags, NumberOfRvaAndSizes = h.NumberOfRvaAndSizes,
            ExportTable = h.ExportTable, ImportTable = h.ImportTable, ResourceTable = h.ResourceTable,
            ExceptionTable = h.ExceptionTable, CertificateTable = h.CertificateTable, BaseRelocationTable = h.BaseRelocationTable,
            Debug = h.Debug, Architecture = h.Architecture, GlobalPtr = h.GlobalPtr, TLSTable = h.TLSTable,
            LoadConfigTable = h.LoadConfigTable, BoundImport = h.BoundImport, IAT = h.IAT,
            DelayImportDescriptor = h.DelayImportDescriptor, CLRRuntimeHeader = h.CLRRuntimeHeader, Reserved = h.Reserved,
        };
    }

    /// <summary>
    /// 248 bytes in the 32-bit layout; Signature holds the bytes "PE\0\0", which is 0x00004550 read
    /// as a little-endian uint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IMAGE_NT_HEADERS32
    {
        public uint Signature;
        public IMAGE_FILE_HEADER FileHeader;
        public IMAGE_OPTIONAL_HEADER32 OptionalHeader;
    }

    /// <summary>
    /// 40 bytes per section, in the table that follows the optional header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IMAGE_SECTION_HEADER
    {
        /// <summary>
        /// Padded with zero bytes, and without a terminator when all 8 bytes are used.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Name;
        /// <summary>
        /// Size in memory; it can exceed SizeOfRawData, and the loader fills the rest with zeros.
        /// </summary>
        public uint VirtualSize;
        public uint VirtualAddress;
        public uint SizeOfRawData;
        public uint PointerToRawData;
        public uint PointerToRelocations;
        public uint PointerToLinenumbers;
        public ushort NumberOfRelocations;
        public ushort NumberOfLinenumbers;
        public DataSectionFlags Characteristics;
    }

    /// <summary>
    /// 40 bytes; Name and the three Address fields are RVAs, and the names and name-ordinal arrays
    /// are parallel and sorted by name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IMAGE_EXPORT_DIRECTORY
    {
        public uint Characteristics;
        public uint TimeDateStamp;
        public ushort MajorVersion;
        public ushort MinorVersion;
        public uint Name;
        /// <summary>
        /// Ordinal of the first entry of AddressOfFunctions; a name-ordinal entry is an index into
        /// that array, and Base plus the index gives the export's ordinal.
        /// </summary>
        public uint Base;
        public uint NumberOfFunctions;
        public uint NumberOfNames;
        public uint AddressOfFunctions;
        public uint AddressOfNames;
        public uint AddressOfNameOrdinals;
    }

    /// <summary>
    /// 20 bytes per imported DLL; the array ends with a descriptor whose fields are all zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IMAGE_IMPORT_DESCRIPTOR
    {
        /// <summary>
        /// RVA of the lookup table of names or ordinals; FirstThunk points at the IAT, which the
        /// loader overwrites with resolved addresses.
        /// </summary>
        public uint OriginalFirstThunk;
        public uint TimeDateStamp;
        public uint ForwarderChain;
        public uint Name;
        public uint FirstThunk;
    }

    /// <summary>
    /// 16 bytes, followed at once by NumberOfNameEntries named entries and then NumberOfIdEntries
    /// id entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RESOURCE_DIRECTORY_TABLE
    {
        public uint Characteristics;
        public uint TimeDateStamp;
        public ushort MajorVersion;
        public ushort MinorVersion;
        public ushort NumberOfNameEntries;
        public ushort NumberOfIdEntries;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RESOURCE_DIRECTORY_ENTRY
    {
        /// <summary>
        /// High bit set: the low 31 bits give the offset of a name string; clear: the whole value
        /// is an id. The high bit of OffsetToData marks a subdirectory.
        /// </summary>
        public uint NameOrId;
        public uint OffsetToData;
    }

    /// <summary>
    /// 8-byte header of an attribute certificate entry; DwLength counts this header together with
    /// the certificate bytes that follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WinCertificate
    {
        public uint DwLength;
        public ushort WRevision;
        public ushort WCertificateType;
    }
}
