/*
 * Parses the command line into settings for a Windows run, validates the product and spec version,
 * picks an operating mode, and builds a CalrivioWinContext that carries the bases and the trace
 * flag. Parsers are registered against that context. The code then either dumps the default locale
 * or lets the inherited run process the input file, and the process exit code reports the outcome.
 */
using System.CommandLine;
using System.Globalization;
using CALRIVIO.Parsers.Context;
using CALRIVIO.Parsers.JsonLowlevel;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.Parsers.Windows.Context;

public class CalrivioWinConsole : CalrivioConsole
{
    /// <summary>
    /// Reports the version of the assembly that holds this code, not the version of the input file.
    /// </summary>
    public override Version ParserVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

    /// <summary>
    /// Because this is expression-bodied, each read builds a fresh dictionary; it maps one product
    /// name to a single accepted version.
    /// </summary>
    public override Dictionary<string, HashSet<string>> KnownProducts => new()
    {
        {"calrivio", new(){"3.0.0.0"}}
    };

    /// <summary>
    /// Yields lazily, so each context is constructed only when enumerated; the PE context always
    /// comes before the packed-file context.
    /// </summary>
    protected override IEnumerable<ParserContext> CreateParsers(CalrivioContext ctx, ICalrivioLogger rootLog)
    {
        yield return new PeContext(rootLog);
        // The cast assumes the context is a CalrivioWinContext; any other context type makes both
        // casts null and fails here.
        yield return new PackedFileContext(rootLog, ctx.ScannerPath, ctx.ProductName, ctx.ProductVersion, (ctx as CalrivioWinContext).AvTraces, (ctx as CalrivioWinContext).Bases);
    }

    public int RunMain(string[] args)
    {
        try
        {
            var input               = new Option<FileInfo>(new []{"--input"}, "Input file");
            var output              = new Option<FileInfo>(new []{"--output"}, "Output file");
            var specVersion         = new Option<string>(new []{"--spec"}, "Set expected spec version"){IsRequired = true};
            var productName         = new Option<string>(new []{"--product"}, "Set product name");
            var productVersion      = new Option<string>(new []{"--product-version"}, "Set product version");
            var scanner             = new Option<string>(new []{"--scanner"}, "Path to CALRIVIO scanner");
            var useSock             = new Option<string>(new []{"--unix-socket"}, "Path to unix socket");
            var bases               = new Option<string>(new []{"--bases"}, "Path to bases description json");
            var jsonIndent          = new Option<bool>(new []{"--indent"}, "Print indented json");
            var ddps                = new Option<bool>(new []{"--ddps"}, "DDPS mode");
            var ignoreLoc           = new Option<bool>(new []{"--ignore-locale"}, "Ignore locale and apply default values. This option can be used to extract all known keys for selected file type.");
            var dumpLoc             = new Option<bool>(new []{"--dump-locale"}, "save all known default localizations and exit"){IsHidden = true};
            var avtraces            = new Option<bool>(new []{"--trace"}, "av traces"){IsHidden = true};
            var useSockLegacy       = new Option<string>(new []{"--unix_socket"}, "Path to unix socket"){IsHidden = true};
            // The same anonymous object is passed to AddOptions and to the handler, so the handler
            // reads each value through arg.Opts under these short property names.
            var opts = new
            {
                input,
                output,
                specV = specVersion,
                productN = productName,
                productV = productVersion,
                scanner,
                usock = useSock,
                bases,
                jsonIndent,
                ddps,
                ignoreLoc,
                dumpLoc,
                trace = avtraces,
                usock_legacy = useSockLegacy,
            };
            return new RootCommand("Generates json with api data and layout describing input file")
                .AddOptions(opts)
                .SetHandlerDict(arg =>
            {
                var log         = new CalrivioGenericLogger();
                var ddps_mode   = arg.Get(arg.Opts.ddps);
                var avtr        = arg.Get(arg.Opts.trace);
                var outputFile  = arg.Get(arg.Opts.output);
                var j_indent    = arg.Get(arg.Opts.jsonIndent);
                var inputFile   = arg.Get(arg.Opts.input);
                var ign_loc     = arg.Get(arg.Opts.ignoreLoc);
                var product     = arg.Get(arg.Opts.productN);
                var prod_ver    = arg.Get(arg.Opts.productV);
                // The hidden underscore spelling is used only when the documented --unix-socket
                // option was not given.
                var usockPath   = arg.Get(arg.Opts.usock) ?? arg.Get(arg.Opts.usock_legacy);
                // --spec is required, so the placeholder appears only in the error message; for
                // example, '--spec abc' fails parsing and reports 'abc'.
                var specStr     = arg.Get(arg.Opts.specV) ?? "<empty>";
                var scannerPath = arg.Get(arg.Opts.scanner)  ?? "";
                var basesPath   = arg.Get(arg.Opts.bases)  ?? "";

                // revalidate user settings
                (product, prod_ver) = ParseProduct(log, product, prod_ver);

                if (!int.TryParse(specStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var specVer))
                    throw new InvalidDataException($"Invalid spec version '{specStr}'");

                // Only spec version 1 passes: '--spec 2' parses to 2 and throws
                // NotImplementedException, as do zero and negative values.
                if (specVer <= 0 || specVer > 1)
                    throw new NotImplementedException($"Spec version '{specVer}' not supported");
                
                var finalBasesPath = ParseBasesJson(basesPath, "OPSBL");
                log.Info(nameof(RunMain), $"Initializing with OPSBL bases at '{finalBasesPath}'");
                var bases = new BaseSpecification(finalBasesPath, "kavbase-kdb.mft", "kavbase.kdl");
                
                // --ddps takes precedence, so giving both --ddps and a socket path selects Ddps; a
                // socket path alone selects the gRPC emulator mode.
                var mode = ddps_mode
                    ? OperatingMode.Ddps
                    : usockPath is not null
                        ? OperatingMode.CalrivioGrpcEmulator
                        : OperatingMode.Calrivio;
                
                var ctx = new CalrivioWinContext(product, prod_ver, specVer, scannerPath, j_indent, ign_loc, usockPath, mode, avtr, bases);
                // register parsers
                RegisterParsers(ctx, log);
                // Checked only after the product, spec and bases are validated and the parsers
                // registered, so dumping the locale still needs a valid --spec.
                if (arg.Get(arg.Opts.dumpLoc))
                {
                    DumpDefaultLocale(log);
                    return 0;
                }

                // Turns the inherited run's success into exit code 0 and its failure into 1.
                return base.RunMain(ctx, inputFile, outputFile) ? 0 : 1;
            }, opts)
                .Invoke(args);
        }
        catch (Exception e)
        {
            // An exception escaping Invoke is printed in full to stderr and gives exit code 2,
            // apart from the handler's 0 and 1.
            Console.Error.WriteLine(e);
            return 2;
        }
    }
}
