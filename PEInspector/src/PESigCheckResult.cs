/*
 * Exposes the signer certificate and the outcome computed by PEFile, forwarding certificate fields
 * to the BouncyCastle certificate. Issuer and subject names are wrapped in SigX509Name on first
 * access and then reused.
 */
using Org.BouncyCastle.X509;
using System;

namespace PEInspector
{
    public class PESigCheckResult
    {
        public readonly X509Certificate Cert;
        public readonly bool IsValid;

        public byte[] GetEncoded() => Cert.GetEncoded();
        public int Version => Cert.Version;
        public string SerialNumber => Cert.SerialNumber.ToString();
        public DateTime NotBefore => Cert.NotBefore;
        public DateTime NotAfter => Cert.NotAfter;

        /// <summary>
        /// Built on first read of IssuerDN, with no locking, so concurrent first reads may each
        /// build a wrapper.
        /// </summary>
        private SigX509Name IssuerDNCache = null;
        public SigX509Name IssuerDN => IssuerDNCache ?? (IssuerDNCache = new SigX509Name(Cert.IssuerDN));
        private SigX509Name SubjectDNCache = null;
        public SigX509Name SubjectDN => SubjectDNCache ?? (SubjectDNCache = new SigX509Name(Cert.SubjectDN));

        public PESigCheckResult(X509Certificate x509, byte[] hash, bool valid)
        {
            this.Cert = x509;
            this.IsValid = valid;
        }

        public override string ToString() => $"{Cert.SubjectDN} ({(IsValid ? "valid" : "invalid")})";
    }
}
