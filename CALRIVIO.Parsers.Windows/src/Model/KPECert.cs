/*
 * Serializable certificate record for a signed PE, filled by CalrivioPeParser.PECert and turned
 * into UI items. Every field is nullable or a reference and is marked EmitDefaultValue false, so
 * unset values are left out of the output under the short DataMember names. The public ToUI loads
 * the PE localization and passes it to the overload that takes it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CALRIVIO.Parsers.Windows.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace CALRIVIO.Parsers.Windows.Model
{
    [DataContract]
    public partial class KPECert : KRawData
    {
        /// <summary>
        /// The full constructor always sets Signed, so false is still written; it stays null only
        /// when the parameterless constructor is used.
        /// </summary>
        [DataMember(Name = "valid", EmitDefaultValue = false)] 
        public bool? Signed;
        [DataMember(Name = "version", EmitDefaultValue = false)] 
        public int? Version;
        [DataMember(Name = "validFrom", EmitDefaultValue = false)] 
        public DateTime? ValidFrom;
        [DataMember(Name = "validTo", EmitDefaultValue = false)] 
        public DateTime? ValidTo;
        [DataMember(Name = "serial", EmitDefaultValue = false)] 
        public String SerialNumber;
        [DataMember(Name = "thumbprint", EmitDefaultValue = false)] 
        public String Sha1Thumbprint;

        [DataMember(Name = "subject", EmitDefaultValue = false)] 
        public String Subject;
        [DataMember(Name = "issuer", EmitDefaultValue = false)] 
        public String Issuer;
        
        /// <summary>
        /// Leaves every field null, so none of them is emitted when serialized.
        /// </summary>
        public KPECert()
        {
        }
        
        public KPECert(bool isSigned, int? version,  DateTime? validFrom,  DateTime? validTo, string serialNumber, string sha1Thumbprint, 
            string subject, string issuer)
        {
            this.Signed = isSigned;
            this.Version = version;
            this.ValidFrom = validFrom;
            this.ValidTo = validTo;
            this.SerialNumber = serialNumber;
            this.Sha1Thumbprint = sha1Thumbprint;
            this.Subject = subject;
            this.Issuer = issuer;
        }
        
        /// <summary>
        /// Wraps one distinguished name in a compact list titled by caption. The list holds a
        /// single tuple labelled with the localized distinguished-name caption, and the name is
        /// passed through CleanupString before it is shown.
        /// </summary>
        private KUILayoutItem DNToUIItem(KUIPrimitive caption, string name, LocalizationPE loc)
        {
            var list = new KUIList()
            {
                Name = caption,
                Style = new HashSet<ListStyle>() { ListStyle.Compact}
            };
            list.Content = new List<KUIVal>() {
                new KUITuple(loc.CertDistName, (KUIPrimitive)CleanupString(name))
            };
            return list;
        }
        
        public override KUIVal ToUI(LocalizationLoader ll)
        {
            return this.ToUI(ll, ll.Load<LocalizationPE>());
        }
    }
}
