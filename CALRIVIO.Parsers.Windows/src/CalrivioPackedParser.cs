/*
 * Detects packers in a stream by running the context's scanner over it and reducing the resulting
 * scan tree to a list of known packer names. LoadFromStream does the scan and then checks for
 * cancellation. PackersInfo then collects each node's "packer_name" attribute and maps it through
 * the context's KnownPackers table, dropping names that are not in the table.
 */
using System.Collections.Generic;
using CALRIVIO.Parsers.Logging;
using CALRIVIO.UILayout.Model;
using CALRIVIO.Parsers.Windows.Context;
using CALRIVIO.Parsers.Windows.Model;
using CALRIVIO.Scanner;
using CALRIVIO.UILayout.Model.UI;
using SDKScan.Core;
using SDKScan.Core.Scan;
using SDKScan.Core.Tree;
using System;
using System.Linq;
using System.Threading;
using SDKScan.Core.SdkTypes;
using System.IO;
using System.Buffers;
using System.Security;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Serialization;

namespace CALRIVIO.Parsers.Windows
{
    public class CalrivioPackedParser : AbstractParser
    {
        private const string Tag = "CalrivioPackedParser";

        private PackedFileContext Ctx { get; }

        public CalrivioPackedParser(PackedFileContext ctx,ICalrivioLogger log) : base(log)
        {
            Ctx = ctx;
        }

        /// <summary>
        /// The name is lower-cased with the invariant culture before the lookup, so KnownPackers
        /// keys must be lower case to match. A name that is not listed yields null, which
        /// PackersInfo filters out.
        /// </summary>
        private string TranslatePackerName(string name)
        {
            if (name == null)
                return null;

            String knownName = Ctx.KnownPackers.
                GetValueOrDefault(name.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            Log.Info(Tag, $"Translating packer name '{name}' to '{knownName}'");
            return knownName;
        }

        private KPackersInfo PackersInfo(ScanTree tree)
        {
            if (tree == null) 
                return null;

            // The first Distinct avoids repeating the lookup and log line for the same raw name.
            // The second collapses different raw names that translate to the same entry, e.g.
            // 'UPX' and 'upx' both lower to 'upx' and give one result.
            return new KPackersInfo(
                    tree.Select(x => x?["packer_name"] as StringNodeAttr)
                        .Select(x=>x?.Value)
                        .Distinct()
                        .Select(x => TranslatePackerName(x))
                        .Where(x=>x!=null)
                        .Distinct()
                        .ToList()
                );
        }

        public override KRawData LoadFromStream(Stream s,bool leaveOpen, CancellationToken token)
        {
            var scanresult = Ctx.Scanner.Scan(s, null, null, $"sio://{s.GetHashCode():x8}", token);
            token.ThrowIfCancellationRequested();
            return PackersInfo(scanresult);
        }
    }
}
