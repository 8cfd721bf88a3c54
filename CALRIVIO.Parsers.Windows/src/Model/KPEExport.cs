/*
 * Serializable model of one exported symbol, with an optional ordinal and an optional address.
 * ToTableRow gives a row keyed by the column ids "Name", "Ordinal" and "Address", and the nested
 * RowHeader builds the matching localized header. KPERawData uses both to fill its exports table.
 */
using System.Runtime.Serialization;
using CALRIVIO.Parsers.Windows.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Windows.Model;

[DataContract]
public class KPEExport : KRawData
{
    [DataMember(Name = "name", EmitDefaultValue = false)]
    public string Name;

    [DataMember(Name = "ordinal", EmitDefaultValue = false)]
    public ulong? Ordinal;

    [DataMember(Name = "address", EmitDefaultValue = false)]
    public ulong? Address;

    public KPEExport()
    {
    }

    public KPEExport(string name, ulong? ordinal, ulong? address)
    {
        Name = name;
        Ordinal = ordinal;
        Address = address;
    }

    /// <summary>
    /// Address is shown as lowercase hex padded to at least six digits, so 0x1A2B becomes "001a2b".
    /// A missing address or ordinal leaves its cell null. The row keys must match the ids in
    /// RowHeader.ToHeader, or the cells will not line up with the columns.
    /// </summary>
    public KUITableRow ToTableRow(
        LocalizationPE ll) =>
        new()
        {
            { "Name", CleanupString(Name) },
            { "Ordinal", Ordinal },
            { "Address", Address.HasValue ? Address.Value.ToString("x6") : null }
        };

    public class RowHeader
    {
        public KUIPrimitive Name;
        public KUIPrimitive Ordinal;
        public KUIPrimitive Address;

        public RowHeader(
            LocalizationPE loc)
        {
            Name = loc.ExpName;
            Ordinal = loc.ExpOrdinal;
            Address = loc.ExpAddress;
        }

        public KUITableHeaderItem[] ToHeader() => new KUITableHeaderItem[]
        {
            new("Name", Name),
            new("Ordinal", Ordinal),
            new("Address", Address)
        };
    }
}
