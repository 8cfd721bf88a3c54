/*
 * Detects the file type from its headers. TryLoad reads the DOS header; when it is valid, it
 * follows e_lfanew to look for the PE signature and reads the optional-header magic to choose 32-
 * or 64-bit. It then rewinds the stream and returns a PEFile, a plain MZFile when only the DOS
 * header is valid, or null when neither matches. LoadFromStream hides the base method only to
 * narrow its result to MZFile.
 */
using ParsersStub;
using PEInspector.Structs;
using System.IO;
using System.Runtime.InteropServices;

namespace PEInspector
{
    public class PEParser : FormatParser
    {
        public new MZFile LoadFromStream(Stream file, bool leaveOpen) => base.LoadFromStream(file, leaveOpen) as MZFile;

        protected override MZFile TryLoad(BinaryReader reader, bool leaveOpen)
        {
            bool isMz = false, isPe = false, is64 = false;

            // Files no larger than the DOS header are rejected before any read.
            if (reader.BaseStream.Length <= Marshal.SizeOf<IMAGE_DOS_HEADER>())
                return null; //file too small

            if (reader.BaseStream.Seek(0, SeekOrigin.Begin) != 0)
                throw new IOException();

            var dos = reader.ReadStruct<IMAGE_DOS_HEADER>();
            if (dos.IsValid)
            {
                isMz = true;
                // The uint cast makes a negative e_lfanew huge so it fails the length check, and
                // +4 requires the whole signature to fit. Example: e_lfanew 0x80 needs at least
                // 0x84 bytes.
                if ((uint)dos.e_lfanew + 4L <= reader.BaseStream.Length && reader.BaseStream.Seek(dos.e_lfanew, SeekOrigin.Begin) == dos.e_lfanew)
                {
                    if (reader.ReadUInt32() == 0x00004550 /*PE\0\0*/)
                    {
                        // The magic is the first field of the optional header, which starts at the
                        // same offset in both NT header variants.
                        long posOHdr = dos.e_lfanew + Marshal.OffsetOf<IMAGE_NT_HEADERS32>(nameof(IMAGE_NT_HEADERS32.OptionalHeader)).ToInt64();
                        if (reader.BaseStream.Seek(posOHdr, SeekOrigin.Begin) != posOHdr)
                            throw new IOException();

                        var magic = (MagicType)reader.ReadUInt16();

                        isPe = true;
                        switch (magic)
                        {
                            case MagicType.IMAGE_NT_OPTIONAL_HDR32_MAGIC:
                                is64 = false; break;
                            case MagicType.IMAGE_NT_OPTIONAL_HDR64_MAGIC:
                                is64 = true; break;
                            default:
                                // An unknown magic makes the file count as MZ only.
                                isPe = false; break;
                        }
                    }
                }
            }

            _ = reader.BaseStream.Seek(0, SeekOrigin.Begin); // ok if file too small

            if (!isPe)
            {
                if (!isMz)
                    return null;
                return new MZFile(reader.BaseStream, dos, leaveOpen);
            }

            return new PEFile(reader.BaseStream, is64, dos, leaveOpen);
        }
    }
}
