/*
 * Enumerations typed over raw PE header fields, so marshaled headers show machine, flags and
 * subsystem by name. The [Flags] types are bit sets whose members combine; the others hold a
 * single value. A value with no listed member stays a plain number.
 */
using System;

namespace PEInspector.Structs
{
    /// <summary>
    /// Decides whether the 32-bit or the 64-bit optional header layout follows.
    /// </summary>
    public enum MagicType : ushort
    {
        IMAGE_NT_OPTIONAL_HDR32_MAGIC = 0x10b,
        IMAGE_NT_OPTIONAL_HDR64_MAGIC = 0x20b,
    }

    /// <summary>
    /// Machine field of the file header; Unknown, 0x0000, means the file applies to any machine.
    /// </summary>
    public enum MachineType : ushort
    {
        Unknown = 0x0000,
        I386 = 0x014c,
        R4000 = 0x0166,
        WCEMIPSV2 = 0x0169,
        SH3 = 0x01a2,
        SH4 = 0x01a6,
        ARM = 0x01c0,
        Thumb = 0x01c2,
        ARMNT = 0x01c4,
        PowerPC = 0x01f0,
        IA64 = 0x0200,
        EBC = 0x0ebc,
        RISCV32 = 0x5032,
        RISCV64 = 0x5064,
        AMD64 = 0x8664,
        M32R = 0x9041,
        ARM64 = 0xaa64,
    }

    /// <summary>
    /// Characteristics of the file header; Dll set marks a library rather than a program.
    /// </summary>
    [Flags]
    public enum ImageFlags : ushort
    {
        RelocsStripped = 0x0001,
        ExecutableImage = 0x0002,
        LineNumsStripped = 0x0004,
        LocalSymsStripped = 0x0008,
        AggressiveWsTrim = 0x0010,
        LargeAddressAware = 0x0020,
        BytesReversedLo = 0x0080,
        Machine32Bit = 0x0100,
        DebugStripped = 0x0200,
        RemovableRunFromSwap = 0x0400,
        NetRunFromSwap = 0x0800,
        System = 0x1000,
        Dll = 0x2000,
        UpSystemOnly = 0x4000,
        BytesReversedHi = 0x8000,
    }

    /// <summary>
    /// Subsystem field of the optional header; gaps in the numbering are values with no member
    /// here.
    /// </summary>
    public enum SubSystemType : ushort
    {
        Unknown = 0,
        Native = 1,
        WindowsGui = 2,
        WindowsCui = 3,
        Os2Cui = 5,
        PosixCui = 7,
        WindowsCeGui = 9,
        EfiApplication = 10,
        EfiBootServiceDriver = 11,
        EfiRuntimeDriver = 12,
        EfiRom = 13,
        Xbox = 14,
        WindowsBootApplication = 16,
    }

    /// <summary>
    /// DLL characteristics of the optional header, shared by the 32-bit and 64-bit layouts.
    /// </summary>
    [Flags]
    public enum DllCharacteristicsType : ushort
    {
        HighEntropyVa = 0x0020,
        DynamicBase = 0x0040,
        ForceIntegrity = 0x0080,
        NxCompat = 0x0100,
        NoIsolation = 0x0200,
        NoSeh = 0x0400,
        NoBind = 0x0800,
        AppContainer = 0x1000,
        WdmDriver = 0x2000,
        GuardCf = 0x4000,
        TerminalServerAware = 0x8000,
    }

    /// <summary>Section characteristics; the memory access flags are the top four bits.</summary>
    [Flags]
    public enum DataSectionFlags : uint
    {
        /// <summary>
        /// The section alignment code in bits 20 to 23 has no member here, so with a Flags enum a
        /// value holding it formats as one plain number.
        /// </summary>
        TypeNoPad = 0x00000008,
        ContentCode = 0x00000020,
        ContentInitializedData = 0x00000040,
        ContentUninitializedData = 0x00000080,
        LinkOther = 0x00000100,
        LinkInfo = 0x00000200,
        LinkRemove = 0x00000800,
        LinkComdat = 0x00001000,
        GpRelative = 0x00008000,
        /// <summary>
        /// Set when a section's relocation count overflows 16 bits; the real count is then held in
        /// the first relocation.
        /// </summary>
        LinkExtendedRelocationOverflow = 0x01000000,
        MemoryDiscardable = 0x02000000,
        MemoryNotCached = 0x04000000,
        MemoryNotPaged = 0x08000000,
        MemoryShared = 0x10000000,
        MemoryExecute = 0x20000000,
        MemoryRead = 0x40000000,
        MemoryWrite = 0x80000000,
    }
}
