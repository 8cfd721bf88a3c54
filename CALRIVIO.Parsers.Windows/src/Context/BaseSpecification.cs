using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.Parsers.Context;
using CALRIVIO.Scanner;
using SDKScan.Core;
using SDKScan.Core.SdkTypes;

namespace CALRIVIO.Parsers.Windows.Context
{
    /// <summary>Specification about how and where to retrieve unpacker signatures</summary>
    public class BaseSpecification
    {
        /// <summary>Path where signatures are located</summary>
        public string Path;
        /// <summary>Optional mft path</summary>
        public string Mft;
        /// <summary>Optional kdl path</summary>
        public string Kdl;

        /// <summary>Constructs a base specification</summary>
        /// <param name="path">Path where signatures are located</param>
        /// <param name="mft">Optional mft path</param>
        /// <param name="kdl">Optional kdl path</param>
        public BaseSpecification(string path, string mft, string kdl)
        {
            Path = path;
            Mft = mft;
            Kdl = kdl;
        }
    }
    
    /// <summary>Context for packed file detection (PEiD)</summary>
    public class PackedFileContext : ParserContext
    {
        /// <summary>Name of the context</summary>
        public override string Name => "Packed Info";

        public readonly UnpScanner Scanner;
        public readonly Dictionary<string, string> KnownPackers;

        /// <summary>
        /// Maps scanner trace levels to log levels. Any level not listed, TRACE_NONE included, is
        /// reported as Fatal.
        /// </summary>
        private LogLevel ResolveTraceLevel(TRACE_LEVEL t)
        {
            switch (t)
            {
                case TRACE_LEVEL.TRACE_INFO: return LogLevel.Debug;
                case TRACE_LEVEL.TRACE_PLUGIN_INIT: return LogLevel.Debug;
                case TRACE_LEVEL.TRACE_PLUGIN_INFO: return LogLevel.Info;
                case TRACE_LEVEL.TRACE_VERBOSE: return LogLevel.Warning;
                case TRACE_LEVEL.TRACE_ALLMESS: return LogLevel.Error;
                default: return LogLevel.Fatal;
            }
        }

        private bool IsMachO(uint magic)
        {
            // Mach-O magic values for thin 32- and 64-bit files and for universal files, in both
            // byte orders. BitConverter reads the header in the machine's byte order, so the
            // swapped forms must be listed too.
            if (magic != 0xFEEDFACE && magic != 0xFEEDFACF &&
                magic != 0xCEFAEDFE && magic != 0xCFFAEDFE &&
                magic != 0xCAFEBABE && magic != 0xCAFEBABF &&
                magic != 0xBEBAFECA && magic != 0xBFBAFECA)
                return false;
            return true;
        }

        /// <summary>Constructs a packed file detection context</summary>
        /// <param name="rootLog">Log root</param>
        /// <param name="scannerPath">Scanner library path (CS.DLL)</param>
        /// <param name="product">Product</param>
        /// <param name="version">Version</param>
        /// <param name="baseSpec">Base specification</param>
        public PackedFileContext(ICalrivioLogger rootLog, string scannerPath, string product, string version, bool scannerTrace, BaseSpecification baseSpec) : base(rootLog)
        {
            if (baseSpec == null) throw new ArgumentNullException(nameof(baseSpec));
            var p = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // packers.json is looked up in a Res folder beside this assembly. If that directory
            // cannot be determined, the path is empty, File.Exists returns false and the
            // IOException below is thrown.
            var packersPath = p == null ? "" : Path.Combine(p, "Res", "packers.json");
            if (!File.Exists(packersPath)) throw new IOException("Packers json not found");
            // The file must hold one JSON object whose properties map packer names to values. Any
            // other top level makes the cast yield null and Properties() throw. Non-string values
            // are stored as their JSON text.
            KnownPackers = (JsonConvert.DeserializeObject(File.ReadAllText(packersPath)) as JObject).Properties().ToDictionary(x => x.Name, x => x.Value.ToString());
            var args = KScanner.InitializeArgs(baseSpec.Path, baseSpec.Mft, baseSpec.Kdl);
            KScanner.RegisterSdkResolver(scannerPath);
            Scanner = new UnpScanner(args, 33554432, product, version);
            // Attached before ReloadBases so anything the scanner logs while loading bases is
            // forwarded. The ?. lets the callback run even when rootLog is null.
            Scanner.LogCallback += (t, s, e) => rootLog?.Log(ResolveTraceLevel(t), "scan", s, e);
            Scanner.LogLevel = scannerTrace ? TRACE_LEVEL.TRACE_INFO : TRACE_LEVEL.TRACE_NONE;
            try { Scanner.ReloadBases(); }
            catch { Scanner.Dispose(); throw; }
        }

        /// <summary>Creates a specialized parser</summary>
        /// <param name="log">Logger to use for the writer and parser</param>
        /// <returns>Packed file parser</returns>
        public override AbstractParser CreateParser(ICalrivioLogger log) => new CalrivioPackedParser(this, log);

        /// <summary>Checks if the file is a Windows, ELF or Mach-O executable</summary>
        /// <param name="log">Log for writing</param>
        /// <param name="data">Data of the file to scan</param>
        /// <returns>True if the data matches specification</returns>
        public override bool Recognize(ICalrivioLogger log, ScratchPad data)
        {
            // All three checks require at least four header bytes, so a shorter file is never
            // recognized, even one starting with "MZ".
            var header = data.GetHeader(4);
            if (header.Length >= 4 && header[0] == 'M' && header[1] == 'Z') return true;
            if (header.Length >= 4 && header[0] == 0x7f && header[1] == 'E' && header[2] == 'L' && header[3] == 'F') return true;
            if (header.Length >= 4 && IsMachO(System.BitConverter.ToUInt32(header))) return true;
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Scanner is disposed after the base cleanup, whatever the value of disposing.
            Scanner.Dispose();
        }
    }
}
