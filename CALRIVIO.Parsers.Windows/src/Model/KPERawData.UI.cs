/*
 * Shows the entropy map as one closed list holding a single tuple of values, one per window, in
 * map order.
 */
using System.Globalization;
using System.Linq;
using CALRIVIO.Parsers.Windows.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Windows.Model;

public partial class KPERawData
{
    /// <summary>The entropy of each window of the file, in file order; null without a map.</summary>
    private KUILayoutItem UIEntropyMap(LocalizationLoader ll, LocalizationPE loc)
    {
        // A missing or empty map gives no list at all, so the section is left out.
        if (EntropyMap == null || EntropyMap.Count == 0)
            return null;

        return new KUIList
        {
            Name = loc.EntropyMap,
            Style = [ListStyle.Closed],
            Content =
            [
                new KUIKeyValue
                {
                    // Each value keeps at most three decimals: 7.91234 becomes "7.912" and 8
                    // becomes "8".
                    Content =
                    [
                        new(loc.Entropy, new KUITuple(EntropyMap.Select(x => (KUIPrimitive)x.Entropy.ToString("0.###", CultureInfo.InvariantCulture)).ToArray()))
                    ]
                }
            ]
        }.WithNavKey();
    }
}
