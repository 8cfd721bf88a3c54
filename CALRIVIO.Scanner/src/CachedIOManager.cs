/*
 * Hands out temporary streams that start in memory and move to a self-deleting temporary file once
 * they would grow past the memory limit. The manager keeps every stream it creates and disposes
 * them all when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CachedIO
{
    /// <summary>
    /// Makes the engine's temporary streams: each is held in memory until it would grow past the
    /// limit, then moves to a temporary file that is deleted on close.
    /// </summary>
    public class CachedIOManager : IDisposable
    {
        public readonly int MemLimit;
        /// <summary>
        /// Kept so Dispose can close every stream. The lock guards against CreateTempIo running on
        /// several threads at once.
        /// </summary>
        private readonly List<Stream> Streams = new List<Stream>();

        public CachedIOManager(int memLimit)
        {
            MemLimit = memLimit;
        }

        public Stream CreateTempIo()
        {
            var s = new CachedStream(MemLimit);
            lock (Streams)
                Streams.Add(s);
            return s;
        }

        public void Dispose()
        {
            lock (Streams)
            {
                foreach (var s in Streams)
                    s.Dispose();
                Streams.Clear();
            }
        }
    }

    internal sealed class CachedStream : Stream
    {
        private readonly int Limit;
        private Stream Inner = new MemoryStream();

        public CachedStream(int limit)
        {
            Limit = limit;
        }

        public bool InMemory => Inner is MemoryStream;

        /// <summary>
        /// For example, with a limit of 1024, a write of 100 bytes at position 1000 needs 1100
        /// bytes and moves the data to a file. The content is copied from the start and the
        /// position restored. A stream that has moved to a file never returns to memory.
        /// </summary>
        private void Reserve(long length)
        {
            if (!InMemory || length <= Limit)
                return;
            // The file is deleted when it is closed, so nothing is left behind when the stream is
            // disposed.
            var file = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
            var pos = Inner.Position;
            Inner.Position = 0;
            Inner.CopyTo(file);
            file.Position = pos;
            Inner.Dispose();
            Inner = file;
        }

        public override bool CanRead => Inner.CanRead;
        public override bool CanSeek => Inner.CanSeek;
        public override bool CanWrite => Inner.CanWrite;
        public override long Length => Inner.Length;
        public override long Position { get => Inner.Position; set => Inner.Position = value; }
        public override void Flush() => Inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => Inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => Inner.Seek(offset, origin);

        public override void SetLength(long value)
        {
            // Spills before growing, so even a length set without writing can move the data to a
            // file.
            Reserve(value);
            Inner.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The check uses the end of this write, not the current length.
            Reserve(Position + count);
            Inner.Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the inner file stream also deletes the temporary file.
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
