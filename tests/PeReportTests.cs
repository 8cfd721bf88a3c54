/*
 * Runs the PE context the way the program does: recognize the input, parse it, then serialize both
 * the data and its UI layout to JSON. The tests read JSON properties rather than objects, so they
 * pin down the serialized names. Inputs are a signed runtime DLL, a DLL built with two language
 * tables, and headers that are not PE.
 */
using CALRIVIO.Parsers.Context;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.Parsers.Windows.Context;
using CALRIVIO.UILayout;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests;

public class PeReportTests
{
    static readonly ICalrivioLogger Log = new CalrivioGenericLogger();

    /// <summary>Recognize, parse, and write data and layout as JSON, as the program does.</summary>
    static (JObject data, JObject layout) Report(byte[] bytes)
    {
        // The same input stream is passed both to Recognize, through ScratchPad, and to
        // LoadFromStream.
        using var context = new PeContext(Log);
        using var input = new MemoryStream(bytes);
        Assert.True(context.Recognize(Log, new ScratchPad(input)));
        var data = context.CreateParser(Log).LoadFromStream(input, false, default);
        // A recognized file that yields no data gives (null, null), which the last test relies on.
        if (data == null)
            return (null, null);
        return (JObject.Parse(JsonConvert.SerializeObject(data)), JObject.Parse(JsonConvert.SerializeObject(data.ToUI(new LocalizationLoader()))));
    }

    /// <summary>
    /// The JSONPath $..value gathers every "value" property at any depth, so text can be found
    /// wherever the layout nests it.
    /// </summary>
    static IEnumerable<string> Texts(JToken layout) => layout.SelectTokens("$..value").Select(x => x.ToString());

    [Fact]
    public void SignedRuntimeDllReport()
    {
        var (data, layout) = Report(File.ReadAllBytes(typeof(object).Assembly.Location));

        var summary = data["summary"]!;
        // The runtime DLL matches the bitness of the process that loaded it, so Is64BitProcess is
        // the expected value.
        Assert.Equal(Environment.Is64BitProcess, (bool)summary["is64"]!);
        Assert.NotNull(summary["machine"]);
        Assert.NotNull(summary["timestamp"]);
        Assert.True((int)summary["sectionCount"]! > 0);
        Assert.True((bool)data["signature"]!["valid"]!);
        // The signature's subject and issuer must differ, so the signer is not its own issuer.
        Assert.NotEqual((string)data["signature"]!["subject"]!, (string)data["signature"]!["issuer"]!);
        Assert.NotNull(data["versionInfo"]!["fileVersion"]);
        var sections = data["sections"]!.ToArray();
        Assert.Equal((int)summary["sectionCount"]!, sections.Length);
        Assert.All(sections, x => Assert.InRange((double)x["entropy"]!, 0, 8));
        Assert.Contains(sections, x => x["flags"]!.Values<string>().Contains("read"));
        Assert.Equal(JTokenType.Array, data["imports"]!.Type);
        Assert.NotEmpty(data["entropyMap"]!);

        Assert.Equal("list", (string)layout["type"]!);
        Assert.Equal("PE Info", (string)layout["name"]!["value"]!);
        Assert.Contains("Summary", Texts(layout));
        Assert.Contains("Target Machine", Texts(layout));
    }

    [Fact]
    public void BuiltDllReportsExportsAndLocalizedVersions()
    {
        // Each table key begins with its language code, so 040904b0 and 040704b0 must come out as
        // 0x409 and 0x407, in that order.
        var bytes = TestPe.Dll([("Alpha", 0x1100), ("Beta", 0x1180)],
            ("040904b0", [("CompanyName", "Test Company")]),
            ("040704b0", [("CompanyName", "Testfirma")]));
        var (data, layout) = Report(bytes);

        Assert.Equal([("Alpha", 1), ("Beta", 2)], data["exports"]!.Select(x => ((string)x["name"]!, (int)x["ordinal"]!)));
        Assert.Equal([(0x409, "Test Company"), (0x407, "Testfirma")],
            data["versionInfo"]!["localizedInfo"]!.Select(x => ((int)x["languageCode"]!, (string)x["companyName"]!)));
        // The is64 property may be missing from the output; the ?? false treats a missing value as
        // false.
        Assert.False((bool?)data["summary"]!["is64"] ?? false);
        Assert.Contains("U.S. English", Texts(layout));
        Assert.Contains("German", Texts(layout));
    }

    [Fact]
    public void NonMzIsNotRecognizedAndMzWithoutPeGivesNoData()
    {
        using var context = new PeContext(Log);
        // An ELF header is rejected, and so is the two-byte "MZ" with nothing after it.
        Assert.False(context.Recognize(Log, new ScratchPad(new MemoryStream([0x7f, (byte)'E', (byte)'L', (byte)'F', 0]))));
        Assert.False(context.Recognize(Log, new ScratchPad(new MemoryStream("MZ"u8.ToArray()))));

        var mz = new byte[0x100];
        mz[0] = (byte)'M'; mz[1] = (byte)'Z';
        // 256 bytes with MZ and no PE header pass recognition in Report but produce no data.
        Assert.Null(Report(mz).data);
    }
}
