using System.Runtime.InteropServices;

namespace SDKScan.Core.SdkTypes;

/// <summary>
/// Pack = 1 with four pointers and a uint gives 36 bytes on 64-bit, with no trailing padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct KAV_load_params
{
    public sbyte* mft_name;    // Signature library resource name
    public sbyte* kdl_name;    // Signature library data name
    public sbyte* cache_dir;   // Cache directory name
    public sbyte* temp_dir;    // Temporary directory name
    /// <summary>
    /// Zero selects no loading strategy.
    /// </summary>
    public uint flags;         // Flags (0 - no loading strategies)
}
