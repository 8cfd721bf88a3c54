/*
 * Serializable model of one language block of a PE version resource, holding a language code, a
 * character set and the usual string fields. ToUI renders it as a collapsible list titled with the
 * language's localized name, with the string fields shown as label-value pairs. The public
 * overloads differ only in how localization is supplied. The override forwards to the two-argument
 * public overload with collapsed set to true, which loads LocalizationPE and calls the private
 * builder. The title comes from GetTranslation, a fixed table from language code to localized
 * name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using CALRIVIO.Parsers.Windows.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Windows.Model;

[DataContract]
public class KPELocalizedVersionInfo : KRawData
{
    /// <summary>
    /// Looked up in GetTranslation to title the list. A null or unlisted code gives
    /// loc.LangUnknown.
    /// </summary>
    [DataMember(Name = "languageCode", EmitDefaultValue = false)]
    public ushort? LanguageCode;

    [DataMember(Name = "charSet", EmitDefaultValue = false)]
    public ushort? CharSet;

    [DataMember(Name = "companyName", EmitDefaultValue = false)]
    public string CompanyName;

    [DataMember(Name = "fileDescription", EmitDefaultValue = false)]
    public string FileDescription;

    [DataMember(Name = "fileVersion", EmitDefaultValue = false)]
    public string FileVersion;

    [DataMember(Name = "internalName", EmitDefaultValue = false)]
    public string InternalName;

    [DataMember(Name = "legalCopyright", EmitDefaultValue = false)]
    public string LegalCopyright;

    [DataMember(Name = "originalFileName", EmitDefaultValue = false)]
    public string OriginalFileName;

    [DataMember(Name = "productName", EmitDefaultValue = false)]
    public string ProductName;

    [DataMember(Name = "productVersion", EmitDefaultValue = false)]
    public string ProductVersion;

    public KPELocalizedVersionInfo()
    {
    }

    /// <summary>
    /// Takes every field in declaration order and stores it as given, with no checking or
    /// normalizing.
    /// </summary>
    public KPELocalizedVersionInfo(ushort? languageCode, ushort? charSet, string companyName, string fileDescription,
        string fileVersion, string internalName, string legalCopyright, string originalFileName, string productName,
        string productVersion)
    {
        LanguageCode = languageCode;
        CharSet = charSet;
        CompanyName = companyName;
        FileDescription = fileDescription;
        FileVersion = fileVersion;
        InternalName = internalName;
        LegalCopyright = legalCopyright;
        OriginalFileName = originalFileName;
        ProductName = productName;
        ProductVersion = productVersion;
    }

    private KUILayoutItem ToUI(
        LocalizationPE loc,
        bool collapsed)
    {
        // The table is rebuilt on each call from the current localization, so the names follow the
        // loaded language. For example, LanguageCode 0x0407 finds loc.LangGerman, while 0x0C07,
        // which is not in the table, falls back to loc.LangUnknown.
        var trans = GetTranslation(loc);
        var name = LanguageCode.HasValue && trans.TryGetValue(LanguageCode.Value, out var languageName)
            ? languageName
            : loc.LangUnknown;

        // Collapse is always applied. PivotTable is added only when collapsed is true, which is
        // the case for the parameterless override.
        var style = new HashSet<ListStyle>
        {
            ListStyle.Collapse
        };

        if (collapsed)
        {
            style.Add(ListStyle.PivotTable);
        }

        return new KUIList
        {
            Name = name,
            Style = style,
            Content =
            [
                new KUIKeyValue()
                {
                    // Fields are shown in this fixed order as label-value pairs with localized
                    // labels. A null field is passed to KUIKeyValuePair as it is.
                    Content =
                    [
                        new KUIKeyValuePair(loc.LVCompanyName, CompanyName),
                        new KUIKeyValuePair(loc.LVFileDescription, FileDescription),
                        new KUIKeyValuePair(loc.LVFileVersion, FileVersion),
                        new KUIKeyValuePair(loc.LVInternalName, InternalName),
                        new KUIKeyValuePair(loc.LVLegalCopyright, LegalCopyright),
                        new KUIKeyValuePair(loc.LVOriginalFileName, OriginalFileName),
                        new KUIKeyValuePair(loc.LVProductName, ProductName)
                    ],
                    ItemsToShow = 10
                }
            ]
        };
    }

    /// <summary>
    /// This resolves to the public (LocalizationLoader, bool) overload below, not the private one,
    /// because ll is a LocalizationLoader.
    /// </summary>
    public override KUILayoutItem ToUI(LocalizationLoader ll) => ToUI(ll, collapsed: true);

    public KUILayoutItem ToUI(LocalizationLoader ll, bool collapsed) => ToUI(ll.Load<LocalizationPE>(), collapsed);

    /// <summary>
    /// Keys are 16-bit language codes compared exactly, so a regional variant that is not listed
    /// finds no entry. Callers must therefore use TryGetValue, as ToUI does.
    /// </summary>
    private Dictionary<ushort, KUIPrimitive> GetTranslation(
        LocalizationPE loc)
    {
        return new()
        {
            { 0x0401, loc.LangArabic },
            { 0x0402, loc.LangBulgarian },
            { 0x0403, loc.LangCatalan },
            { 0x0404, loc.LangTraditionalChinese },
            { 0x0405, loc.LangCzech },
            { 0x0406, loc.LangDanish },
            { 0x0407, loc.LangGerman },
            { 0x0408, loc.LangGreek },
            { 0x0409, loc.LangUSEnglish },
            { 0x040A, loc.LangCastilianSpanish },
            { 0x040B, loc.LangFinnish },
            { 0x040C, loc.LangFrench },
            { 0x040D, loc.LangHebrew },
            { 0x040E, loc.LangHungarian },
            { 0x040F, loc.LangIcelandic },
            { 0x0410, loc.LangItalian },
            { 0x0411, loc.LangJapanese },
            { 0x0412, loc.LangKorean },
            { 0x0413, loc.LangDutch },
            { 0x0414, loc.LangNorwegianBokmal },
            { 0x0415, loc.LangPolish },
            { 0x0416, loc.LangPortugueseBrazil },
            { 0x0417, loc.LangRhaetoRomanic },
            { 0x0418, loc.LangRomanian },
            { 0x0419, loc.LangRussian },
            { 0x041A, loc.LangCroatoSerbianLatin },
            { 0x041B, loc.LangSlovak },
            { 0x041C, loc.LangAlbanian },
            { 0x041D, loc.LangSwedish },
            { 0x041E, loc.LangThai },
            { 0x041F, loc.LangTurkish },
            { 0x0420, loc.LangUrdu },
            { 0x0421, loc.LangBahasa },
            { 0x0804, loc.LangSimplifiedChinese },
            { 0x0807, loc.LangSwissGerman },
            { 0x0809, loc.LangUKEnglish },
            { 0x080A, loc.LangSpanishMexico },
            { 0x080C, loc.LangBelgianFrench },
            { 0x0810, loc.LangSwissItalian },
            { 0x0813, loc.LangBelgianDutch },
            { 0x0814, loc.LangNorwegianNynorsk },
            { 0x0816, loc.LangPortuguesePortugal },
            { 0x081A, loc.LangSerboCroatianCyrillic },
            { 0x0C0C, loc.LangCanadianFrench },
            { 0x100C, loc.LangSwissFrench }
        };
    }
}
