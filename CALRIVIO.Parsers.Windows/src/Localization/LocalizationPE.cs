/*
 * Builds a set of English display labels for executable analysis output, kept as read-only
 * KUIPrimitive fields on a LocalizationCollection subclass whose Name override returns "pe". Each
 * field initializer builds its own KUIPrimitive from a fixed string when a LocalizationPE instance
 * is constructed. The fields fall into groups: header and summary facts, certificate details,
 * version resource entries, section, export and import tables, an entropy map, and a list of
 * language names.
 */
using CALRIVIO.UILayout.Model.UI;
using CALRIVIO.UILayout;

namespace CALRIVIO.Parsers.Windows.Localization
{
    /// <summary>Localized strings for executables output</summary>
    public class LocalizationPE : LocalizationCollection
    {
        /// <summary>
        /// The collection reports the fixed short name "pe" through this override; the label fields
        /// below carry no name of their own beyond their text.
        /// </summary>
        public override string Name => "pe";

        /// <summary>
        /// Labels for the top-level header and summary values. Being readonly, each reference is
        /// fixed once the instance is built, and every LocalizationPE instance gets its own set of
        /// KUIPrimitive objects.
        /// </summary>
        public readonly KUIPrimitive InfoHeader = new KUIPrimitive("PE Info");
        public readonly KUIPrimitive Summary = new KUIPrimitive("Summary");
        public readonly KUIPrimitive Machine = new KUIPrimitive("Target Machine");
        public readonly KUIPrimitive MachineType = new KUIPrimitive("Machine Type");
        public readonly KUIPrimitive CompTimestamp = new KUIPrimitive("Compilation Timestamp");
        public readonly KUIPrimitive Entrypoint = new KUIPrimitive("Entrypoint");
        public readonly KUIPrimitive SectionCount = new KUIPrimitive("Section Count");
        public readonly KUIPrimitive CodeSize = new KUIPrimitive("CodeSize");
        public readonly KUIPrimitive Characteristics = new KUIPrimitive("Characteristics");
        public readonly KUIPrimitive LinkerVersion = new KUIPrimitive("LinkerVersion");
        public readonly KUIPrimitive OsVersion = new KUIPrimitive("OsVersion");
        public readonly KUIPrimitive ImageVersion = new KUIPrimitive("ImageVersion");
        public readonly KUIPrimitive Subsystem = new KUIPrimitive("Subsystem");
        /// <summary>
        /// FileSize ends the summary group; the blank line after it separates it from the
        /// certificate labels.
        /// </summary>
        public readonly KUIPrimitive FileSize = new KUIPrimitive("File Size");
        
        /// <summary>
        /// Certificate holds the group heading; the Cert-prefixed fields that follow label the
        /// individual certificate properties.
        /// </summary>
        public readonly KUIPrimitive Certificate = new KUIPrimitive("Certificate");
        public readonly KUIPrimitive CertSigned = new KUIPrimitive("Signed");
        public readonly KUIPrimitive CertValidFrom = new KUIPrimitive("Valid From");
        public readonly KUIPrimitive CertValidTo = new KUIPrimitive("Valid To");
        public readonly KUIPrimitive CertSerial = new KUIPrimitive("Serial Number");
        public readonly KUIPrimitive CertThumbprint = new KUIPrimitive("Thumbprint");
        public readonly KUIPrimitive CertSubject = new KUIPrimitive("Certificate Subject");
        public readonly KUIPrimitive CertIssuer = new KUIPrimitive("Certificate Issuer");
        public readonly KUIPrimitive CertDistName = new KUIPrimitive("Distinguished Name");

        /// <summary>
        /// VersionInfo is the group heading. The V-prefixed fields label the version, OS, type and
        /// subtype entries, and the LV-prefixed fields label the string entries such as company and
        /// product name.
        /// </summary>
        public readonly KUIPrimitive VersionInfo = new KUIPrimitive("Version Info");
        public readonly KUIPrimitive VFileVersion = new KUIPrimitive("File Version");
        public readonly KUIPrimitive VProductVersion = new KUIPrimitive("Product Version");
        public readonly KUIPrimitive VFileOs = new KUIPrimitive("File OS");
        public readonly KUIPrimitive VFileType = new KUIPrimitive("File Type");
        public readonly KUIPrimitive VFileSubtype = new KUIPrimitive("File Subtype");
        public readonly KUIPrimitive LVCompanyName = new KUIPrimitive("Company Name");
        public readonly KUIPrimitive LVFileDescription = new KUIPrimitive("File Description");
        public readonly KUIPrimitive LVFileVersion = new KUIPrimitive("File Version");
        public readonly KUIPrimitive LVInternalName = new KUIPrimitive("Interna lName");
        public readonly KUIPrimitive LVLegalCopyright = new KUIPrimitive("Legal Copyright");
        public readonly KUIPrimitive LVOriginalFileName = new KUIPrimitive("Original File Name");
        public readonly KUIPrimitive LVProductName = new KUIPrimitive("Product Name");

        /// <summary>
        /// Section table labels: a heading followed by one label per column. SecName, ExpName and
        /// ImpName all read "Name" but stay distinct fields.
        /// </summary>
        public readonly KUIPrimitive Sections = new KUIPrimitive("Sections");
        public readonly KUIPrimitive SecName = new KUIPrimitive("Name");
        public readonly KUIPrimitive SecOffset = new KUIPrimitive("Offset");
        public readonly KUIPrimitive SecRawSize = new KUIPrimitive("RawSize");
        public readonly KUIPrimitive SecRVA = new KUIPrimitive("RVA");
        public readonly KUIPrimitive SecSize = new KUIPrimitive("Size");
        public readonly KUIPrimitive SecFlags = new KUIPrimitive("Flags");
        public readonly KUIPrimitive SecEntropy = new KUIPrimitive("Entropy");

        /// <summary>
        /// Export table labels. ExpOrdinal and ImpOrdinal share the text "Ordinal" yet remain
        /// separate fields.
        /// </summary>
        public readonly KUIPrimitive Exports = new KUIPrimitive("Exports");
        public readonly KUIPrimitive ExpName = new KUIPrimitive("Name");
        public readonly KUIPrimitive ExpOrdinal = new KUIPrimitive("Ordinal");
        public readonly KUIPrimitive ExpAddress = new KUIPrimitive("Address");

        /// <summary>
        /// Import table labels: a heading plus name and ordinal columns, with no address column
        /// unlike the export group.
        /// </summary>
        public readonly KUIPrimitive Imports = new KUIPrimitive("Imports");
        public readonly KUIPrimitive ImpName = new KUIPrimitive("Name");
        public readonly KUIPrimitive ImpOrdinal = new KUIPrimitive("Ordinal");
        
        /// <summary>
        /// Heading and value label for the entropy map, kept apart from the per-section entropy
        /// column label.
        /// </summary>
        public readonly KUIPrimitive EntropyMap = new KUIPrimitive("Entropy Map");
        public readonly KUIPrimitive Entropy = new KUIPrimitive("Entropy");

        /// <summary>
        /// The language group opens with a generic "Unknown" entry, followed by one label per named
        /// language or regional variant.
        /// </summary>
        public readonly KUIPrimitive LangUnknown  = new KUIPrimitive("Unknown");
        public readonly KUIPrimitive LangArabic = new KUIPrimitive("Arabic");
        public readonly KUIPrimitive LangBulgarian = new KUIPrimitive("Bulgarian");
        public readonly KUIPrimitive LangCatalan = new KUIPrimitive("Catalan");
        public readonly KUIPrimitive LangTraditionalChinese = new KUIPrimitive("Traditional Chinese");
        public readonly KUIPrimitive LangCzech = new KUIPrimitive("Czech");
        public readonly KUIPrimitive LangDanish = new KUIPrimitive("Danish");
        public readonly KUIPrimitive LangGerman = new KUIPrimitive("German");
        public readonly KUIPrimitive LangGreek = new KUIPrimitive("Greek");
        public readonly KUIPrimitive LangUSEnglish = new KUIPrimitive("U.S. English");
        public readonly KUIPrimitive LangCastilianSpanish = new KUIPrimitive("Castilian Spanish");
        public readonly KUIPrimitive LangFinnish = new KUIPrimitive("Finnish");
        public readonly KUIPrimitive LangFrench = new KUIPrimitive("French");
        public readonly KUIPrimitive LangHebrew = new KUIPrimitive("Hebrew");
        public readonly KUIPrimitive LangHungarian = new KUIPrimitive("Hungarian");
        public readonly KUIPrimitive LangIcelandic = new KUIPrimitive("Icelandic");
        public readonly KUIPrimitive LangItalian = new KUIPrimitive("Italian");
        public readonly KUIPrimitive LangJapanese = new KUIPrimitive("Japanese");
        public readonly KUIPrimitive LangKorean = new KUIPrimitive("Korean");
        public readonly KUIPrimitive LangDutch = new KUIPrimitive("Dutch");
        /// <summary>
        /// The text contains an en dash, not an ASCII hyphen, so the source file's encoding must
        /// keep that character intact for the label to show correctly.
        /// </summary>
        public readonly KUIPrimitive LangNorwegianBokmal = new KUIPrimitive("Norwegian – Bokmal");
        public readonly KUIPrimitive LangPolish = new KUIPrimitive("Polish");
        public readonly KUIPrimitive LangPortugueseBrazil = new KUIPrimitive("Portuguese (Brazil)");
        public readonly KUIPrimitive LangRhaetoRomanic = new KUIPrimitive("Rhaeto-Romanic");
        public readonly KUIPrimitive LangRomanian = new KUIPrimitive("Romanian");
        public readonly KUIPrimitive LangRussian = new KUIPrimitive("Russian");
        public readonly KUIPrimitive LangCroatoSerbianLatin = new KUIPrimitive("Croato-Serbian (Latin)");
        public readonly KUIPrimitive LangSlovak = new KUIPrimitive("Slovak");
        public readonly KUIPrimitive LangAlbanian = new KUIPrimitive("Albanian");
        public readonly KUIPrimitive LangSwedish = new KUIPrimitive("Swedish");
        public readonly KUIPrimitive LangThai = new KUIPrimitive("Thai");
        public readonly KUIPrimitive LangTurkish = new KUIPrimitive("Turkish");
        public readonly KUIPrimitive LangUrdu = new KUIPrimitive("Urdu");
        public readonly KUIPrimitive LangBahasa = new KUIPrimitive("Bahasa");
        public readonly KUIPrimitive LangSimplifiedChinese = new KUIPrimitive("Simplified Chinese");
        public readonly KUIPrimitive LangSwissGerman = new KUIPrimitive("Swiss German");
        public readonly KUIPrimitive LangUKEnglish = new KUIPrimitive("U.K. English");
        public readonly KUIPrimitive LangSpanishMexico = new KUIPrimitive("Spanish (Mexico)");
        public readonly KUIPrimitive LangBelgianFrench = new KUIPrimitive("Belgian French");
        public readonly KUIPrimitive LangSwissItalian = new KUIPrimitive("Swiss Italian");
        public readonly KUIPrimitive LangBelgianDutch = new KUIPrimitive("Belgian Dutch");
        /// <summary>
        /// This label uses the same en dash as the Bokmal entry, so both Norwegian labels depend on
        /// the same encoding.
        /// </summary>
        public readonly KUIPrimitive LangNorwegianNynorsk = new KUIPrimitive("Norwegian – Nynorsk");
        /// <summary>
        /// Regional variants such as this one each get their own field, alongside the plain
        /// language entries.
        /// </summary>
        public readonly KUIPrimitive LangPortuguesePortugal = new KUIPrimitive("Portuguese (Portugal)");
        public readonly KUIPrimitive LangSerboCroatianCyrillic = new KUIPrimitive("Serbo-Croatian (Cyrillic)");
        public readonly KUIPrimitive LangCanadianFrench = new KUIPrimitive("Canadian French");
        public readonly KUIPrimitive LangSwissFrench = new KUIPrimitive("Swiss French");
    }
}
