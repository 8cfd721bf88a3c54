using System.Runtime.InteropServices;

namespace SDKScan.Core.SdkTypes;

/// <summary>
/// Seven uints in this order make 28 bytes; reordering breaks the native layout.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct kav_scan_settings_t
{
	// enum kav_scan_mode
	public uint scan_mode;
	// enum KLAV_OBJECT_TYPE
	public uint object_types;
	// enum kav_heuristic_mode
	public uint detect_mode;
	// Bitmask of kav_packer_flags
	public uint packer_flags;
	// Bitmask of kav_heur_flags
	public uint heur_flags;
	public uint heur_level_exe;
	public uint heur_level_script;
}
