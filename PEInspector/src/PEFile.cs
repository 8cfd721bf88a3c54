/*
 * Parses a Portable Executable image on top of its DOS header. Load seeks to e_lfanew, reads the
 * file header and a 32- or 64-bit optional header (both stored in the 64-bit struct), then reads
 * sections, exports, imports, resources and the certificate in that order, because every later
 * step maps RVAs through the section list. Each directory step catches its own exceptions into
 * LoadingErrors so one bad directory does not stop the rest, while a header failure aborts Load
 * and leaves LoadSuccess false. Signature checking runs lazily through Sig: it hashes the file
 * minus the checksum, the certificate directory entry and the certificate data, compares that with
 * the digest embedded in the signature, checks the CMS signature, and caches a successful result.
 */
using ParsersStub;
using PEInspector.Structs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.ObjectModel;

namespace PEInspector
{
    public class PEFile : MZFile
    {
        public readonly bool Is64;
        private IMAGE_FILE_HEADER FileHeader;
        /// <summary>
        /// Holds the optional header in 64-bit form for both image kinds, so the properties below
        /// read one layout; the 32-bit BaseOfData field, which that layout lacks, is kept
        /// separately.
        /// </summary>
        private IMAGE_OPTIONAL_HEADER64 OptHeader;
        private uint BaseOfData;
        private bool Optional32;
        /// <summary>
        /// Indexed by ordinal minus the export Base, so slot o describes ordinal Base+o; stays
        /// empty unless LoadExports gets past its checks.
        /// </summary>
        private DllExport[] Exports = Array.Empty<DllExport>();
        private List<PESection> _Sections = new List<PESection>();
        private List<DllImports> Imports = new List<DllImports>();
        private WinCertificate Cert;
        /// <summary>
        /// Bytes after the certificate header, later decoded as CMS signed data; stays null when
        /// there is no certificate, which makes Sig return null.
        /// </summary>
        private byte[] CertBytes;
        /// <summary>
        /// Stream position just past the file header; the hash code finds the checksum field from
        /// it.
        /// </summary>
        private long OptionalHeaderStart;
        /// <summary>
        /// File offset of the certificate directory entry inside the optional header, which is
        /// excluded from the file hash.
        /// </summary>
        private long CertificateDirStart;
        private ResourceDir RootResource;

        public ResourceDir Resources => RootResource;
        public ReadOnlyCollection<PESection> Sections => _Sections.AsReadOnly();
        public ReadOnlyCollection<DllExport> DllExports => Array.AsReadOnly(Exports);
        public ReadOnlyCollection<DllImports> DllImports => Imports.AsReadOnly();
        /// <summary>
        /// Cache for Sig; set only after a check that produced a certificate.
        /// </summary>
        private PESigCheckResult SigRes;
        public PESigCheckResult Sig => GetSigCheck();

        //...FileHeader properties...
        public uint TimeDateStamp => FileHeader.TimeDateStamp;
        /// <summary>
        /// Counts TimeDateStamp as seconds from the Unix epoch; the resulting DateTime has
        /// Unspecified kind.
        /// </summary>
        public DateTime TimeDateStampDate => new DateTime(1970, 1, 1).AddSeconds(TimeDateStamp);
        public ImageFlags Characteristics => FileHeader.Characteristics;
        public ushort SectionsCount => FileHeader.NumberOfSections;
        public MachineType Machine => FileHeader.Machine;

        //...OptionalHeader properties...
        public uint LoaderFlags => OptHeader.LoaderFlags;
        public DllCharacteristicsType DllCharacteristics => OptHeader.DllCharacteristics;
        /// <summary>
        /// Load rejects values above 16, and each Load* step checks it before using its directory
        /// slot.
        /// </summary>
        public uint DirectoriesCount => OptHeader.NumberOfRvaAndSizes;
        public long EntryPoint => OptHeader.AddressOfEntryPoint;
        public ulong ImageBase => OptHeader.ImageBase;
        public uint SizeOfCode => OptHeader.SizeOfCode;

        public Version ImageVersion => new Version(OptHeader.MajorImageVersion, OptHeader.MinorImageVersion);
        public Version LinkerVersion => new Version(OptHeader.MajorLinkerVersion, OptHeader.MinorLinkerVersion);
        public Version OsVersion => new Version(OptHeader.MajorOperatingSystemVersion, OptHeader.MinorOperatingSystemVersion);
        public SubSystemType Subsystem => OptHeader.Subsystem;

        /// <summary>
        /// Linear scan in section-header order; returns the first section whose range holds the
        /// RVA, or null.
        /// </summary>
        public PESection SectionByRVA(ulong rva)
        {
            return _Sections.Where(x => x.RVAInSection(rva)).FirstOrDefault();
        }

        public PESection SectionByFileOffset(ulong offset)
        {
            return _Sections.Where(x => x.FileOffsetInSection(offset)).FirstOrDefault();
        }

        /// <summary>
        /// Returns -1 when no section holds the offset, otherwise the section's own mapping;
        /// RVAToFileOffset below works the same way.
        /// </summary>
        public long FileOffsetToRVA(ulong offset)
        {
            var res = SectionByFileOffset(offset);
            if (res == null)
                return -1;
            return res.FileOffsetToRVA(offset);
        }

        public long RVAToFileOffset(ulong rva)
        {
            var res = SectionByRVA(rva);
            if (res == null)
                return -1;
            return res.RVAToFileOffset(rva);
        }


        /// <summary>
        /// Stores only the bitness found by PEParser; all parsing happens in Load.
        /// </summary>
        internal PEFile(Stream file, bool is64, IMAGE_DOS_HEADER dos, bool leaveOpen)
            : base(file, dos, leaveOpen)
        {
            Is64 = is64;
        }

        protected override void Load()
        {
            try
            {
                // A seek landing anywhere else throws, and the catch below records it.
                if (Reader.BaseStream.Seek(Dos.e_lfanew, SeekOrigin.Begin) != Dos.e_lfanew)
                    throw new IOException();

                _ = Reader.ReadUInt32(); // magic PE\0\0, already checked in TryLoad
                // The file header directly follows the 4-byte signature, so it is read from the
                // current position.
                FileHeader = Reader.ReadStruct<IMAGE_FILE_HEADER>();

                OptionalHeaderStart = Reader.BaseStream.Position;
                var optHeaderSz = FileHeader.SizeOfOptionalHeader;

                if (Is64)
                {
                    // The declared SizeOfOptionalHeader must cover the whole struct; a header
                    // declaring fewer bytes aborts Load.
                    if (optHeaderSz < Marshal.SizeOf<IMAGE_OPTIONAL_HEADER64>())
                        throw new InvalidDataException("OptHeader too small");

                    OptHeader = Reader.ReadStruct<IMAGE_OPTIONAL_HEADER64>();
                    // Adds the field offset of CertificateTable within the struct to the header
                    // start, giving its position in the file.
                    CertificateDirStart = OptionalHeaderStart + Marshal.OffsetOf<IMAGE_OPTIONAL_HEADER64>(nameof(IMAGE_OPTIONAL_HEADER64.CertificateTable)).ToInt64();
                }
                else
                {
                    if (optHeaderSz < Marshal.SizeOf<IMAGE_OPTIONAL_HEADER32>())
                        throw new InvalidDataException("OptHeader too small");

                    var hdr32 = Reader.ReadStruct<IMAGE_OPTIONAL_HEADER32>();
                    BaseOfData = hdr32.BaseOfData;
                    OptHeader = IMAGE_OPTIONAL_HEADER64.FromHeader32(hdr32);
                    CertificateDirStart = OptionalHeaderStart + Marshal.OffsetOf<IMAGE_OPTIONAL_HEADER32>(nameof(IMAGE_OPTIONAL_HEADER32.CertificateTable)).ToInt64();
                }

                // The header has a fixed set of directory slots, so a larger count is treated as
                // malformed and aborts Load.
                if (DirectoriesCount > 16)
                    throw new InvalidDataException("Too many directories");

                // Reads section headers from the current position, right after the optional header
                // struct; it has no try block of its own, so a failure here aborts Load.
                LoadSections();

                LoadExports();

                LoadImports();

                LoadResources();

                LoadCertificate();

                LoadSuccess = true;
            }
            catch (Exception ex)
            {
                // Wraps any header or section failure; LoadSuccess stays false in that case.
                LoadingErrors.Add(new PEParsingException("", ex));
            }
        }

        private void LoadSections()
        {
            for (int i = 0; i < SectionsCount; i++)
            {
                var h = Reader.ReadStruct<IMAGE_SECTION_HEADER>();
                _Sections.Add(new PESection(this, h));
            }
        }

        private void LoadExports()
        {
            IMAGE_DATA_DIRECTORY exportTableInfo = OptHeader.ExportTable;
            // An export RVA inside the export directory's own range points to a forwarder string,
            // not code. Example: directory at 0x5000 with size 0x200 makes 0x5100 forwarded and
            // 0x5200 not.
            bool IsForwardedExport(uint address)
            {
                return exportTableInfo.VirtualAddress <= address && address < (exportTableInfo.VirtualAddress + exportTableInfo.Size);
            }

            // Slot 0 is the export directory.
            if (DirectoriesCount < 1 || exportTableInfo.Size == 0)
                return; //no exports

            try 
            {
                var sect = SectionByRVA(exportTableInfo.VirtualAddress);
                if (sect == null)
                    return;

                long startOffset = sect.RVAToFileOffset(OptHeader.ExportTable.VirtualAddress);
                uint maxDataSz = OptHeader.ExportTable.Size;
                // Clips the read to the section's virtual end. Example: section at 0x5000 with
                // VirtualSize 0x300 and directory at 0x5100 with Size 0x400 gives min(0x400,
                // 0x200) = 0x200 bytes.
                uint readSz = Math.Min(maxDataSz, (sect.VirtualAddress + sect.VirtualSize) - exportTableInfo.VirtualAddress);

                IMAGE_EXPORT_DIRECTORY header;

                using (var buff = GetBuffer(startOffset, readSz))
                using (var reader = new BinaryReader(buff))
                    header = reader.ReadStruct<IMAGE_EXPORT_DIRECTORY>();

                uint nFuncs = header.NumberOfFunctions;
                long funcsTableAddr = RVAToFileOffset(header.AddressOfFunctions);
                // With no names these tables are not needed; offset 0 passes TableFitsInFile
                // because the count is zero.
                long ordinalsTableAddr = header.NumberOfNames == 0 ? 0 : RVAToFileOffset(header.AddressOfNameOrdinals);
                long namesTableAddr = header.NumberOfNames == 0 ? 0 : RVAToFileOffset(header.AddressOfNames);

                // An unmapped table gives offset -1, which TableFitsInFile rejects, so the whole
                // export parse fails into LoadingErrors.
                if (!TableFitsInFile(funcsTableAddr, nFuncs, 4))
                    throw new InvalidDataException("Export address table exceeds file size");
                if (!TableFitsInFile(ordinalsTableAddr, header.NumberOfNames, 2))
                    throw new InvalidDataException("Export ordinal table exceeds file size");
                if (!TableFitsInFile(namesTableAddr, header.NumberOfNames, 4))
                    throw new InvalidDataException("Export name table exceeds file size");

                var funcs = new uint[nFuncs];
                using (var buff = GetBuffer(funcsTableAddr, nFuncs * 4))
                using (var reader = new BinaryReader(buff))
                    for (int i = 0; i < nFuncs; i++)
                        funcs[i] = reader.ReadUInt32();

                var ordinals = new ushort[header.NumberOfNames];
                using (var buff = GetBuffer(ordinalsTableAddr, header.NumberOfNames * 2))
                using (var reader = new BinaryReader(buff))
                    for (int i = 0; i < header.NumberOfNames; i++)
                        ordinals[i] = reader.ReadUInt16();

                var names = new uint[header.NumberOfNames];
                using (var buff = GetBuffer(namesTableAddr, header.NumberOfNames * 4))
                using (var reader = new BinaryReader(buff))
                    for (int i = 0; i < header.NumberOfNames; i++)
                        names[i] = reader.ReadUInt32();

                // Sized by function count; named entries are placed first and the remaining slots
                // are filled afterwards.
                Exports = new DllExport[nFuncs];

                for (int i = 0; i < header.NumberOfNames; i++)
                {
                    var o = ordinals[i];
                    // Ordinal indexes beyond the address table are skipped; if two names share an
                    // ordinal, the later name overwrites the earlier entry.
                    if (o < funcs.Length)
                    {
                        string name = null;
                        if (names[i] != 0)
                        {
                            // ReadNTString reads through the shared Reader, so it must run right
                            // after a successful SeekToVA.
                            name = SeekToVA(names[i]) ? ReadNTString() : null;
                        }
                        // The ordinal is Base plus the index, truncated to 16 bits. Example: Base
                        // 1 and index 4 give 5.
                        ushort id = (ushort)(header.Base + o);

                        uint rva = funcs[o];
                        
                        if (IsForwardedExport(rva))
                        {
                            long offset = RVAToFileOffset(rva);
                            // Forwarded entries whose RVA maps to no file offset stay null here
                            // and become nameless entries in the next loop.
                            if (offset >= 0)
                            {
                                string forwarderString = SeekToVA(rva) ? ReadNTString() : null;
                                Exports[o] = new DllExport(name, rva, id, forwarderString);
                            }
                        }
                        else
                        {
                            Exports[o] = new DllExport(name, rva, id);
                        }
                    }
                }
                // Gives every still-empty slot a nameless entry with its raw address, so the array
                // has no nulls.
                for (int i = 0; i < nFuncs; i++)
                {
                    if (Exports[i] == null)
                    {
                        Exports[i] = new DllExport(null, funcs[i], (ushort)(header.Base + i));
                    }
                }
            }
            catch (Exception ex)
            {
                LoadingErrors.Add(new PEParsingException("Failed parsing exports", ex));
            }
        }

        /// <summary>
        /// Zero entries always fit, even at offset 0 or -1. Otherwise the offset must lie within
        /// the file and count times entrySize, computed in long, must fit in the remaining bytes.
        /// Example: FileSize 1000, offset 900 and 30 four-byte entries need 120 bytes but only 100
        /// remain, so it returns false.
        /// </summary>
        private bool TableFitsInFile(long offset, long count, int entrySize)
        {
            if (count == 0)
                return true;
            return offset >= 0 && offset <= FileSize && count * entrySize <= FileSize - offset;
        }

        /// <summary>
        /// Holds per-descriptor data collected in the first pass: the DLL name RVA, the FirstThunk
        /// RVA (0 when absent), the RVA of the table walked for entries, and the section holding
        /// that table.
        /// </summary>
        struct DllImportEntry
        {
            public uint Name;
            public ulong AddressTableVa;
            public ulong DllTableAddr;
            public PESection Section;
        }

        private void LoadImports()
        {
            IMAGE_DATA_DIRECTORY importTableInfo = OptHeader.ImportTable;
            // Slot 1 is the import directory.
            if (DirectoriesCount < 2 || importTableInfo.Size == 0)
                return; //no imports

            try
            {
                var sect = SectionByRVA(importTableInfo.VirtualAddress);
                if (sect == null)
                    return;

                // Replaces the list so a repeated Load does not append duplicates.
                Imports = new List<DllImports>();

                uint readSz = Math.Min(importTableInfo.Size, (sect.VirtualAddress + sect.VirtualSize) - importTableInfo.VirtualAddress);

                long startOffset = sect.RVAToFileOffset(importTableInfo.VirtualAddress);
                // Counts whole descriptors in the clipped size; integer division drops a partial
                // trailing descriptor.
                long imgDescSize = readSz / Marshal.SizeOf<IMAGE_IMPORT_DESCRIPTOR>();

                var mods = new List<DllImportEntry>();

                using (var buff = GetBuffer(startOffset, readSz))
                using (var reader = new BinaryReader(buff))
                {
                    for (int i = 0; i < imgDescSize; i++)
                    {
                        var imgDesc = reader.ReadStruct<IMAGE_IMPORT_DESCRIPTOR>();
                        // A descriptor with a zero Name ends the list, even if more bytes remain.
                        if (imgDesc.Name == 0)
                            break;

                        ulong thunkAddr = 0; //LibraryName address
                        ulong dllTableAddr = imgDesc.OriginalFirstThunk;
                        if (imgDesc.FirstThunk != 0) //Image has Address Table
                        {
                            if (dllTableAddr == 0) //There's no Import Table. We may try to use Address table.
                                dllTableAddr = imgDesc.FirstThunk;
                            thunkAddr = imgDesc.FirstThunk;
                        }
                        
                        // Descriptors whose entry table lies in no section are dropped without an
                        // error.
                        var sectDll = dllTableAddr != 0 ? SectionByRVA(dllTableAddr) : null;
                        if (sectDll != null)
                        {
                            mods.Add(new DllImportEntry() {
                                Name = imgDesc.Name,
                                AddressTableVa = thunkAddr,
                                DllTableAddr = dllTableAddr,
                                Section = sectDll,
                            });
                        }
                    }
                }


                // A set top bit marks import by ordinal, and the mask keeps the remaining bits.
                // Example (32-bit): 0x80000010 gives ordinal 0x10.
                ulong ordFlag = Is64 ? 0x8000000000000000ul : 0x80000000;
                ulong ordMask = (ulong)(Is64 ? long.MaxValue : int.MaxValue);

                foreach (var mod in mods)
                {
                    string name = null;
                    if (SeekToVA(mod.Name))
                    {
                        name = ReadNTString();
                    }

                    long dllTblOffset = mod.Section.RVAToFileOffset(mod.DllTableAddr);

                    int step = Is64 ? 8 : 4;
                    // Bounds the table by its section's virtual end. Example: section at 0x2000
                    // with VirtualSize 0x1000 and table at 0x2F00 in a 64-bit image gives 0x100 /
                    // 8 = 32 entries.
                    int maxEntries = (int)(mod.Section.VirtualAddress + mod.Section.VirtualSize - mod.DllTableAddr) / step;

                    var thunks = new List<(int idx, ulong ord, PESection sect, ulong addr)>(); // ord - ordinal | addr
                    using (var buff = GetBuffer(dllTblOffset, maxEntries * step))
                    using (var reader = new BinaryReader(buff))
                    {
                        for (int i = 0; i < maxEntries; i++)
                        {
                            ulong value = Is64 ? reader.ReadUInt64() : reader.ReadUInt32();
                            // A zero thunk terminates the table.
                            if (value == 0)
                                break;

                            (int idx, ulong ord, PESection sect, ulong addr) entry = (i, 0, null, 0);
                            if ((value & ordFlag) != 0)
                            {
                                entry.ord = value & ordMask;
                            }
                            else
                            {
                                var nameSect = SectionByRVA(value);
                                // Name RVAs outside all sections are skipped, but idx keeps the
                                // original position, so gaps stay visible.
                                if (nameSect == null)
                                    continue;
                                entry.sect = nameSect;
                                entry.addr = value;
                            }
                            thunks.Add(entry);
                        }
                    }

                    var items = new List<Structs.DllImportEntry>();
                    foreach (var item in thunks)
                    {
                        if (item.sect == null)
                        {
                            // Ordinal imports pass the ordinal in the argument that carries the
                            // hint for named imports, with a null name.
                            items.Add(new Structs.DllImportEntry(item.idx, item.ord, null));
                            continue;
                        }

                        // A hint/name entry is a 16-bit hint followed by a NUL-terminated name;
                        // entries that cannot be reached are dropped.
                        if (SeekToVA(item.addr, item.sect))
                        {
                            ushort hint = Reader.ReadUInt16();
                            string functionName = ReadNTString();
                            items.Add(new Structs.DllImportEntry(item.idx, hint, functionName));
                        }
                    }

                    // The DLL name is null when its RVA could not be mapped.
                    var res = new DllImports(name, items, mod.AddressTableVa);
                    Imports.Add(res);
                }
            }
            catch (Exception ex)
            {
                LoadingErrors.Add(new PEParsingException("Failed parsing imports", ex));
            }
        }

        /// <summary>
        /// Maps through the given section, or looks one up, and moves the shared Reader there. It
        /// returns false when no section matches, the offset is negative, or the seek lands
        /// elsewhere.
        /// </summary>
        private bool SeekToVA(ulong rva, PESection sect = null)
        {
            if (sect == null)
                sect = SectionByRVA(rva);

            if (sect == null)
                return false;

            long offset = sect.RVAToFileOffset(rva);
            if (offset < 0)
                return false;

            if (Reader.BaseStream.Seek(offset, SeekOrigin.Begin) != offset)
                return false;

            return true;
        }

        /// <summary>
        /// Reads from the Reader's current position until a zero byte, turning each byte straight
        /// into a char with no length limit. At end of stream ReadByte throws, and the calling
        /// step's catch records it.
        /// </summary>
        private string ReadNTString()
        {
            var buff = new StringBuilder();

            byte c;
            while ((c = Reader.ReadByte()) != 0)
            {
                buff.Append((char)c);
            }

            return buff.ToString();
        }

        private void LoadResources()
        {
            IMAGE_DATA_DIRECTORY resTableInfo = OptHeader.ResourceTable;
            // Slot 2 is the resource directory.
            if (DirectoriesCount < 3 || resTableInfo.VirtualAddress == 0 || resTableInfo.Size == 0)
                return; //no resources

            try
            {
                var sect = SectionByRVA(resTableInfo.VirtualAddress);
                if (sect == null)
                    return;

                long startOffset = sect.RVAToFileOffset(resTableInfo.VirtualAddress);

                RESOURCE_DIRECTORY_TABLE hdr;
                using (var buff = GetBuffer(startOffset, resTableInfo.Size))
                using (var reader = new BinaryReader(buff))
                    hdr = reader.ReadStruct<RESOURCE_DIRECTORY_TABLE>();

                // The root directory is built from the header read out of a buffer limited to the
                // directory size.
                RootResource = new ResourceDir(this, startOffset, startOffset, resTableInfo.Size, hdr);

                // Walks three levels of the resource tree and loads data only for third-level
                // entries; root entries with a numeric ID whose resolved name is "unknown" are
                // skipped with their whole subtree.
                foreach (var drEntry in RootResource.Entries)
                {
                    if (drEntry.IsIdEntry && drEntry.NameResolved == "unknown")
                        continue;
                    var resDir1 = drEntry.Directory;
                    if (resDir1 == null)
                        continue;
                    foreach (var dr2Entry in resDir1.Entries)
                    {
                        var resDir2 = dr2Entry.Directory;
                        if (resDir2 == null)
                            continue;
                        foreach (var dr3Entry in resDir2.Entries)
                        {
                            dr3Entry.LoadData();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoadingErrors.Add(new PEParsingException("Failed parsing resources", ex));
            }
        }

        private void LoadCertificate()
        {
            IMAGE_DATA_DIRECTORY certTableInfo = OptHeader.CertificateTable;
            // Slot 4 is the certificate directory.
            if (DirectoriesCount < 5 || certTableInfo.VirtualAddress == 0 || certTableInfo.Size == 0)
                return; //as we ignore section data and we have no way to check whether certTable really points to file address

            try
            {
                // This directory's VirtualAddress is a file offset, so it is used without section
                // mapping.
                uint startOffset = certTableInfo.VirtualAddress;
                using (var buff = GetBuffer(startOffset, certTableInfo.Size))
                using (var reader = new BinaryReader(buff))
                {
                    Cert = reader.ReadStruct<WinCertificate>();
                    // DwLength covers the header plus the payload, so the header size is
                    // subtracted. Example: DwLength 4104 with an 8-byte header reads 4096 bytes.
                    CertBytes = reader.ReadBytes((int)Cert.DwLength - Marshal.SizeOf<WinCertificate>());
                }
            }
            catch (Exception ex)
            {
                LoadingErrors.Add(new PEParsingException("Failed reading certificate", ex));
            }
        }

        /// <summary>
        /// Parses one ASN.1 object from the array, with the stream limit set to its length.
        /// </summary>
        private Org.BouncyCastle.Asn1.Asn1Object ReadAsn1(byte[] data)
        {
            using (var stream = new Org.BouncyCastle.Asn1.Asn1InputStream(new MemoryStream(data, false), data.Length))
            {
                return stream.ReadObject();
            }
        }

        /// <summary>
        /// Walks ContentInfo to SignedData to its encapsulated content, takes the second element of
        /// that sequence (the digest info) and then its second element (the digest octets). Returns
        /// null at the first mismatch.
        /// </summary>
        private byte[] GetSignedHash(Org.BouncyCastle.Asn1.Cms.ContentInfo ci)
        {
            if (ci?.Content == null)
                return null;
            if (ci?.ContentType.Id != "1.2.840.113549.1.7.2" /* signedData */)
                return null;
            var sd = Org.BouncyCastle.Asn1.Cms.SignedData.GetInstance(ci.Content);
            if (sd.EncapContentInfo.ContentType.Id != "1.3.6.1.4.1.311.2.1.4" /* spcIndirectDataContext */)
                return null;
            var content = sd.EncapContentInfo.Content;
            if (content == null)
                return null;
            var hashRaw = Org.BouncyCastle.Asn1.Asn1Sequence.GetInstance(Org.BouncyCastle.Asn1.Asn1Sequence.GetInstance(content)?[1])?[1]?.ToAsn1Object();
            return Org.BouncyCastle.Asn1.Asn1OctetString.GetInstance(hashRaw)?.GetOctets();
        }


        /// <summary>
        /// The algorithm is chosen by digest length alone. Example: a 32-byte digest selects
        /// SHA-256, and the file hash must then equal it byte for byte. Any other length fails.
        /// </summary>
        private bool VerifyHash(byte[] signedHash)
        {
            if (signedHash == null)
                return false;
            System.Security.Cryptography.HashAlgorithm hash;
            switch (signedHash.Length)
            {
                case 16:
                    hash = System.Security.Cryptography.MD5.Create();
                    break;
                case 20:
                    hash = System.Security.Cryptography.SHA1.Create(); break;
                case 32:
                    hash = System.Security.Cryptography.SHA256.Create(); break;
                case 48:
                    hash = System.Security.Cryptography.SHA384.Create(); break;
                case 64:
                    hash = System.Security.Cryptography.SHA512.Create(); break;
                default:
                    return false;
            }
            byte[] peHash = GetHashFromPeFile(hash);
            if (peHash == null)
                return false;
            return signedHash.SequenceEqual(peHash);
        }

        /// <summary>
        /// Hashes the file in order while skipping excluded ranges; the relocation handling is
        /// noted in the comment below.
        /// </summary>
        private byte[] GetHashFromPeFile(System.Security.Cryptography.HashAlgorithm hash)
        {
            if (Reader.BaseStream.Seek(0, SeekOrigin.Begin) != 0)
                throw new IOException();

            // MSDN: Relocations must be processed when the file is rebased. To verify the embedded signature, 
            // the script must first restore the default image-base, by finding every relocation entry in the 
            // PE file and subtracting the delta between default image-base and load address to the given entry.
            // Simplified logic: we just ignore them.

            long offset = OptionalHeaderStart + 64;  // ChkSum offset.
            // Example: with OptionalHeaderStart 0x98 the checksum sits at 0xD8, so the first 0xD8
            // bytes are hashed.
            byte[] pe = Reader.ReadBytes((int)offset);
            hash.TransformBlock(pe, 0, (int)offset, null, 0);

            // Now pagehash the rest of all the other sections of the PE file 
            // always skipping over the ChkSum and CertTable dir.

            offset += 4;    // Skip past ChkSum.
            // Covers the bytes between the end of the checksum and the certificate directory
            // entry.
            int skipBytes = Convert.ToInt32(CertificateDirStart) - (int)offset;
            if (Reader.BaseStream.Seek(offset, SeekOrigin.Begin) != offset)
                throw new IOException();
            pe = Reader.ReadBytes(skipBytes);
            hash.TransformBlock(pe, 0, skipBytes, null, 0);

            // The 8 skipped bytes are the directory entry's address and size fields.
            offset += skipBytes + 8; // Skip past CertDir.
            // Covers the rest of the headers up to SizeOfHeaders.
            skipBytes = Convert.ToInt32(OptHeader.SizeOfHeaders) - (int)offset;
            if (Reader.BaseStream.Seek(offset, SeekOrigin.Begin) != offset)
                throw new IOException();
            pe = Reader.ReadBytes(skipBytes);
            hash.TransformBlock(pe, 0, skipBytes, null, 0);

            // Hash the rest of the file in blocks of up to 16KB.
            offset = Convert.ToInt32(OptHeader.SizeOfHeaders);

            // Hash the data between the end of the headers and the certificate table.
            if (CertBytes != null)
            {
                // HashBlock reads from the stream's current position, which the previous read left
                // at SizeOfHeaders.
                long longGap = OptHeader.CertificateTable.VirtualAddress - offset;
                offset = HashBlock(hash, offset, longGap);
                offset += Convert.ToInt32(OptHeader.CertificateTable.Size); //skip certificate table
            }

            long fileSize = FileSize;
            if (fileSize - offset > 0)
            {
                long longGap = fileSize - offset;
                if (longGap > 0)
                    offset = HashBlock(hash, offset, longGap);
            }

            // Finalizes the transform so Hash holds the digest.
            hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return hash.Hash;
        }

        /// <summary>
        /// Reads up to 16 KiB at a time until offset reaches offset plus length, and returns the
        /// new offset. Example: a length of 40000 is read as 16384, 16384 and 7232. A zero-byte
        /// read means the file ended early and throws.
        /// </summary>
        private long HashBlock(System.Security.Cryptography.HashAlgorithm hash, long offset, long longLength)
        {
            byte[] blockData = new byte[4096 * 4]; // hash up to 16k at a time
            long maxReadSize = offset + longLength;

            while (offset < maxReadSize)
            {
                int readSize = offset + blockData.Length > maxReadSize ? (int)(maxReadSize - offset) : blockData.Length;
                int read = Reader.BaseStream.Read(blockData, 0, readSize);
                if (read < 0)
                    throw new IOException();
                if (read == 0)
                    throw new IOException();
                hash.TransformBlock(blockData, 0, read, null, 0);
                offset += read;
            }
            return offset;
        }

        /// <summary>
        /// CheckSignature(true) checks only the signature, not the certificate chain; a Decode
        /// failure is thrown to the caller instead of returning false.
        /// </summary>
        private bool VerifySignature()
        {
            var vf = new System.Security.Cryptography.Pkcs.SignedCms();
            vf.Decode(CertBytes);
            try
            {
                vf.CheckSignature(true);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the embedded digest together with the outcome; the CMS signature is checked only
        /// after the file digest matches.
        /// </summary>
        private (byte[] hash, bool valid) CheckCertificate()
        {
            var ci = Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(ReadAsn1(CertBytes));
            byte[] signedHash = GetSignedHash(ci);
            if (!VerifyHash(signedHash))
                return (signedHash, false);
            if (!VerifySignature())
                return (signedHash, false);
            return (signedHash, true);
        }

        /// <summary>
        /// Returns null when there is no certificate. A failure or an unreadable first signer
        /// certificate also returns null without caching, so the next access tries again.
        /// </summary>
        private PESigCheckResult GetSigCheck()
        {
            if (CertBytes == null)
                return null;
            if (SigRes == null)
            {
                try
                {
                    var (hash,valid) = CheckCertificate();
                    var cms = new System.Security.Cryptography.Pkcs.SignedCms();
                    cms.Decode(CertBytes);
                    // Converts the first signer's certificate to a BouncyCastle certificate.
                    var res = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cms.SignerInfos[0].Certificate.RawData);
                    if (res == null)
                        return null;
                    SigRes = new PESigCheckResult(res, hash, valid);
                }
                catch
                {
                    return null;
                }
            }
            return SigRes;
        }

        public override string ToString() => $"PE {(Is64 ? "x64" : "x32")} for {FileHeader.Machine}";
    }
}
