/*
 * Runs the console program through dotnet with redirected streams. The tests check the JSON
 * document it writes for PE files, files with a packer marker, other executables and text. They
 * also cover option checks, output to a file and indenting, input from stdin and over a Unix
 * socket, locale override files, trace output, and bases validation. Common supplies the spec,
 * scanner and bases arguments to most runs.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests;

/// <summary>Runs the built program as a process, as its users do.</summary>
public class ProgramTests
{
    static readonly string Program = Path.Combine(AppContext.BaseDirectory, "CalrivioWinConsole.dll");
    static readonly string[] Common = ["--spec", "1", "--scanner", Engine.Library, "--bases", Path.Combine(Engine.Bases, "bases.json")];
    static readonly byte[] Pe = TestPe.Dll([("Alpha", 0x1100)], ("040904b0", [("CompanyName", "Test Company")]));
    /// <summary>
    /// Appends packer marker bytes after a valid DLL, so one input gives both PE and packer
    /// results.
    /// </summary>
    static readonly byte[] PackedPe = [.. Pe, .. "UPX!packed"u8.ToArray()];

    static Process Start(IEnumerable<string> args, Dictionary<string, string> env = null)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Program);
        foreach (var a in args)
            info.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? [])
            info.Environment[k] = v;
        return System.Diagnostics.Process.Start(info)!;
    }

    static (int exit, string stdout, string stderr) Run(IEnumerable<string> args, byte[] stdin = null, Dictionary<string, string> env = null)
    {
        using var p = Start(args, env);
        // stderr is read asynchronously before stdin is written and stdout is read, so a full
        // stderr pipe cannot block the child. Closing stdin gives the program end of input even
        // when no bytes were sent.
        var stderr = p.StandardError.ReadToEndAsync();
        if (stdin != null)
            p.StandardInput.BaseStream.Write(stdin);
        p.StandardInput.Close();
        var stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, stdout, stderr.Result);
    }

    /// <summary>
    /// Each call writes into a new temp folder, so the name "input" never collides.
    /// </summary>
    static string File(byte[] bytes)
    {
        var path = Path.Combine(Engine.TempDir(), "input");
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    static JObject Document(byte[] bytes, params string[] args)
    {
        var (exit, stdout, stderr) = Run([.. Common, .. args, "--input", File(bytes)]);
        Assert.True(exit == 0, stderr);
        return JObject.Parse(stdout);
    }

    /// <summary>
    /// Single throws if a context appears more than once or not at all.
    /// </summary>
    static JToken Result(JObject doc, string context) => doc["results"]!.Single(x => (string)x["context"]! == context);

    [Fact]
    public void PeGetsPeInfoAndPackedInfo()
    {
        var packed = Document(PackedPe);
        // The product name and version are not passed in Common, so they come from the program
        // itself.
        Assert.Equal((1, "calrivio", "3.0.0.0"), ((int)packed["spec"]!, (string)packed["product"]!, (string)packed["productVersion"]!));
        Assert.Equal(["PE Info", "Packed Info"], packed["results"]!.Select(x => (string)x["context"]!));
        Assert.Equal("Alpha", (string)Result(packed, "PE Info")["data"]!["exports"]![0]!["name"]!);
        Assert.Equal(["UPX"], Result(packed, "Packed Info")["data"]!["packers"]!.Values<string>());

        var plain = Result(Document(Pe), "Packed Info");
        // For a file without the marker, the packers property is missing, and the layout's first
        // content value is "No Packers".
        Assert.Null(plain["data"]!["packers"]);
        Assert.Equal("No Packers", (string)plain["layout"]!["content"]![0]!["value"]!);
    }

    [Fact]
    public void OtherExecutablesGetOnlyPackedInfoAndTextIsRefused()
    {
        // An ELF header followed by the marker, and a little-endian 64-bit Mach-O magic: each gets
        // only a Packed Info result.
        byte[] elf = [0x7f, (byte)'E', (byte)'L', (byte)'F', 2, 1, 1, 0, .. "UPX!"u8.ToArray()];
        byte[] macho = [0xCF, 0xFA, 0xED, 0xFE, 7, 0, 0, 1];
        foreach (var bytes in new[] { elf, macho })
            Assert.Equal(["Packed Info"], Document(bytes)["results"]!.Select(x => (string)x["context"]!));
        Assert.Equal(["UPX"], Result(Document(elf), "Packed Info")["data"]!["packers"]!.Values<string>());

        // Plain text is refused with exit code 1, an empty stdout and a message on stderr.
        var (exit, stdout, stderr) = Run([.. Common, "--input", File("just some text"u8.ToArray())]);
        Assert.Equal(1, exit);
        Assert.Equal("", stdout);
        Assert.Contains("No parser recognizes the input", stderr);
    }

    [Fact]
    public void OptionsAreCheckedAndShapeTheOutput()
    {
        var input = File(Pe);
        // Spec 2 is refused even without --bases, and an unknown product name is refused as well.
        var spec = Run(["--spec", "2", "--scanner", Engine.Library, "--input", input]);
        Assert.NotEqual(0, spec.exit);
        Assert.Contains("Spec version '2' not supported", spec.stderr);
        var product = Run([.. Common, "--product", "unknown", "--input", input]);
        Assert.NotEqual(0, product.exit);
        Assert.Contains("Unknown product 'unknown'", product.stderr);

        var plain = Run([.. Common, "--input", input]).stdout;
        var output = Path.Combine(Engine.TempDir(), "out.json");
        // With --output the document goes to the file and stdout stays empty. The file must match
        // what stdout gives without that option.
        var written = Run([.. Common, "--input", input, "--output", output]);
        Assert.Equal((0, ""), (written.exit, written.stdout));
        Assert.Equal(plain, System.IO.File.ReadAllText(output));
        // Output without --indent has no newline followed by indentation. The indented form must
        // parse to the same JSON.
        Assert.DoesNotContain("\n  ", plain);

        var indented = Run([.. Common, "--input", input, "--indent"]).stdout;
        Assert.Contains("\n  \"results\"", indented);
        Assert.True(JToken.DeepEquals(JObject.Parse(plain), JObject.Parse(indented)));
    }

    [Fact]
    public void DdpsAndUnixSocketGiveTheSameDocument()
    {
        var expected = Run([.. Common, "--input", File(PackedPe)]).stdout;
        // --ddps reads the input from stdin and must give the same bytes as --input.
        Assert.Equal(expected, Run([.. Common, "--ddps"], PackedPe).stdout);

        var path = Path.Combine(Engine.TempDir(), "calrivio.sock");
        using var server = Start([.. Common, "--unix-socket", path]);
        try
        {
            // Polls up to 300 times at 100 ms, which is 30 seconds, for the server to create the
            // socket file.
            for (int i = 0; i < 300 && !System.IO.File.Exists(path); i++)
                Thread.Sleep(100);
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(path));
            using var stream = new NetworkStream(socket);
            stream.Write(PackedPe);
            // Shutting down the send side tells the server the input has ended. CopyTo then reads
            // the reply until the server closes the connection.
            socket.Shutdown(SocketShutdown.Send);
            var reply = new MemoryStream();
            stream.CopyTo(reply);
            Assert.Equal(expected, Encoding.UTF8.GetString(reply.ToArray()));
        }
        finally
        {
            // The server keeps running after the reply, so it is killed in finally.
            server.Kill();
        }
    }

    [Fact]
    public void LocaleIsDumpedAppliedAndIgnored()
    {
        var (exit, stdout, _) = Run([.. Common, "--dump-locale"]);
        Assert.Equal(0, exit);
        var dump = JObject.Parse(stdout);
        Assert.Equal("PE Info", (string)dump["pe"]!["InfoHeader"]!);
        Assert.Equal("No Packers", (string)dump["packer"]!["NoPackers"]!);

        // Writes a fr-FR override into the build output and deletes it in finally, so other tests
        // see only the default texts.
        var localeFile = Path.Combine(AppContext.BaseDirectory, "Res", "locale", "fr-FR.json");
        Directory.CreateDirectory(Path.GetDirectoryName(localeFile)!);
        System.IO.File.WriteAllText(localeFile, """{"pe": {"InfoHeader": "Infos PE"}}""");
        try
        {
            // LANG fr_FR.UTF-8 selects fr-FR.json, which replaces only InfoHeader. --ignore-locale
            // brings back the default "PE Info".
            var env = new Dictionary<string, string> { ["LANG"] = "fr_FR.UTF-8", ["LC_ALL"] = null, ["LC_MESSAGES"] = null };
            var input = File(Pe);
            string Header(params string[] args) => (string)Result(JObject.Parse(Run([.. Common, .. args, "--input", input], null, env).stdout), "PE Info")["layout"]!["name"]!["value"]!;
            Assert.Equal("Infos PE", Header());
            Assert.Equal("PE Info", Header("--ignore-locale"));
        }
        finally
        {
            System.IO.File.Delete(localeFile);
        }
    }

    [Fact]
    public void TraceShowsEngineLinesAndBasesNeedOpsbl()
    {
        var input = File(Pe);
        // Engine log lines appear on stderr only with --trace.
        Assert.Contains("loaded 5 signatures", Run([.. Common, "--trace", "--input", input]).stderr);
        Assert.DoesNotContain("loaded 5 signatures", Run([.. Common, "--input", input]).stderr);

        var bases = Path.Combine(Engine.TempDir(), "bases.json");
        // A bases.json without an OPSBL key makes the program fail before it scans.
        System.IO.File.WriteAllText(bases, """{"OTHER": "."}""");
        var (exit, _, stderr) = Run(["--spec", "1", "--scanner", Engine.Library, "--bases", bases, "--input", input]);
        Assert.NotEqual(0, exit);
        Assert.Contains("has no 'OPSBL' bases", stderr);
    }
}
