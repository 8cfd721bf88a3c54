/*
 * Serializable model of one imported DLL, made of its name and the functions taken from it, each a
 * KPEImport. ToUI turns it into a collapsible list with a single key-value block that pairs each
 * function's Ordinal with its Name. KPERawData gathers one such list per DLL under its imports
 * section.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CALRIVIO.Parsers.Windows.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Windows.Model;

[DataContract]
public class KPEDllImport : KRawData
{
    [DataMember(Name = "dllName", EmitDefaultValue = false)]
    public string DllName;

    [DataMember(Name = "functions", EmitDefaultValue = false)]
    public List<KPEImport> Functions;

    public KPEDllImport()
    {
    }

    public KPEDllImport(string dllName, List<KPEImport> functions)
    {
        DllName = dllName;
        Functions = functions;
    }

    private KUIVal ToUI(
        LocalizationLoader ll,
        LocalizationPE loc)
    {
        // A null Functions list gives an empty key-value block instead of failing. The DLL name
        // goes through CleanupString before it is shown.
        return new KUIList
        {
            Name = CleanupString(DllName),
            Style =
            [
                ListStyle.Collapse,
                ListStyle.PivotTable
            ],
            Content =
            [
                new KUIKeyValue()
                {
                    ItemsToShow = 25,
                    Content =
                        Functions == null
                            ? []
                            : Functions.Select(x => new KUIKeyValuePair(x.Ordinal, x.Name)).ToList()
                }
            ]
        };
    }

    public override KUIVal ToUI(LocalizationLoader ll) => ToUI(ll, ll.Load<LocalizationPE>());
}
