/*
 * Reads fixed-layout structs from a BinaryReader and cuts zero-terminated byte strings. ReadStruct
 * reads Marshal.SizeOf bytes, pins the array and converts it with PtrToStructure. ReadStructFast
 * reads into a pooled buffer and reinterprets the bytes in place, which only works for unmanaged
 * types. Both throw IOException when fewer bytes than the struct size arrive.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Buffers;

namespace ParsersStub
{
	public static class BinaryReaderExt
	{
		public static T ReadStruct<T>(this BinaryReader thiz) => thiz.ReadBytes(Marshal.SizeOf(typeof(T))) is var arr && arr.Length >= Marshal.SizeOf(typeof(T)) ? Unmarshall<T>(arr) : throw new IOException("Failed reading struct");

		public static T Unmarshall<T>(byte[] bytes)
		{
			T value;
			var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			try {
				value = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
			} finally {
				handle.Free();
			}
			return value;
		}

		public static T ReadStructFast<T>(this BinaryReader thiz) where T : unmanaged
		{
			T result;
			var size = Marshal.SizeOf(typeof(T));
			// A rented array may be longer than size, so only its first size bytes are used; the
			// finally block returns it to the pool even when the read throws.
			var arr = ArrayPool<byte>.Shared.Rent(size);
			try {
				var span = arr.AsSpan(0, size);
				if (thiz.Read(span) < size)
					throw new IOException("Failed reading struct");
				result = UnmarshallFast<T>(span);
			} finally {
				ArrayPool<byte>.Shared.Return(arr);
			}
			return result;
		}

		public static T UnmarshallFast<T>(Span<byte> bytes) where T : unmanaged => System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(bytes)[0];

		public static byte[] GetStrBytes(byte[] name)
		{
			// Copies the bytes up to the first zero, or the whole input if it contains no zero.
			int eos = 0;
			while (eos < name.Length && name[eos] != 0) eos++;
			var res = new byte[eos];
			Array.Copy(name, 0, res, 0, eos);
			return res;
		}

		public static byte[] GetStrBytes(Span<byte> name)
		{
			int eos = 0;
			while (eos < name.Length && name[eos] != 0) eos++;
			return name[..eos].ToArray();
		}
	}
}
