/*
 * Reserves a packed block of 4096 unsigned 64-bit slots, 4096 × 8 = 32,768 bytes, whose contents
 * this code never names.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace SDKScan.Core.SdkTypes;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct KLAV_Context
{
    public fixed ulong slot[4096];
}
