/*
 * Stores one PE section as a data contract and turns it into a UI table row; the nested RowHeader
 * builds the matching column headers from LocalizationPE strings. Both use the same seven column
 * keys, Name through Entropy, so each row cell lines up with its header item by key. Every member
 * is nullable or a reference type and is left out of serialized output when null.
 */
using CALRIVIO.Parsers.Windows.Localization;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System;
using System.Runtime.Serialization;

namespace CALRIVIO.Parsers.Windows.Model;

[DataContract]
public class KPESection : KRawData
{
    [DataMember(Name = "name", EmitDefaultValue = false)]
    public string Name;
    [DataMember(Name = "offset", EmitDefaultValue = false)]
    public ulong? Offset;
    [DataMember(Name = "rawSize", EmitDefaultValue = false)]
    public ulong? RawSize;
    [DataMember(Name = "rva", EmitDefaultValue = false)]
    public ulong? RVA;
    [DataMember(Name = "size", EmitDefaultValue = false)]
    public ulong? Size;

    [DataMember(Name = "flags", EmitDefaultValue = false)]
    public string[] Flags;
    [DataMember(Name = "entropy", EmitDefaultValue = false)]
    public double? Entropy;
    public KPESection() { }
    public KPESection(
        string name, ulong? offset, ulong? rawSize, ulong? rVA, ulong? size, string[] flags, double? ent)
    {
        Name = name;
        Offset = offset;
        RawSize = rawSize;
        RVA = rVA;
        Size = size;
        Flags = flags;
        Entropy = ent;
    }

    /// <summary>
    /// Offset and sizes are written as lowercase hex padded to at least six digits, e.g. 4096
    /// becomes "001000". A null field gives a null cell, and flags are joined with " | ", e.g.
    /// ["CODE", "EXECUTE"] becomes "CODE | EXECUTE".
    /// </summary>
    public KUITableRow ToTableRow(LocalizationPE ll) => new KUITableRow()
    {
        {"Name", CleanupString(Name)},
        {"Offset", Offset?.ToString("x6")},
        {"RawSize", RawSize?.ToString("x6")},
        {"RVA", RVA?.ToString("x6")},
        {"Size", Size?.ToString("x6")},
        {"Flags", Flags == null ? null : string.Join(" | ", Flags)},
        {"Entropy", Entropy }
    };

    public class RowHeader
    {
        public KUIPrimitive Name;
        public KUIPrimitive Offset;
        public KUIPrimitive RawSize;
        public KUIPrimitive RVA;
        public KUIPrimitive Size;
        public KUIPrimitive Flags;
        public KUIPrimitive Entropy;
        /// <summary>
        /// Copies the section column labels from the given localization, so the header text follows
        /// whichever LocalizationPE was loaded.
        /// </summary>
        public RowHeader(LocalizationPE loc)
        {
            Name = loc.SecName;
            Offset = loc.SecOffset;
            RawSize = loc.SecRawSize;
            RVA = loc.SecRVA;
            Size = loc.SecSize;
            Flags = loc.SecFlags;
            Entropy = loc.SecEntropy;
        }
        /// <summary>
        /// The keys must match those in ToTableRow or the cells won't line up with their columns.
        /// </summary>
        public KUITableHeaderItem[] ToHeader() => [
            new("Name", Name),
            new("Offset", Offset),
            new("RawSize", RawSize),
            new("RVA", RVA),
            new("Size", Size),
            new("Flags", Flags),
            new("Entropy", Entropy),
        ];
    }
}
