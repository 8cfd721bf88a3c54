/*
 * Declares a struct whose only field is a pointer-sized table address; with Pack=1 its size equals
 * the pointer size.
 */
using System.Security;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SDKScan.Core.Native;

[StructLayout(LayoutKind.Sequential, Pack=1)]
internal unsafe struct FakeObjectVftable
{
	public nint vftable;
};
