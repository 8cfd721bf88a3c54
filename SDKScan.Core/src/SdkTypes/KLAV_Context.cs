using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace SDKScan.Core.SdkTypes;

/// <summary>
/// An opaque, fixed-size buffer owned by the engine; only its size and address matter here.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public unsafe struct KLAV_Context
{
    public u slot;

    [UnsafeValueType]
    [StructLayout(LayoutKind.Sequential, Size = sizeof(ulong) * 4096)]
    public struct u
    {
        public ulong FixedElementField;
    }
}
