/*
 * Drives the native scanner from managed code and reads the flat node list of each scan result:
 * the root comes first, then the scanned object, then any nodes it contains. The test bases
 * produce an unpacked child for the packer marker and a detection for the test string. The tests
 * also cover cancellation, bases that are missing or malformed, the temp IO buffer that moves to a
 * file, log level gating, base info and verdict name parsing.
 */
using System.Text;
using SDKScan.Core;
using SDKScan.Core.SdkTypes;
using SDKScan.Core.Tree;
using Xunit;

namespace Security.Tests;

public class ScannerTests
{
    static readonly byte[] Packed = Encoding.ASCII.GetBytes("MZ....UPX!packed content");
    static readonly byte[] Infected = Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR");
    static readonly byte[] Clean = Encoding.ASCII.GetBytes("nothing to see here");

    [Fact]
    public void ScansFileBytesAndStreamIntoTrees()
    {
        var file = Path.Combine(Engine.TempDir(), "packed.bin");
        File.WriteAllBytes(file, Packed);
        using var scanner = Engine.Scanner();
        // Bases are loaded before the scans. The scan with cancellation below runs without this
        // call.
        scanner.ReloadBases();

        var packed = scanner.Scan(file, null, null).ToList();
        Assert.IsType<RootNode>(packed[0]);
        var obj = Assert.IsType<ObjectNode>(packed[1]);
        Assert.Equal(file, obj["name"].Value);
        Assert.Equal(Packed.Length.ToString(), obj["size"].Value);
        // The unpacked child's size is the byte count of the data after the marker, "packed
        // content", which is 14 bytes.
        var child = Assert.IsType<ObjectNode>(Assert.Single(obj.Children));
        Assert.Equal("UPX", Assert.IsType<StringNodeAttr>(child["packer_name"]).Value);
        Assert.Equal(Encoding.ASCII.GetByteCount("packed content").ToString(), child["size"].Value);

        var infected = scanner.Scan(Infected, null, null, "mem").ToList();
        // The detection is attached as the only child of the memory object at index 1.
        var detect = Assert.IsType<DetectNode>(Assert.Single(infected[1].Children));
        Assert.Equal("detected", detect["level"].Value);
        Assert.Equal("EICAR-Test-File", detect["name"].Value);

        var clean = scanner.Scan(new MemoryStream(Clean), null, null).ToList();
        // A clean stream yields only the root and the object node, and the object has no children.
        Assert.Equal(2, clean.Count);
        Assert.Empty(Assert.IsType<ObjectNode>(clean[1]).Children);
    }

    /// <summary>A stream that cancels the scan when the engine reads it.</summary>
    class CancellingStream(byte[] data, CancellationTokenSource cts) : MemoryStream(data)
    {
        /// <summary>
        /// Cancels the token the first time the Span overload is read, so the cancellation arrives
        /// in the middle of a scan.
        /// </summary>
        public override int Read(Span<byte> buffer)
        {
            cts.Cancel();
            return base.Read(buffer);
        }
    }

    [Fact]
    public void CancelledScanThrows()
    {
        using var scanner = Engine.Scanner();
        var cts = new CancellationTokenSource();
        Assert.Throws<OperationCanceledException>(() => scanner.Scan(new CancellingStream(Packed, cts), null, null, "io", cts.Token));
        // the scanner stays usable
        Assert.Equal(2, scanner.Scan(Clean, null, null).Count());
    }

    [Fact]
    public void MissingOrMalformedBasesAreRefused()
    {
        using (var scanner = Engine.Scanner(Engine.TempDir()))
            Assert.ThrowsAny<Exception>(() => scanner.ReloadBases());

        var dir = Engine.TempDir();
        // A manifest with a single packer line must still be refused, and IsLoaded must stay false
        // after the failure.
        File.WriteAllText(Path.Combine(dir, "kavbase-kdb.mft"), "packer UPX 555\n");
        using (var scanner = Engine.Scanner(dir))
        {
            Assert.ThrowsAny<Exception>(() => scanner.ReloadBases());
            Assert.False(scanner.IsLoaded);
        }
    }

    [Fact]
    public void TempIoMovesToFileOnlyPastTheLimitAndKeepsItsBytes()
    {
        // With a limit of 16, the 10 bytes written first stay in memory. Adding 100 more makes
        // 110, which moves the data to a file, and reading from offset 10 must return the later
        // 100 bytes unchanged.
        using var cio = new CachedIO.CachedIOManager(16);
        var stream = cio.CreateTempIo();
        stream.Write(new byte[10]);
        var mem = stream.GetType().GetProperty("InMemory")!;
        Assert.True((bool)mem.GetValue(stream)!);
        var bytes = Enumerable.Range(0, 100).Select(x => (byte)x).ToArray();
        stream.Write(bytes);
        Assert.False((bool)mem.GetValue(stream)!);
        stream.Position = 10;
        var back = new byte[100];
        stream.ReadExactly(back);
        Assert.Equal(bytes, back);
    }

    [Fact]
    public void LogLevelGatesEngineLogAndBaseInfoCounts()
    {
        using var scanner = Engine.Scanner();
        var lines = new List<string>();
        scanner.LogCallback += (level, text, e) => lines.Add(text);

        // At TRACE_NONE the reload logs nothing. At TRACE_INFO the engine's "loaded 5 signatures"
        // line comes through, and BaseInfo reports 5 records.
        scanner.LogLevel = TRACE_LEVEL.TRACE_NONE;
        scanner.ReloadBases();
        Assert.Empty(lines);

        scanner.LogLevel = TRACE_LEVEL.TRACE_INFO;
        scanner.ReloadBases();
        Assert.Contains(lines, x => x.StartsWith("loaded 5 signatures"));
        Assert.Equal(5u, scanner.BaseInfo.RecordCount);
        // The update date of the bases must equal the UTC date of the manifest file's last write.
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(Engine.Bases, "kavbase-kdb.mft")).Date, scanner.BaseInfo.UpdateDate.Date);
    }

    [Fact]
    public void VerdictNames()
    {
        // The "not-a-virus:" prefix sets NotAVirus, "HEUR:" is kept as Prefix, and the four dotted
        // parts fill behavior, platform, family and variant.
        var full = new VerdictStructure("not-a-virus:HEUR:Trojan.Win32.Generic.abc");
        Assert.True(full.IsValid);
        Assert.True(full.NotAVirus);
        Assert.Equal(("HEUR:", "Trojan", "Win32", "Generic", "abc"), (full.Prefix, full.Behavior, full.Platform, full.Family, full.Variant));
        // Each of these must be invalid: an empty string, two or one dotted parts, a space inside
        // a part, and a single name that has no dots.
        Assert.False(new VerdictStructure("").IsValid);
        Assert.False(new VerdictStructure("Trojan.Win32").IsValid);
        Assert.False(new VerdictStructure("Trojan").IsValid);
        Assert.False(new VerdictStructure("Trojan.Win 32.Generic").IsValid);
        Assert.False(new VerdictStructure("EICAR-Test-File").IsValid);
    }
}
