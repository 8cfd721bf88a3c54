/*
 * Defines the raw-data base class and the layout elements that parsers build and DocumentWriter
 * serializes. Each element writes a "type" tag from its class beside its DataMember fields, and
 * fields marked EmitDefaultValue false are left out when null. Implicit conversions let plain
 * strings stand where primitives or values are expected, and a null string converts to null rather
 * than to an empty primitive.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.UILayout.Model
{
    /// <summary>Data of one report: written through its DataContract names, drawn through ToUI.</summary>
    [DataContract]
    public abstract class KRawData
    {
        /// <summary>The layout of the data, or null when it has none of its own.</summary>
        public virtual KUIVal ToUI(LocalizationLoader ll) => null;

        /// <summary>Text fit for display: control characters dropped, trimmed.</summary>
        protected static string CleanupString(string s) => s == null ? null : new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();
    }
}

namespace CALRIVIO.UILayout.Model.UI
{
    /// <summary>An element of the layout; written with a type tag and its fields.</summary>
    [DataContract]
    public abstract class KUIVal
    {
        /// <summary>
        /// Each subclass returns a fixed tag: "primitive", "list", "table", "tuple" or "keyValue".
        /// </summary>
        [DataMember(Name = "type")]
        public abstract string Type { get; }

        /// <summary>
        /// A null string stays null, so a missing value serializes as JSON null.
        /// </summary>
        public static implicit operator KUIVal(string s) => s == null ? null : new KUIPrimitive(s);
    }

    [DataContract]
    public class KUIPrimitive : KUIVal
    {
        public override string Type => "primitive";

        [DataMember(Name = "value")]
        public string Value;

        public KUIPrimitive(string value)
        {
            Value = value;
        }

        public static implicit operator KUIPrimitive(string s) => s == null ? null : new KUIPrimitive(s);

        /// <summary>
        /// WithNavKey reads a list's name through this.
        /// </summary>
        public override string ToString() => Value;
    }

    [DataContract]
    public abstract class KUILayoutItem : KUIVal
    {
        /// <summary>Set for items that a consumer lists in its navigation.</summary>
        [DataMember(Name = "navKey", EmitDefaultValue = false)]
        public string NavKey;
    }

    /// <summary>
    /// Written by name, such as "Dictionary", not by number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ListStyle
    {
        Compact,
        Collapse,
        PivotTable,
        Closed,
        OptionList,
        Dictionary,
        Table,
    }

    [DataContract]
    public class KUIList : KUILayoutItem
    {
        public override string Type => "list";

        /// <summary>
        /// A null name, style, count or content is omitted from the JSON.
        /// </summary>
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public KUIVal Name;
        [DataMember(Name = "style", EmitDefaultValue = false)]
        public HashSet<ListStyle> Style;
        [DataMember(Name = "itemsToShow", EmitDefaultValue = false)]
        public int? ItemsToShow;
        [DataMember(Name = "content", EmitDefaultValue = false)]
        public List<KUIVal> Content;

        /// <summary>Marks the list for navigation under its name.</summary>
        public KUILayoutItem WithNavKey()
        {
            // Uses the name's text. A list without a name gets a null key, which is then omitted.
            NavKey = Name?.ToString();
            return this;
        }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum TableStyle
    {
        Scrollbar,
        Dense,
    }

    [DataContract]
    public class KUITableHeaderItem
    {
        [DataMember(Name = "key")]
        public string Key;
        [DataMember(Name = "title")]
        public KUIPrimitive Title;

        public KUITableHeaderItem(string key, KUIPrimitive title)
        {
            Key = key;
            Title = title;
        }
    }

    /// <summary>One row of a table: cell values by column key.</summary>
    public class KUITableRow : Dictionary<string, object>
    {
    }

    [DataContract]
    public class KUITable : KUIVal
    {
        public override string Type => "table";

        [DataMember(Name = "style", EmitDefaultValue = false)]
        public HashSet<TableStyle> Style;
        [DataMember(Name = "itemsToShow", EmitDefaultValue = false)]
        public int? ItemsToShow;
        /// <summary>
        /// Columns and Rows start empty, so the Add methods need no setup and empty arrays are
        /// still written.
        /// </summary>
        [DataMember(Name = "columns")]
        public List<KUITableHeaderItem> Columns = new List<KUITableHeaderItem>();
        [DataMember(Name = "rows")]
        public List<KUITableRow> Rows = new List<KUITableRow>();

        /// <summary>
        /// Returns the table itself so that calls can be chained.
        /// </summary>
        public KUITable AddColumns(params KUITableHeaderItem[] columns)
        {
            Columns.AddRange(columns);
            return this;
        }

        public KUITable AddRows(params KUITableRow[] rows)
        {
            Rows.AddRange(rows);
            return this;
        }
    }

    [DataContract]
    public class KUITuple : KUIVal
    {
        public override string Type => "tuple";

        [DataMember(Name = "items")]
        public List<KUIPrimitive> Items;

        /// <summary>
        /// The given items are copied into a new list.
        /// </summary>
        public KUITuple(params KUIPrimitive[] items)
        {
            Items = items.ToList();
        }
    }

    [DataContract]
    public class KUIKeyValuePair
    {
        [DataMember(Name = "key")]
        public KUIVal Key;
        [DataMember(Name = "value")]
        public KUIVal Value;

        /// <summary>
        /// The string passes through the implicit conversion, so null stays null.
        /// </summary>
        public KUIKeyValuePair(KUIPrimitive key, string value)
        {
            Key = key;
            Value = value;
        }

        public KUIKeyValuePair(KUIPrimitive key, KUITuple value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>
        /// A number such as 42 becomes the text "42" under the invariant culture, and null stays
        /// null.
        /// </summary>
        public KUIKeyValuePair(KUIPrimitive key, uint? value)
        {
            Key = key;
            Value = value?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lets a number such as an offset be the key: 4096 becomes "4096".
        /// </summary>
        public KUIKeyValuePair(ulong? key, string value)
        {
            Key = key?.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Value = value;
        }
    }

    [DataContract]
    public class KUIKeyValue : KUIVal
    {
        public override string Type => "keyValue";

        [DataMember(Name = "itemsToShow", EmitDefaultValue = false)]
        public int? ItemsToShow;
        /// <summary>
        /// Written even when null, since EmitDefaultValue is not turned off here.
        /// </summary>
        [DataMember(Name = "content")]
        public List<KUIKeyValuePair> Content;
    }
}
