/*
 * Wraps a stream in a BinaryReader and hands out bounded read-only views of it through GetBuffer.
 * Subclasses override Load, which FormatParser runs after building the file, to parse the
 * contents.
 */
using System;
using System.IO;

namespace ParsersStub
{
	public class ParsedFile : IDisposable
	{
		protected readonly BinaryReader Reader;

		public long FileSize => Reader.BaseStream.Length;

		public ParsedFile(Stream file, bool leaveOpen) => Reader = new BinaryReader(file, System.Text.Encoding.UTF8, leaveOpen);

		public Stream GetBuffer() => GetBuffer(0, FileSize);

		public Stream GetBuffer(long offset, long size)
		{
			// An offset past the end yields null, and a size running past the end is cut. For
			// example, FileSize 100, offset 90 and size 20 give a 10-byte view.
			if (offset < 0 || offset > FileSize)
				return null;
			if (offset + size > FileSize)
				size = FileSize - offset;
			if (Reader.BaseStream.Seek(offset, SeekOrigin.Begin) != offset)
				throw new IOException("Failed to seek for buffer");
			// The view shares the reader's stream and starts at the position just sought.
			return new BarrierStream(Reader.BaseStream, size);
		}

		protected virtual void Load()
		{
		}
		
		internal void PerformLoad() => Load();

		public virtual void Close()
		{
			Reader.Close();
		}

		#region IDisposable Support
		private bool disposedValue;

		protected virtual void Dispose(bool disposing)
		{
			// Close runs only on explicit disposal; the reader is disposed either way, and only
			// once.
			if (!disposedValue) {
				if (disposing)
					Close();
				Reader.Dispose();
				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}
		#endregion

		public override string ToString() => $"Raw file, {FileSize} bytes";
	}
}
