/*
 * Exposes a window of absolute positions in another stream, from Bounds.offset to Bounds.barrier,
 * as a read-only stream whose reads and seeks stay inside it. Push narrows the window relative to
 * the current position and saves the previous window on a stack, and Pop restores it, so the two
 * calls must pair. The class tracks its own copy of the underlying position. It re-seeks before
 * each access, which keeps it correct when other users move the shared stream between calls.
 */
using System;
using System.Collections.Generic;

namespace ParsersStub
{
	public class BarrierStream : System.IO.Stream
	{
		public struct Barrier
		{
			public long offset;
			public long barrier;

			public Barrier(long o, long b)
			{
				offset = o;
				barrier = b;
			}
		}

		public Barrier Bounds { get; private set; }

		private Stack<Barrier> Barriers;

		private readonly System.IO.Stream underlyingStream;
		/// <summary>
		/// Absolute position in the underlying stream that this view believes it is at; SyncPos
		/// restores it if the stream was moved.
		/// </summary>
		private long UnderlyingPosition;

		public BarrierStream(System.IO.Stream underlying, long relativeBarrier)
		{
			underlyingStream = underlying;
			Barriers = new Stack<Barrier>();
			UnderlyingPosition = underlyingStream.Position;
			Bounds = new Barrier(UnderlyingPosition, UnderlyingPosition + relativeBarrier);
		}

		public void MoveBounds(long newOffs, long newBarrier)
		{
			Bounds = new Barrier(newOffs, newBarrier);
		}

		public void Push(long relativeStart, long relativeBarrier)
		{
			if (relativeStart > relativeBarrier)
				throw new Exception("Barrier start after end");
			// Both arguments are relative to the current position, which this check synchronises.
			// For example, at absolute 100, Push(4, 20) makes the window 104..120, and that range
			// must fit inside the current window.
			if (SyncPos() + relativeStart < Bounds.offset)
				throw new Exception("Barrier start before previous start");
			if (UnderlyingPosition + relativeBarrier > Bounds.barrier)
				throw new Exception("Barrier exceeds previos value");
			
			Barriers.Push(Bounds);
			Bounds = new Barrier(UnderlyingPosition + relativeStart, UnderlyingPosition + relativeBarrier);
		}

		public void Pop()
		{
			Bounds = Barriers.Pop();
		}

		#region Overrides
		public override bool CanRead => underlyingStream.CanRead;
		public override bool CanSeek => underlyingStream.CanSeek;
		public override bool CanWrite => false;
		public override long Length => Bounds.barrier - Bounds.offset;

		public override long Position {
			get {
				// Positions at or before the window start report as 0; later ones are relative to
				// the start.
				if (SyncPos() <= Bounds.offset)
					return 0;
				return UnderlyingPosition - Bounds.offset;
			}
			set {
				// A value past Length lands on the barrier, so with Length 10 a value of 15 seeks
				// to Bounds.barrier.
				underlyingStream.Position = UnderlyingPosition = value > Length ? Bounds.barrier : Bounds.offset + value;
			}
		}

		public override void Flush() => throw new NotImplementedException();

		private long SyncPos()
		{
			// Seeks back to the tracked position only if the underlying stream was moved, then
			// returns that absolute position.
			if (underlyingStream.Position != UnderlyingPosition)
				UnderlyingPosition = underlyingStream.Seek(UnderlyingPosition, System.IO.SeekOrigin.Begin);
			return UnderlyingPosition;
		}

		public override int ReadByte()
		{
			if (SyncPos() + 1 > Bounds.barrier)
				return -1;
			int res = underlyingStream.ReadByte();
			UnderlyingPosition = underlyingStream.Position;
			return res;
		}

		public override int Read(byte[] buffer, int offs, int count)
		{
			long syncPos = SyncPos();
			// Shortens count so the read stops at the barrier. For example, at 118 with a barrier
			// of 120, a request for 10 bytes reads at most 2.
			if (syncPos + count > Bounds.barrier)
				count = (int)(Bounds.barrier - syncPos);
			int res = underlyingStream.Read(buffer, offs, count);
			UnderlyingPosition = underlyingStream.Position;
			return res;
		}

		public override long Seek(long offs, System.IO.SeekOrigin origin)
		{
			long newPos;
			switch (origin) {
			case System.IO.SeekOrigin.Begin:
				newPos = Bounds.offset + offs;
				break;
			case System.IO.SeekOrigin.Current:
				newPos = SyncPos() + offs;
				break;
			case System.IO.SeekOrigin.End:
				newPos = Bounds.barrier + offs;
				break;
			default:
				throw new Exception("Bad seek origin");
			}
			// The target is clamped into the window, and the result is relative to the window
			// start.
			if (newPos < Bounds.offset)
				newPos = Bounds.offset;
			else if (newPos > Bounds.barrier)
				newPos = Bounds.barrier;

			UnderlyingPosition = underlyingStream.Seek(newPos, System.IO.SeekOrigin.Begin);
			return UnderlyingPosition - Bounds.offset;
		}

		public override void SetLength(long value) => throw new NotImplementedException();

		public override void Write(byte[] buffer, int offset, int count) => throw new NotImplementedException();
		#endregion
	}
}
