/*
 * Mirrors a native properties object through one pointer-sized first field.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security;

namespace SDKScan.Core.SdkTypes;

public unsafe struct KLAV_Properties
{
    public void* vftable;
}
