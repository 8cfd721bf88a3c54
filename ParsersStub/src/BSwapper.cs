/*
 * Converts integers between the data's declared byte order and the host's. The constructor
 * compares the two orders once. Each Bswap overload then reverses the bytes only when the orders
 * differ, using the static MSBtoLSB reversals.
 */
using System;

namespace ParsersStub
{
	public class BSwapper
	{
		public readonly bool IsHostBigEndian;
		public readonly bool IsBe;
		public readonly bool NeedSwap;

		public BSwapper(bool isDataBE)
		{
			IsBe = isDataBE;
			IsHostBigEndian = !BitConverter.IsLittleEndian;
			// Big-endian data on a little-endian host needs a swap, and so does the opposite case;
			// matching orders pass values through unchanged.
			NeedSwap = isDataBE != IsHostBigEndian;
		}

		public ushort Bswap(ushort x) => NeedSwap ? MSBtoLSB(x) : x;
		public uint Bswap(uint x) => NeedSwap ? MSBtoLSB(x) : x;
		public ulong Bswap(ulong x) => NeedSwap ? MSBtoLSB(x) : x;

		public static ushort MSBtoLSB(ushort res) => unchecked((ushort)((res & 0xFF) << 8 | (res & 0xFF00) >> 8));
		public static uint MSBtoLSB(uint res) => (res & 0xFF) << 24 | (res & 0xFF00) << 8 | (res & 0xFF0000) >> 8 | unchecked((res & 0xFF000000) >> 24);
		/// <summary>
		/// Each byte moves to its mirrored position, so 0x0102030405060708 becomes
		/// 0x0807060504030201.
		/// </summary>
		public static ulong MSBtoLSB(ulong res) => (res & 0xFF0000) << 24 | (res & 0xFF000000) << 8 | (res & 0xFF00000000) >> 8 | (res & 0xFF0000000000) >> 24 | (res & 0xFF) << 56 | (res & 0xFF00) << 40 | (res & 0xFF0000000000_00) >> 40 | unchecked((res & 0xFF000000_00000000) >> 56);
	}
}
