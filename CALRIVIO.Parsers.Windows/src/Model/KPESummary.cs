/*
 * Holds a PE file's header summary as a data contract: machine, bitness, timestamp, entry point,
 * section count, code and file sizes, version strings, subsystem and characteristics. Members are
 * left out of serialized output when null. The constructor copies each argument into one field.
 * For display, the override loads the LocalizationPE collection from the loader and passes it to
 * the ToUI overload that takes it.
 */
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using System;
using System.Runtime.Serialization;
using CALRIVIO.Parsers.Windows.Localization;

namespace CALRIVIO.Parsers.Windows.Model;

[DataContract]
public partial class KPESummary : KRawData
{
    [DataMember(Name = "machine", EmitDefaultValue = false)]
    public string Machine;
    /// <summary>
    /// The default of a nullable bool is null, so only a missing value is omitted. False is still
    /// written.
    /// </summary>
    [DataMember(Name = "is64", EmitDefaultValue = false)]
    public bool? Is64;
    [DataMember(Name = "timestamp", EmitDefaultValue = false)]
    public DateTime? Timestamp;
    [DataMember(Name = "entrypoint", EmitDefaultValue = false)]
    public long? EntryPoint;
    /// <summary>
    /// Serialized as "sectionCount" and holds a count of sections, not the sections themselves.
    /// </summary>
    [DataMember(Name = "sectionCount", EmitDefaultValue = false)]
    public int? Sections;
    [DataMember(Name = "codeSize", EmitDefaultValue = false)]
    public long? CodeSize;

    [DataMember(Name = "characteristics", EmitDefaultValue = false)]
    public string[] Characteristics;
    [DataMember(Name = "linkerVersion", EmitDefaultValue = false)]
    public string LinkerVersion;
    [DataMember(Name = "osVersion", EmitDefaultValue = false)]
    public string OsVersion;
    [DataMember(Name = "imageVersion", EmitDefaultValue = false)]
    public string ImageVersion;
    [DataMember(Name = "subsystem", EmitDefaultValue = false)]
    public string Subsystem;

    [DataMember(Name = "fileSize", EmitDefaultValue = false)]
    public long? FileSize;
    public KPESummary() { }
    public KPESummary(
        string machine,  bool? is64, DateTime? ts, long? ep, int? sect, long? codeSize, string[] characters,
        string linkv, string osv, string imgv, string subsystem, long? fileSize)
    {
        Machine = machine;
        Is64 = is64;
        Timestamp = ts;
        EntryPoint = ep;
        Sections = sect;
        CodeSize = codeSize;
        Characteristics = characters;
        LinkerVersion = linkv;
        OsVersion = osv;
        ImageVersion = imgv;
        Subsystem = subsystem;
        FileSize = fileSize;
    }
    /// <summary>
    /// Loading the PE localization here keeps callers to a single loader argument, whatever strings
    /// the display needs.
    /// </summary>
    public override KUILayoutItem ToUI(LocalizationLoader ll) => ToUI(ll.Load<LocalizationPE>());
}
