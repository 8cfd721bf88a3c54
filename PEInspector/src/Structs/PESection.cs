/*
 * Holds one section header's placement and converts between RVAs and file offsets inside that
 * section. Both conversions return -1 for an address outside the section, so a caller can try each
 * section in turn.
 */
using System.Text;
using ParsersStub;

namespace PEInspector.Structs
{
    public class PESection
    {
        public readonly PEFile PE;
        public readonly string Name;
        public readonly uint VirtualAddress;
        public readonly uint VirtualSize;
        public readonly uint PointerToRawData;
        public readonly uint SizeOfRawData;
        public readonly DataSectionFlags Characteristics;

        public PESection(PEFile pe, IMAGE_SECTION_HEADER h)
        {
            PE = pe;
            Name = Encoding.UTF8.GetString(BinaryReaderExt.GetStrBytes(h.Name));
            VirtualAddress = h.VirtualAddress;
            VirtualSize = h.VirtualSize;
            PointerToRawData = h.PointerToRawData;
            SizeOfRawData = h.SizeOfRawData;
            Characteristics = h.Characteristics;
        }

        /// <summary>
        /// The bound uses VirtualSize and is widened to ulong so the sum cannot wrap; e.g. VA
        /// 0x1000 with size 0x200 covers 0x1000 to 0x11FF.
        /// </summary>
        public bool RVAInSection(ulong rva) => rva >= VirtualAddress && rva < (ulong)VirtualAddress + VirtualSize;

        public bool FileOffsetInSection(ulong offset) => offset >= PointerToRawData && offset < (ulong)PointerToRawData + SizeOfRawData;

        /// <summary>
        /// E.g. VirtualAddress 0x1000 with PointerToRawData 0x400 maps RVA 0x1010 to file offset
        /// 0x410.
        /// </summary>
        public long RVAToFileOffset(ulong rva) => RVAInSection(rva) ? (long)(rva - VirtualAddress + PointerToRawData) : -1;

        public long FileOffsetToRVA(ulong offset) => FileOffsetInSection(offset) ? (long)(offset - PointerToRawData + VirtualAddress) : -1;

        public override string ToString() => Name;
    }
}
