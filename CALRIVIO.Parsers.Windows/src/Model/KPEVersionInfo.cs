/*
 * Holds a PE version resource and renders it as one dictionary-style UI list. The resource covers
 * fixed file and product versions, target OS, file type, subtype and localized entries. The first
 * list item is a key-value block of the fixed fields. Each localized entry's own UI follows in
 * order, with null results dropped. The public override loads LocalizationPE and calls the private
 * builder.
 */
using CALRIVIO.Parsers.Windows.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Windows.Model;

[DataContract]
public class KPEVersionInfo : KRawData
{
    [DataMember(Name = "fileVersion", EmitDefaultValue = false)]
    public string FileVersion;
    [DataMember(Name = "productVersion", EmitDefaultValue = false)]
    public string ProductVersion;

    [DataMember(Name = "fileOs", EmitDefaultValue = false)]
    public string[] FileOs;
    [DataMember(Name = "fileType", EmitDefaultValue = false)]
    public string FileType;
    [DataMember(Name = "fileSubtype", EmitDefaultValue = false)]
    public uint? FileSubtype;

    [DataMember(Name = "localizedInfo", EmitDefaultValue = false)]
    public KPELocalizedVersionInfo[] LocalizedInfo;
    public KPEVersionInfo() { }
    public KPEVersionInfo(
        string fileVersion, string productVersion, string[] fileOs, string fileType, uint? fileSubtype,
        KPELocalizedVersionInfo[] localizedInfo)
    {
        FileVersion = fileVersion;
        ProductVersion = productVersion;
        FileOs = fileOs;
        FileType = fileType;
        FileSubtype = fileSubtype;
        LocalizedInfo = localizedInfo;
    }

    /// <summary>
    /// Only the first localized entry (index 0) gets false as its second argument. Three entries
    /// give false, true, true. A null LocalizedInfo leaves just the fixed block.
    /// </summary>
    KUILayoutItem ToUI(LocalizationLoader ll, LocalizationPE loc, bool collapsed) => new KUIList
    {
        Name = loc.VersionInfo, 
        Style = [ListStyle.Dictionary],
        Content = new List<KUIVal>
        {
            new KUIKeyValue
            {
                // FileOs strings are wrapped as a tuple of primitives. A null array gives a null
                // value, not an empty tuple.
                Content =
                [
                    new(loc.VFileVersion, FileVersion),
                    new(loc.VProductVersion, ProductVersion),
                    new(loc.VFileOs,
                        FileOs==null? null : new KUITuple(FileOs.Select(x => (KUIPrimitive)x).ToArray())),
                    new(loc.VFileType, FileType),
                    new(loc.VFileSubtype, FileSubtype),
                ],
                ItemsToShow = 10, 
            }
        }.Concat(
            LocalizedInfo==null? [] : 
            LocalizedInfo.Select((x, i) => x.ToUI(ll, i!=0)).
            Where(x => x != null)
        ).ToList()
    }.WithNavKey();

    /// <summary>
    /// Passes true for collapsed and uses the PE localization for all labels, including the list
    /// name.
    /// </summary>
    public override KUILayoutItem ToUI(LocalizationLoader ll) => ToUI(ll, ll.Load<LocalizationPE>(), true);
}
