/*
 * Packed with no padding: a 32-bit record count and six 16-bit date and time fields, 4 + 12 = 16
 * bytes.
 */
using System.Runtime.InteropServices;

namespace SDKScan.Core.SdkTypes;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct kav_base_info_t
{
    public uint record_count;
    public ushort update_year;
    public ushort update_month;
    public ushort update_day;
    public ushort update_hour;
    public ushort update_min;
    public ushort update_sec;
}
