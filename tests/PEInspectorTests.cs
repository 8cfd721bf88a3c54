/*
 * Checks the PE parser against real signed assemblies from the test output and against a DLL built
 * in memory. The real files are read a second time with System.Reflection.Metadata and
 * FileVersionInfo to give the expected values. The tests cover headers, sections, imports and
 * exports, version resources, Authenticode validity after a changed byte, and how files that are
 * only MZ, truncated or empty are handled.
 */
using System.Diagnostics;
using System.Reflection.PortableExecutable;
using PEInspector;
using PEInspector.PEVersion;
using PEInspector.Structs;
using Xunit;

namespace Security.Tests;

public class PEInspectorTests
{
    static readonly string RuntimeDll = typeof(object).Assembly.Location;

    /// <summary>
    /// Returns the MZFile base type, or null. Tests cast the result to PEFile when they expect a
    /// full PE image.
    /// </summary>
    static MZFile Load(byte[] bytes) => new PEParser().LoadFromStream(new MemoryStream(bytes), false);

    static VIFixedBlock VersionOf(PEFile pe)
    {
        // Takes the first leaf of the resource entry named "Version" and turns its RVA into a file
        // offset before reading the fixed block.
        var leaf = pe.Resources.Entries.First(x => x.NameResolved == "Version").Directory.Leafs.First();
        using var buffer = pe.GetBuffer(pe.RVAToFileOffset(leaf.OffsetToData), leaf.Size);
        return VIItem.ParseFixedBlock(buffer);
    }

    [Fact]
    public void SignedRuntimeDllLoadsWithValidCertificate()
    {
        var bytes = File.ReadAllBytes(RuntimeDll);
        var expected = new PEReader(new MemoryStream(bytes)).PEHeaders;
        using var pe = Assert.IsType<PEFile>(Load(bytes));

        Assert.True(pe.LoadSuccess);
        // The parser's Is64 must agree with whether the reference reader finds the PE32+ optional
        // header magic.
        Assert.Equal(expected.PEHeader.Magic == PEMagic.PE32Plus, pe.Is64);
        Assert.Equal((ushort)expected.CoffHeader.Machine, (ushort)pe.Machine);
        Assert.Equal(expected.SectionHeaders.Select(x => (x.Name, (uint)x.SizeOfRawData)), pe.Sections.Select(x => (x.Name, x.SizeOfRawData)));
        Assert.Empty(pe.DllImports); // a ReadyToRun image imports nothing
        Assert.Equal(Version.Parse(FileVersionInfo.GetVersionInfo(RuntimeDll).FileVersion!), VersionOf(pe).FileVersion);

        var sig = pe.Sig;
        Assert.NotNull(sig);
        Assert.True(sig.IsValid);
        Assert.Contains("CN=", sig.SubjectDN.ToString());
        Assert.Contains("CN=", sig.IssuerDN.ToString());

        // the signature lists the root certificate before the signer's
        using var rootFirst = (PEFile)Load(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "xunit.core.dll")));
        Assert.Contains("CN=xUnit.net", rootFirst.Sig.SubjectDN.ToString());
    }

    [Fact]
    public void SignedIlOnlyDllImportsTheRuntimeLoader()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Microsoft.TestPlatform.CoreUtilities.dll");
        using var pe = Assert.IsType<PEFile>(Load(File.ReadAllBytes(path)));
        Assert.False(pe.Is64);
        var import = Assert.Single(pe.DllImports);
        Assert.Equal("mscoree.dll", import.Name, ignoreCase: true);
        Assert.Equal("_CorDllMain", Assert.Single(import.Functions).Name);
        Assert.True(pe.Sig.IsValid);
    }

    [Fact]
    public void ChangedByteInSectionInvalidatesCertificate()
    {
        var bytes = File.ReadAllBytes(RuntimeDll);
        // ToArray gives the parser its own copy, so the byte flipped below changes only the buffer
        // that is loaded next. If the first section starts at file offset 0x400 and has 0x1000 raw
        // bytes, the byte at 0xC00 is flipped.
        using (var pe = (PEFile)Load(bytes.ToArray()))
        {
            var text = pe.Sections[0];
            bytes[text.PointerToRawData + text.SizeOfRawData / 2] ^= 0xFF;
        }
        using var changed = Assert.IsType<PEFile>(Load(bytes));
        Assert.NotNull(changed.Sig);
        Assert.False(changed.Sig.IsValid);
    }

    [Fact]
    public void BuiltDllGivesExportsAndVersionStrings()
    {
        // Gamma has address 0, and the assertion below expects its forwarder to be "other.Gamma".
        // Alpha and Beta keep their addresses and get ordinals 1 and 2.
        var bytes = TestPe.Dll([("Alpha", 0x1100), ("Beta", 0x1180), ("Gamma", 0)], ("040904b0", [("CompanyName", "Test Company"), ("ProductName", "Test Product")]));
        using var pe = Assert.IsType<PEFile>(Load(bytes));

        Assert.False(pe.Is64);
        Assert.Equal(MachineType.I386, pe.Machine);
        Assert.Equal([("Alpha", (ushort)1, 0x1100u), ("Beta", (ushort)2, 0x1180u)], pe.DllExports.Take(2).Select(x => (x.Name, x.Ordinal, x.Address)));
        Assert.Equal([null, null, "other.Gamma"], pe.DllExports.Select(x => x.Forwarder));
        var version = VersionOf(pe);
        Assert.Equal(new Version(1, 2, 3, 4), version.FileVersion);
        Assert.Equal(FileType.VFT_DLL, version.FileType);
        var table = Assert.Single(version.StringTables);
        Assert.Equal("040904b0", table.Key);
        Assert.Equal(["CompanyName: Test Company", "ProductName: Test Product"], table.Children.Select(x => x.Format()));
    }

    [Fact]
    public void MzOnlyEmptyAndTooSmallFiles()
    {
        // 0x3C holds the offset of the new header, here 0x80. That offset is inside the buffer but
        // holds only zero bytes, so the parse stops at the MZ level and still counts as a success.
        var mz = new byte[0x100];
        mz[0] = (byte)'M'; mz[1] = (byte)'Z';
        mz[0x3C] = 0x80;
        var file = Load(mz);
        Assert.IsType<MZFile>(file);
        Assert.True(file.LoadSuccess);
        // The two bytes at 0x3C are read little-endian, so 0x80 and 0x10 give 0x1080, which is
        // past the 0x100-byte buffer.
        mz[0x3D] = 0x10; // new header offset 0x1080, past the end
        Assert.IsType<MZFile>(Load(mz));

        // Empty input throws, while a 4-byte MZ header and 256 bytes without the MZ signature both
        // give null.
        Assert.Throws<Exception>(() => Load([]));
        Assert.Null(Load([(byte)'M', (byte)'Z', 0, 0]));
        Assert.Null(Load(new byte[0x100]));
    }
}
