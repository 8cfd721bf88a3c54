/*
 * Serializable record of one imported function, built by CalrivioPeParser from an import's name
 * and hint; the hint is stored in Ordinal.
 */
using System.Runtime.Serialization;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Windows.Model
{
    [DataContract]
    public class KPEImport 
    {
        [DataMember(Name = "name", EmitDefaultValue = false)] 
        public string Name;
        [DataMember(Name = "ordinal", EmitDefaultValue = false)] 
        public ulong? Ordinal;
        
        
        public KPEImport()
        {
        }
        
        /// <summary>
        /// Either value may be null, and null values are omitted from serialized output.
        /// </summary>
        public KPEImport(string name, ulong? ordinal)
        {
            this.Name = name;
            this.Ordinal = ordinal;
        }
    }
}
