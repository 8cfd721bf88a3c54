/*
 * Turns a PE image read from a stream into a KPERawData record covering header summary, signing
 * certificate, version resource, sections with per-section entropy, exports, imports and a
 * whole-file entropy map. LoadFromStream loads the image through PEInspector and converts it only
 * when the result is a PEFile; any other result gives null. PERawData calls one helper per part,
 * and each helper reads the same PEFile. The parser and file are disposed when LoadFromStream
 * finishes, so PERawData forces every lazy sequence with ToList before that happens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CALRIVIO.Parsers;
using CALRIVIO.Parsers.CommonModel;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.Parsers.Utility;
using CALRIVIO.Parsers.Windows.Model;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using PEInspector;
using PEInspector.PEVersion;
using PEInspector.Structs;
using System.Numerics;
using System.Security.Cryptography;
using ResourceData = PEInspector.Structs.ResourceData;
using System.Text;
using System.Collections;

namespace CALRIVIO.Parsers.Windows
{
    public partial class CalrivioPeParser : AbstractParser
    {
        private const string Tag = "CalrivioPeParser";

        /// <summary>
        /// Widens the enum value to UInt64 and leaves the flag split to EnumToFlagsArrayU.
        /// </summary>
        private IEnumerable<T> EnumToFlagsArray<T>(T val)
            where T : struct, System.Enum
        {
            var intVal = Convert.ToUInt64(val);
            return this.EnumToFlagsArrayU<T>(intVal);
        }

        private IEnumerable<T> EnumToFlagsArrayU<T>(UInt64 val)
            where T : struct, System.Enum
        {
            // Yields every nonzero declared member whose bits are all set in val. For example, val
            // 0x6 with members 2, 4 and 6 yields all three, including the composite one. Zero
            // members are skipped, so a zero value gives an empty sequence. Each match is turned
            // back into T by parsing its numeric text.
            return Enum.GetValues<T>().Select(x => Convert.ToUInt64(x))
                .Where(f => f!=0 && (f & val) == f)
                .Select(x => System.Enum.Parse<T>(x.ToString(), true))
                ;
        }

        private String[] PECharacteristics(PEInspector.PEFile pe)
        {
            return EnumToFlagsArray(pe.Characteristics).Select(x => x.ToString()).ToArray();
        }

        private String[] VFileOs(VIFixedBlock b)
        {
            return EnumToFlagsArray(b.FileOS).Select(x => x.ToString()).ToArray();
        }
        
        /// <summary>
        /// A certificate record is built only when the signature carries a certificate. The
        /// thumbprint is the SHA-1 of the signature's encoded form, written as lowercase hex.
        /// </summary>
        private KPECert PECert(PEInspector.PEFile pe)
        {
            if (pe.Sig?.Cert != null)
                return new KPECert(pe.Sig.IsValid, pe.Sig.Version, pe.Sig.NotBefore, pe.Sig.NotAfter, pe.Sig.SerialNumber,
                    ConvertHash(GetSha1(pe.Sig.GetEncoded())),
                    pe.Sig.SubjectDN?.ToString(),pe.Sig.IssuerDN?.ToString());
            return null;
        }

        /// <summary>
        /// Splits a version-table key of 5 to 8 hex digits: the last four digits are the codepage
        /// and the rest are the language. For example, '040904b0' gives (0x0409, 0x04b0). Any other
        /// length returns (0,0), and a part that fails to parse becomes 0.
        /// </summary>
        private (ushort, ushort) VersionLang(string code)
        {
            if (code.Length < 5 || code.Length > 8)
                return (0,0);

            UInt16 lang = UInt16.TryParse(code.Substring(0, code.Length - 4), 
                    System.Globalization.NumberStyles.HexNumber, 
                    System.Globalization.CultureInfo.InvariantCulture, 
                    out lang)
                ? lang
                : (UInt16)0;

            UInt16 codepage = UInt16.TryParse(code.Substring(code.Length - 4), 
                    System.Globalization.NumberStyles.HexNumber, 
                    System.Globalization.CultureInfo.InvariantCulture, 
                    out codepage)
                ? codepage
                : (UInt16)0;

            return (lang, codepage);
        }
        
        private KPEVersionInfo PEVersionInfo(PEInspector.PEFile pe)
        {
            VIFixedBlock fix = null;
            try
            {
                // Takes the first leaf under the resource entry named "Version". A missing level
                // anywhere along the chain leaves versionBlock null, and the method then returns
                // null.
                var versionBlock =
                    pe
                        .Resources?
                        .Entries?.FirstOrDefault(x => x.NameResolved == "Version")?.Directory?.Leafs.FirstOrDefault();
                if (versionBlock != null)
                {
                    // The leaf's data offset is an RVA, so it is converted to a file offset before
                    // Size bytes are read.
                    long offset = pe.RVAToFileOffset(versionBlock.OffsetToData);
                    using (var buffer = pe.GetBuffer(offset, versionBlock.Size))
                    {
                        fix = buffer != null ? VIItem.ParseFixedBlock(buffer) : null;
                    }
                }
            }
            catch (Exception eb)
            {
                Log.Warning(Tag, "Error parsing version", eb);
            }
            
            if (fix != null)
            {
                string fileV = fix.FileVersion.ToString();
                string prodV = fix.ProductVersion.ToString();
                var os = VFileOs(fix);
                string type = fix.FileType.ToString();
                uint ? subtype = fix.FileSubtype;
                
                var locals = LocalizedVersions(fix)?.ToArray();
                
                return new KPEVersionInfo(fileV,prodV,os,type,subtype,locals);
            }
            return null;
        }

        private KPESummary PESummary(PEInspector.PEFile pe)
        {
            return new KPESummary(pe.Machine.ToString(), pe.Is64, pe.TimeDateStampDate, pe.EntryPoint, pe.SectionsCount, pe.SizeOfCode, PECharacteristics(pe),
                pe.LinkerVersion.ToString(), pe.OsVersion.ToString(),pe.ImageVersion.ToString(),pe.Subsystem.ToString(),pe.FileSize);
        }

        private IEnumerable<string> SectionMemFlags(DataSectionFlags f)
        {
            // Masks to the top four section characteristic bits (0xF0000000), which the PE format
            // uses for the shared/execute/read/write memory flags. The flag names are then
            // lower-cased and any "memory" text is removed from them.
            return EnumToFlagsArray(f & unchecked((DataSectionFlags)0xF0000000))
                .Select(x=>x.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture).Replace("memory",""));
        }

        private IEnumerable<KPESection> PESections(PEInspector.PEFile pe)
        {
            return pe.Sections.Select(x => new KPESection(x.Name, x.PointerToRawData, x.SizeOfRawData, x.VirtualAddress,
                x.VirtualSize, SectionMemFlags(x.Characteristics).ToArray(),
                SectionEntropy(x)));
        }

        private IEnumerable<KPEExport> PEExports(PEInspector.PEFile pe)
        {
            // Null export entries are skipped.
            return pe.DllExports.Where(x => x!=null).Select(x => new KPEExport(x.Name, x.Ordinal, x.Address));
        }

        private IEnumerable<KPEImport> DllImports(DllImports dll)
        {
            // Returns null for a null entry. PEImports passes that on through ?.ToList() as a null
            // function list.
            if (dll == null)
                return null;
            return dll.Functions.Select(x => new KPEImport(x.Name, x.Hint));
        }

        private IEnumerable<KPEDllImport> PEImports(PEInspector.PEFile pe)
        {
            return pe.DllImports.Select(x=>new KPEDllImport(x.Name, DllImports(x)?.ToList()));
        }

        private KPERawData PERawData(PEInspector.PEFile pe)
        {
            if (pe == null)
                return null;
            // Every sequence is materialised here, while the PEFile and its buffers are still open
            // inside LoadFromStream's using blocks.
            return new KPERawData(PESummary(pe), PECert(pe), PEVersionInfo(pe), PESections(pe)?.ToList(),
                PEExports(pe).ToList(), PEImports(pe).ToList(), FileEntropy(pe).ToList());
        }

        private IEnumerable<KEntropyMapPoint> FileEntropy(PEFile pe)
        {
            // This is an iterator, so the whole-file buffer is acquired only when the sequence is
            // enumerated and is disposed when enumeration ends; in PERawData that happens inside
            // ToList. Each point keeps the first item and narrows the entropy value to float.
            using (var buf = pe?.GetBuffer(0,pe.FileSize)) 
                foreach (var fe in Entropy.FileEntropy(buf).Select(x=>new KEntropyMapPoint(x.Item1,(float)x.Item2)))
                    yield return fe;
        }
        
        private double? SectionEntropy(PEInspector.Structs.PESection sect)
        {
            Log.Info(Tag, "Calculating entropy for "+sect.Name);
            // Reads the section's raw bytes through its owning PE. A null or empty buffer, such as
            // one for a section with SizeOfRawData 0, gives null entropy instead of a number.
            using (var buf = sect.PE.GetBuffer(sect.PointerToRawData, sect.SizeOfRawData))
            {
                if (buf == null || buf.Length==0)
                    return null;
                return Entropy.EntropyForRange(buf, buf.Length, buf.Length, 0).First().Item2;
            }
        }

        public CalrivioPeParser(ICalrivioLogger log) : base(log)
        {
        }

        public override KRawData LoadFromStream(Stream s, bool leaveOpen, CancellationToken token)
        {
            KPERawData result = null;
            Log.Info(Tag, "Loading PE");
            using (var parser = new PEInspector.PEParser())
            using (var  file = parser.LoadFromStream(s,leaveOpen))
                if (file is PEInspector.PEFile peFile)
                {
                    
                    Log.Info(Tag, "PE file, loaded, checking cert");
                    // The signature is read here only to log its validity; "none" is logged when
                    // there is no signature.
                    var sig = peFile.Sig;
                    Log.Info(Tag, "Sig checked (" + (sig?.IsValid.ToString() ?? "none") + ")");
                    result = PERawData(peFile);
                }
                else
                    Log.Info(Tag,"MZ file, skip");
            // Cancellation is checked once, after parsing and disposal, so a cancelled call still
            // does the full work before throwing.
            token.ThrowIfCancellationRequested();
            return result;
        }

        private byte[] GetSha1(byte[] data)
        {
            if (data == null)
                return null;
            using(SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
                return sha1.ComputeHash(data);
        }
        
        private string ConvertHash(byte[] hash)
        {
            if (hash == null)
                return null;
            // Writes two lowercase hex digits per byte, e.g. bytes {0x0A, 0xFF} become "0aff", and
            // the capacity is preset to exactly that length.
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
                sb.AppendFormat("{0:x2}", hash[i]);
            return sb.ToString();
        }
    }
}
