/*
 * Turns each string table of a version block into one localized version record, reading the
 * standard version strings by key. The records are produced lazily, one per table, as the caller
 * enumerates them.
 */
using System.Collections.Generic;
using System.Linq;
using CALRIVIO.Parsers.Windows.Model;
using PEInspector.PEVersion;

namespace CALRIVIO.Parsers.Windows
{
    public partial class CalrivioPeParser
    {
        /// <summary>One entry per StringFileInfo table, its language and code page taken from the table's key.</summary>
        private IEnumerable<KPELocalizedVersionInfo> LocalizedVersions(VIFixedBlock b)
        {
            foreach (var table in b.StringTables)
            {
                var (lang, codepage) = VersionLang(table.Key);
                // An entry that isn't a VIString gives null here rather than failing, so that
                // field is null in the record.
                string Str(string key) => (table[key] as VIString)?.Value;
                yield return new KPELocalizedVersionInfo(lang, codepage, Str("CompanyName"), Str("FileDescription"),
                    Str("FileVersion"), Str("InternalName"), Str("LegalCopyright"), Str("OriginalFilename"),
                    Str("ProductName"), Str("ProductVersion"));
            }
        }
    }
}
