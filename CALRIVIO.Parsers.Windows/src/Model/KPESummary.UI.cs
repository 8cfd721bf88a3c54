/*
 * Lays out the file's summary as a dictionary-styled key-value list. Each field is turned to text
 * with the invariant culture, and a missing field gives a null value instead of being dropped.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CALRIVIO.Parsers.Windows.Localization;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Windows.Model;

public partial class KPESummary
{
    public KUILayoutItem ToUI(LocalizationPE loc)
    {
        // Keeps numbers and dates the same on every machine, whatever its locale.
        var inv = CultureInfo.InvariantCulture;
        return new KUIList
        {
            Name = loc.Summary,
            Style = [ListStyle.Dictionary],
            Content =
            [
                new KUIKeyValue
                {
                    // Is64 becomes "64-bit", "32-bit" or null. The entry point is eight-digit
                    // lowercase hex, so 4096 gives "00001000". Characteristics become a tuple with
                    // one primitive per item.
                    Content =
                    [
                        new(loc.Machine, Machine),
                        new(loc.MachineType, Is64 == null ? null : Is64.Value ? "64-bit" : "32-bit"),
                        new(loc.CompTimestamp, Timestamp?.ToString("u", inv)),
                        new(loc.Entrypoint, EntryPoint?.ToString("x8", inv)),
                        new(loc.SectionCount, Sections?.ToString(inv)),
                        new(loc.CodeSize, CodeSize?.ToString(inv)),
                        new(loc.Characteristics, Characteristics == null ? null : new KUITuple(Characteristics.Select(x => (KUIPrimitive)x).ToArray())),
                        new(loc.LinkerVersion, LinkerVersion),
                        new(loc.OsVersion, OsVersion),
                        new(loc.ImageVersion, ImageVersion),
                        new(loc.Subsystem, Subsystem),
                        new(loc.FileSize, FileSize?.ToString(inv)),
                    ],
                }
            ]
        }.WithNavKey();
    }
}
