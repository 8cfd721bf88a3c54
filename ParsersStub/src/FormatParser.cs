/*
 * Base for format parsers. LoadFromStream rejects empty streams, lets the subclass's TryLoad build
 * a ParsedFile, then runs that file's Load step. A null stream returns null. If TryLoad throws or
 * returns null, the input stream is disposed unless leaveOpen is set.
 */
using System;
using System.IO;
using System.Text;

namespace ParsersStub;

public abstract class FormatParser : IDisposable
{
	public ParsedFile LoadFromStream(Stream file, bool leaveOpen)
	{
		if (file == null)
			return null;
		ParsedFile result;
		try {
			// The temporary reader leaves the stream open, so disposing it here does not close the
			// input.
			using var reader = new BinaryReader(file, Encoding.UTF8, true);
			if (reader.BaseStream.Length <= 0)
				throw new Exception("File is empty");
			result = TryLoad(reader, leaveOpen);
		} catch {
			if (!leaveOpen)
				file.Dispose();
			throw;
		}
		if (result == null) {
			if (!leaveOpen)
				file.Dispose();
		} else
			result.PerformLoad();
		return result;
	}

	protected abstract ParsedFile TryLoad(BinaryReader reader, bool leaveOpen);

	protected virtual void Dispose(bool disposing)
	{
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
}
