/*
 * Runs the program. RegisterParsers first creates the parser contexts and stores the logger;
 * RunMain then loads the display texts and picks the input and output streams by mode. Process
 * asks every context whether it recognizes the input, lets each one that does parse it, and hands
 * the data and layouts to DocumentWriter. Contexts and Log are shared by these steps, so
 * RegisterParsers must run before RunMain. Dispose releases the contexts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Globalization;
using CALRIVIO.Parsers.JsonLowlevel;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.UILayout;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CALRIVIO.Parsers.Context
{
    /// <summary>
    /// RunMain's switch reads this. Any value other than Ddps and CalrivioGrpcEmulator takes the
    /// input-file path.
    /// </summary>
    public enum OperatingMode
    {
        /// <summary>Parse --input, write the document to --output or standard output.</summary>
        Calrivio,
        /// <summary>Serve on a Unix domain socket: each connection sends a file and gets its document.</summary>
        CalrivioGrpcEmulator,
        /// <summary>The file comes on standard input, the document goes to standard output.</summary>
        Ddps,
    }

    /// <summary>The settings of one run.</summary>
    public class CalrivioContext
    {
        public readonly string ProductName;
        public readonly string ProductVersion;
        /// <summary>
        /// Written as "spec" at the top of every document.
        /// </summary>
        public readonly int SpecVersion;
        public readonly string ScannerPath;
        /// <summary>
        /// Selects indented or single-line JSON in DocumentWriter.
        /// </summary>
        public readonly bool Indent;
        /// <summary>
        /// When set, LoadLocale skips the locale file and the default texts are used.
        /// </summary>
        public readonly bool IgnoreLocale;
        /// <summary>
        /// Path of the socket file. Serve deletes an existing file at this path before binding.
        /// </summary>
        public readonly string UnixSocket;
        public readonly OperatingMode Mode;

        public CalrivioContext(string productName, string productVersion, int specVersion, string scannerPath, bool indent, bool ignoreLocale, string usock, OperatingMode mode)
        {
            ProductName = productName;
            ProductVersion = productVersion;
            SpecVersion = specVersion;
            ScannerPath = scannerPath;
            Indent = indent;
            IgnoreLocale = ignoreLocale;
            UnixSocket = usock;
            Mode = mode;
        }
    }

    /// <summary>The program: runs every registered context over the input and writes one JSON document.</summary>
    public abstract class CalrivioConsole : IDisposable
    {
        /// <summary>
        /// Tag on every message this class logs.
        /// </summary>
        private const string Tag = "CalrivioConsole";

        public abstract Version ParserVersion { get; }
        /// <summary>
        /// Maps each product to its versions. ParseProduct takes the first key and the first
        /// version, in enumeration order, when none is given.
        /// </summary>
        public abstract Dictionary<string, HashSet<string>> KnownProducts { get; }
        protected abstract IEnumerable<ParserContext> CreateParsers(CalrivioContext ctx, ICalrivioLogger rootLog);

        private readonly List<ParserContext> Contexts = new List<ParserContext>();
        /// <summary>
        /// Stays null until RegisterParsers sets it.
        /// </summary>
        private ICalrivioLogger Log;

        /// <summary>The product and its version, the known product's where they are not given; unknown ones are refused.</summary>
        protected (string, string) ParseProduct(ICalrivioLogger log, string product, string version)
        {
            // For example, no product and no version give the first product with its first
            // version. An unknown product or a version not in its set throws ArgumentException.
            product ??= KnownProducts.Keys.First();
            if (!KnownProducts.TryGetValue(product, out var versions))
                throw new ArgumentException($"Unknown product '{product}'");
            version ??= versions.First();
            if (!versions.Contains(version))
                throw new ArgumentException($"Unknown version '{version}' of product '{product}'");
            return (product, version);
        }

        /// <summary>The folder that the bases JSON names under name, relative to the JSON's folder; without a JSON, the current folder.</summary>
        protected string ParseBasesJson(string path, string name)
        {
            if (string.IsNullOrEmpty(path))
                return Directory.GetCurrentDirectory();
            // The folder is relative to the JSON's own folder: "../bases/pe" named in
            // /opt/app/cfg/bases.json gives /opt/app/bases/pe. A JSON without the name throws
            // InvalidDataException.
            var folder = JObject.Parse(File.ReadAllText(path))[name]?.Value<string>()
                ?? throw new InvalidDataException($"Bases json '{path}' has no '{name}' bases");
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, folder));
        }

        protected void RegisterParsers(CalrivioContext ctx, ICalrivioLogger log)
        {
            // LoadLocale and Process log through this field, so it must be set before RunMain.
            Log = log;
            Contexts.AddRange(CreateParsers(ctx, log));
        }

        /// <summary>Writes the default texts of every collection in the registered contexts' assemblies.</summary>
        protected void DumpDefaultLocale(ICalrivioLogger log)
        {
            // Distinct keeps a collection type that several contexts share from being listed
            // twice. Only concrete types with a parameterless constructor are taken, because
            // Activator calls that constructor.
            var collections = Contexts.Select(x => x.GetType().Assembly).Distinct()
                .SelectMany(x => x.GetTypes())
                .Where(x => typeof(LocalizationCollection).IsAssignableFrom(x) && !x.IsAbstract && x.GetConstructor(Type.EmptyTypes) != null)
                .Select(x => (LocalizationCollection)Activator.CreateInstance(x));
            // The result has the shape {collection Name: {field: text}}, the same shape LoadLocale
            // reads. Two collections with the same Name make ToDictionary throw.
            var dump = collections.ToDictionary(x => x.Name, x => LocalizationLoader.Texts(x).ToDictionary(f => f.Name, f => f.GetValue(x)?.ToString()));
            Console.Out.WriteLine(JsonConvert.SerializeObject(dump, Formatting.Indented));
            log.Info(Tag, $"Dumped {dump.Count} localizations");
        }

        private LocalizationLoader LoadLocale(CalrivioContext ctx)
        {
            // A culture such as "de-DE" looks for Res/locale/de-DE.json beside the program. The
            // invariant culture's name is "", which gives the defaults.
            var culture = CultureInfo.CurrentUICulture.Name;
            var path = Path.Combine(AppContext.BaseDirectory, "Res", "locale", culture + ".json");
            if (ctx.IgnoreLocale || culture == "" || !File.Exists(path))
                return new LocalizationLoader();
            Log.Info(Tag, $"Using locale '{path}'");
            return new LocalizationLoader(JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)));
        }

        /// <summary>Runs the mode of ctx; false when no context recognizes the input.</summary>
        protected bool RunMain(CalrivioContext ctx, FileInfo input, FileInfo output)
        {
            var loader = LoadLocale(ctx);
            switch (ctx.Mode)
            {
                case OperatingMode.Ddps:
                {
                    // Standard input is copied into memory because ScratchPad and the parsers seek
                    // in the input.
                    var data = new MemoryStream();
                    using (var stdin = Console.OpenStandardInput())
                        stdin.CopyTo(data);
                    // Process writes nothing when no context recognizes the input.
                    using var stdout = Console.OpenStandardOutput();
                    return Process(ctx, loader, data, stdout);
                }
                case OperatingMode.CalrivioGrpcEmulator:
                    // Serve loops without end and leaves only through an exception.
                    Serve(ctx, loader);
                    return true;
                default:
                {
                    if (input == null)
                        throw new ArgumentException("No input file given (--input)");
                    using var file = input.OpenRead();
                    // The document is built in memory first, so an unrecognized input creates no
                    // output file and writes nothing to standard output.
                    var document = new MemoryStream();
                    if (!Process(ctx, loader, file, document))
                        return false;
                    // The buffer is rewound because writing left its position at the end.
                    document.Position = 0;
                    using var target = output == null ? Console.OpenStandardOutput() : output.Create();
                    document.CopyTo(target);
                    return true;
                }
            }
        }

        /// <summary>Writes the document of the input; false, with nothing written, when no context recognizes it.</summary>
        private bool Process(CalrivioContext ctx, LocalizationLoader loader, Stream input, Stream output)
        {
            var pad = new ScratchPad(input);
            // ToList runs every Recognize before any parsing starts. Several contexts may match,
            // and each one adds its own result.
            var recognized = Contexts.Where(x => x.Recognize(Log, pad)).ToList();
            if (recognized.Count == 0)
            {
                Log.Log(LogLevel.Error, Tag, "No parser recognizes the input", null);
                return false;
            }
            var results = new List<DocumentWriter.Result>();
            foreach (var context in recognized)
            {
                Log.Info(Tag, $"Parsing with '{context.Name}'");
                // leaveOpen is true so the next recognized context can still read the same stream.
                var data = context.CreateParser(Log).LoadFromStream(input, true, default);
                // A context that gives no data is skipped. The document is still written, with an
                // empty results array if every context gives nothing.
                if (data != null)
                    results.Add(new DocumentWriter.Result(context.Name, data, data.ToUI(loader)));
                else
                    Log.Info(Tag, $"'{context.Name}' gives no data");
            }
            DocumentWriter.Write(output, ctx, ParserVersion, results);
            return true;
        }

        /// <summary>Serves connections one after another until the process is stopped.</summary>
        private void Serve(CalrivioContext ctx, LocalizationLoader loader)
        {
            // A socket file left behind by an earlier run would make Bind fail, so it is removed
            // first.
            if (File.Exists(ctx.UnixSocket))
                File.Delete(ctx.UnixSocket);
            using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(ctx.UnixSocket));
            // Up to 16 pending connections wait in the queue.
            listener.Listen(16);
            Log.Info(Tag, $"Listening on '{ctx.UnixSocket}'");
            while (true)
            {
                // Connections are handled one at a time. The next Accept runs only after this
                // connection is answered and closed.
                using var connection = listener.Accept();
                using var stream = new NetworkStream(connection);
                try
                {
                    var data = new MemoryStream();
                    // Reading ends when the client closes its sending side. The document is then
                    // written back over the same connection.
                    stream.CopyTo(data);
                    // The result is ignored. An unrecognized input gets no reply, and the
                    // connection simply closes.
                    Process(ctx, loader, data, stream);
                }
                catch (Exception e)
                {
                    // A failing connection is logged, and the loop goes on to the next one.
                    Log.Log(LogLevel.Error, Tag, "Failed to process a connection", e);
                }
            }
        }

        public void Dispose()
        {
            // Each context is disposed and the list emptied, so the same contexts are not disposed
            // twice.
            foreach (var context in Contexts)
                context.Dispose();
            Contexts.Clear();
            GC.SuppressFinalize(this);
        }
    }
}
