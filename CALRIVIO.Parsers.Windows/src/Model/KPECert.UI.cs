/*
 * Builds the certificate's display as a dictionary-styled list. The list holds one key-value block
 * with signing state, validity, serial and thumbprint, then the subject's and issuer's
 * distinguished names, and it is marked for navigation under the certificate label.
 */
using System.Collections.Generic;
using System.Globalization;
using CALRIVIO.Parsers.Windows.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Windows.Model
{
    public partial class KPECert
    {
        public KUILayoutItem ToUI(LocalizationLoader ll, LocalizationPE loc)
        {
            return new KUIList
            {
                Name = loc.Certificate,
                Style = new HashSet<ListStyle>() { ListStyle.Dictionary },
                Content = new List<KUIVal>()
                {
                    new KUIKeyValue()
                    {
                        // A null property gives a null value, because the string constructor keeps
                        // null as null. Dates use the "u" sortable pattern with the invariant
                        // culture, so the text doesn't vary with the machine's locale. The serial
                        // loses its control characters and outer spaces.
                        Content = new List<KUIKeyValuePair>()
                        {
                            new KUIKeyValuePair(loc.CertSigned, Signed?.ToString()),
                            new KUIKeyValuePair(loc.CertValidFrom, ValidFrom?.ToString("u", CultureInfo.InvariantCulture)),
                            new KUIKeyValuePair(loc.CertValidTo, ValidTo?.ToString("u", CultureInfo.InvariantCulture)),
                            new KUIKeyValuePair(loc.CertSerial, CleanupString(SerialNumber)),
                            new KUIKeyValuePair(loc.CertThumbprint, Sha1Thumbprint),
                        }
                    },
                    DNToUIItem(loc.CertSubject, Subject, loc),
                    DNToUIItem(loc.CertIssuer, Issuer, loc),
                }
            }.WithNavKey();
        }
    }
}
