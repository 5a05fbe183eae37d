/*
 * Read-only view of one signer in a CMS signed document. It keeps the signer's info together with
 * the enclosing signed data so the signer's certificate can be found. Each name and certificate
 * property repeats the same lookup: select from the document's certificate store by the signer's
 * issuer and serial number, then take the first match. None of them checks that a match exists, so
 * they rely on the signer's certificate being embedded in the document.
 */
using System;
using System.Collections;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace Jaldelio.NDigitSign
{
    public class SignerData
    {
        private SignerInformation signerInfo;
        private CmsSignedData cmsSignedData;

        /// <summary>
        /// Internal, so instances come only from SignedDocument, which pairs each signer with the
        /// CmsSignedData it came from.
        /// </summary>
        internal SignerData(SignerInformation si, CmsSignedData csd)
        {
            this.signerInfo = si;
            this.cmsSignedData = csd;
        }

        public DateTime SignatureDate
        {
            get
            {
                // Takes the first value of the signed signingTime attribute and expects it to be a
                // UTCTime.
                return ((DerUtcTime)(signerInfo.SignedAttributes.Get(CmsAttributes.SigningTime)).AttrValues[0]).ToDateTime();
            }
        }

        public bool IsCades
        {
            get
            {
                // A signer without signed attributes is never treated as CAdES.
                if (signerInfo.SignedAttributes == null)
                    return false;

                foreach (Object oa in signerInfo.ToSignerInfo().AuthenticatedAttributes)
                {
                    // Each attribute is a sequence whose first element is its type OID. A
                    // signing-certificate-v2 attribute marks the signature as CAdES.
                    Asn1Encodable attribute = Asn1Sequence.GetInstance((Asn1Encodable)oa)[0];
                    if (PkcsObjectIdentifiers.IdAASigningCertificateV2.Equals(attribute))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public String SignerCommonName
        {
            get
            {
                X509CertStoreSelector selector = new X509CertStoreSelector();
                selector.Issuer = signerInfo.SignerID.Issuer;
                selector.SerialNumber = signerInfo.SignerID.SerialNumber;

                IEnumerator e = cmsSignedData.GetCertificates(I18N.strings.GetString("Cert_SelectorCertificate")).GetMatches(selector).GetEnumerator();
                e.MoveNext();

                // Returns the first CN value of the matched certificate's subject.
                return ((X509Certificate)e.Current).SubjectDN.GetValueList(X509Name.CN)[0].ToString();
            }
        }

        public String SignerDistinguishedName
        {
            get
            {
                X509CertStoreSelector selector = new X509CertStoreSelector();
                selector.Issuer = signerInfo.SignerID.Issuer;
                selector.SerialNumber = signerInfo.SignerID.SerialNumber;

                IEnumerator e = cmsSignedData.GetCertificates(I18N.strings.GetString("Cert_SelectorCertificate")).GetMatches(selector).GetEnumerator();
                e.MoveNext();

                return ((X509Certificate)e.Current).SubjectDN.ToString();
            }
        }
        public X509Certificate2 SignerCertificate
        {
            get
            {
                X509CertStoreSelector selector = new X509CertStoreSelector();
                selector.Issuer = signerInfo.SignerID.Issuer;
                selector.SerialNumber = signerInfo.SignerID.SerialNumber;

                IEnumerator e = cmsSignedData.GetCertificates(I18N.strings.GetString("Cert_SelectorCertificate")).GetMatches(selector).GetEnumerator();
                e.MoveNext();

                // The certificate is re-encoded as a .NET X509Certificate2 so that
                // QualifiedCertificateSelector and other .NET APIs can use it.
                return new X509Certificate2(((X509Certificate)e.Current).GetEncoded());
            }
        }
    }
}
