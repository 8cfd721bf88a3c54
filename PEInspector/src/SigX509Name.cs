/*
 * Wraps a BouncyCastle X509Name, whose own formatting supplies the name's text.
 */
using Org.BouncyCastle.Asn1.X509;

namespace PEInspector
{
    /// <summary>Distinguished name of a signing certificate.</summary>
    public class SigX509Name
    {
        public readonly X509Name Name;

        public SigX509Name(X509Name name)
        {
            Name = name;
        }

        public override string ToString() => Name.ToString();
    }
}
