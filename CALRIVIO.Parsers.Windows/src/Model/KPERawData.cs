/*
 * Serializable root model of a parsed PE file, holding its summary, signature, version info,
 * sections, exports, imports and entropy map, any of which may be null. ToUI builds one top-level
 * list and fills it from these parts in a fixed order. Each part either renders itself or goes
 * through a helper here that returns null when its collection is null or empty. Nulls are filtered
 * out, so only the parts that are present appear.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CALRIVIO.Parsers.CommonModel;
using CALRIVIO.Parsers.Windows.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Windows.Model;

[DataContract]
public partial class KPERawData : KRawData
{
    [DataMember(Name = "summary", EmitDefaultValue = false)]
    public KPESummary Summary;

    [DataMember(Name = "signature", EmitDefaultValue = false)]
    public KPECert Signature;

    [DataMember(Name = "versionInfo", EmitDefaultValue = false)]
    public KPEVersionInfo VersionInfo;

    [DataMember(Name = "sections", EmitDefaultValue = false)]
    public List<KPESection> Sections;

    [DataMember(Name = "exports", EmitDefaultValue = false)]
    public List<KPEExport> Exports;

    [DataMember(Name = "imports", EmitDefaultValue = false)]
    public List<KPEDllImport> Imports;

    [DataMember(Name = "entropyMap", EmitDefaultValue = false)]
    public List<KEntropyMapPoint> EntropyMap;

    public KPERawData()
    {
    }

    public KPERawData(KPESummary summary,
        KPECert signature,
        KPEVersionInfo versionInfo,
        List<KPESection> sections,
        List<KPEExport> exports,
        List<KPEDllImport> imports,
        List<KEntropyMapPoint> entropyMap)
    {
        Summary = summary;
        Signature = signature;
        VersionInfo = versionInfo;
        Sections = sections;
        Exports = exports;
        Imports = imports;
        EntropyMap = entropyMap;
    }

    /// <summary>
    /// Builds a closed list wrapping one dense scrolling table. The columns come from
    /// KPESection.RowHeader, and each section adds one row through ToTableRow, so the header keys
    /// and row keys must agree. Returns null for a null or empty list, so ToUI drops the entry.
    /// </summary>
    private KUILayoutItem UISections(LocalizationLoader ll,
        LocalizationPE loc)
    {
        if (Sections != null && Sections.Count != 0)
        {
            return new KUIList
            {
                Name = loc.Sections,
                Style = [ListStyle.Closed],
                Content =
                [
                    new KUITable
                        {
                            Style =
                            [
                                TableStyle.Scrollbar,
                                TableStyle.Dense
                            ],
                            ItemsToShow = 15
                        }
                        .AddColumns(new KPESection.RowHeader(loc).ToHeader())
                        .AddRows(Sections.Select(x => x.ToTableRow(loc)).ToArray())
                ]
            }.WithNavKey();
        }

        return null;
    }

    /// <summary>
    /// Same shape as UISections, but for exports and with 25 visible rows instead of 15.
    /// </summary>
    private KUILayoutItem UIExports(LocalizationLoader ll,
        LocalizationPE loc)
    {
        if (Exports != null && Exports.Count != 0)
        {
            return new KUIList
            {
                Name = loc.Exports,
                Style = [ListStyle.Closed],
                Content =
                [
                    new KUITable()
                        {
                            Style =
                            [
                                TableStyle.Scrollbar,
                                TableStyle.Dense
                            ],
                            ItemsToShow = 25
                        }
                        .AddColumns(new KPEExport.RowHeader(loc).ToHeader())
                        .AddRows(Exports.Select(x => x.ToTableRow(loc)).ToArray())
                ]
            }.WithNavKey();
        }

        return null;
    }

    /// <summary>
    /// Unlike sections and exports, each DLL becomes its own nested collapsible list rather than a
    /// table row. Each KPEDllImport.ToUI call loads LocalizationPE again through ll.
    /// </summary>
    private KUILayoutItem UIImports(LocalizationLoader ll,
        LocalizationPE loc)
    {
        if (Imports != null && Imports.Count != 0)
        {
            return new KUIList
            {
                Name = loc.Imports,
                Style = [ListStyle.Closed],
                ItemsToShow = 25,
                Content =
                [
                    ..Imports.Select(x => x.ToUI(ll)).Where(x => x != null)
                ]
            }.WithNavKey();
        }

        return null;
    }

    private KUIVal ToUI(LocalizationLoader ll, LocalizationPE loc)
    {
        var list = new KUIList
        {
            Name = loc.InfoHeader,
            Style =
            [
                ListStyle.Closed,
                ListStyle.OptionList
            ]
        };

        // The order here sets the order on screen, with the summary first and the entropy map
        // last. The null-conditional calls and the helpers' null returns are what let Where drop
        // absent parts.
        var el = new List<KUIVal>
            {
                Summary?.ToUI(ll),
                Signature?.ToUI(ll),
                VersionInfo?.ToUI(ll),
                UISections(ll, loc),
                UIExports(ll, loc),
                UIImports(ll, loc),
                UIEntropyMap(ll, loc)
            }
            .Where(x => x != null);

        // The spread copies the filtered sequence into Content once, after every part has been
        // built.
        list.Content = [..el];
        return list.WithNavKey();
    }

    public override KUIVal ToUI(LocalizationLoader ll) => ToUI(ll, ll.Load<LocalizationPE>());
}
