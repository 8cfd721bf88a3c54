/*
 * Serializable list of detected packer names, produced by CalrivioPackedParser and shown as a
 * compact table with a navigation key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CALRIVIO.Parsers.Windows.Localization;
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model;
using CALRIVIO.UILayout.Model.UI;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace CALRIVIO.Parsers.Windows.Model
{
    [DataContract]
    public class KPackersInfo : KRawData
    {
        [DataMember(Name = "packers", EmitDefaultValue = false)] 
        public List<string> Packers;
        
        public KPackersInfo()
        {
        }
        
        public KPackersInfo(List<string> packers)
        {
            // An empty list is stored as null, so the field is omitted when serialized and ToUI
            // shows the no-packers row instead of an empty table.
            this.Packers = packers == null  || packers.Count==0? null : packers;
        }

        private KUIVal ToUI(LocalizationLoader ll, LocalizationPacker loc)
        {
            var list = new KUIList()
            {
                Name = loc.DetectedPackers,
                Style = new HashSet<ListStyle>() { ListStyle.Compact, ListStyle.Table }
            };
            // Each name becomes one row through KUIVal's conversion from string. A null list gives
            // the single loc.NoPackers row.
            list.Content = Packers?.Select(x=>(KUIVal)x).ToList() ?? new List<KUIVal>() { loc.NoPackers };
            return list.WithNavKey();
        }
        
        public override KUIVal ToUI(LocalizationLoader ll)
        {
            return ToUI(ll, ll.Load<LocalizationPacker>());
        }
    }
}
