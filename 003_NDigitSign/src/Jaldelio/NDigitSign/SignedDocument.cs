/*
 * Wraps a CMS SignedData structure and exposes its signers, certificates, embedded content and
 * signature checks. It keeps both the parsed BouncyCastle object and its DER encoding. Only the
 * factory methods fill these two fields; the public constructor leaves them null, so every other
 * member needs a document built through FromByteArray or FromInputStream. Content-related members
 * re-parse the stored DER bytes on each call, while signer and certificate members go through the
 * CMS object. Verify() and Verify(int) check attached documents, and Verify(byte[]) rebuilds a CMS
 * object around caller-supplied content for detached ones.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Ess;

using Org.BouncyCastle.Cms;
using Org.BouncyCastle.OpenSsl;

namespace Jaldelio.NDigitSign
{
    public class SignedDocument
    {
        private byte[] content;
        private CmsSignedData cmsSignedData;

        public SignedDocument()
        {
        }

        public static SignedDocument FromByteArray(byte[] cms)
        {
            // Any failure while decoding, including an empty array, is reported as
            // DS_INVALID_DOCUMENT.
            try
            {
                /***** Ensure that the cms is in DER Format *****/
                if (cms[0] != 0x30) // if it doesn't start with 0x30 it is securely not in DER Format, try to decode as PEM
                {
                    // Input that does not start with a SEQUENCE tag is treated as text: it is
                    // parsed as PEM first, then as raw Base64 if PEM parsing throws.
                    try
                    {
                        PemReader pemReader = new PemReader(new StringReader(Encoding.UTF8.GetString(cms, 0, cms.Length)));
                        cms = pemReader.ReadPemObject().Content;
                        pemReader.Reader.Close();
                    } catch (Exception) 
                    {// try to decode as base64
                        cms = Base64.Decode(cms);
                    }
                }

                // The decoded bytes must form a CMS SignedData; otherwise the constructor throws
                // and the outer catch converts the failure.
                return FromCMSSignedData(new CmsSignedData(cms));
            }
            catch (Exception)
            {
                throw new DigitalSignatureException((int)DigitalSignatureStatus.DS_INVALID_DOCUMENT);
            }
        }

        public static SignedDocument FromInputStream(Stream ins)
        {
            try
            {
                return FromCMSSignedData(new CmsSignedData(ins));
            }
            catch (Exception)
            {
                throw new DigitalSignatureException((int)DigitalSignatureStatus.DS_INVALID_DOCUMENT);
            }
        }

        private static SignedDocument FromCMSSignedData(CmsSignedData cms)
        {
            // The content field holds the re-encoded CMS, so ToByteArray returns DER even when the
            // input was PEM or Base64.
            return new SignedDocument() { cmsSignedData = cms, content = cms.GetEncoded() };
        }

        public int SignersCount
        {
            get { return cmsSignedData.GetSignerInfos().Count; }
        }

        /// <summary>
        /// Builds a fresh list on every access, in the order the signer store returns.
        /// GetSigner(int), IsCades and IsQualified all go through this property, so each of their
        /// calls rebuilds the list.
        /// </summary>
        public List<SignerData> Signers
        {
            get
            {
                List<SignerData> list = new List<SignerData>();

                foreach(SignerInformation signer in cmsSignedData.GetSignerInfos().GetSigners())
                {
                    list.Add(new SignerData(signer, cmsSignedData));
                }

                return list;
            }
        }
     
        public SignerData GetSigner(int index)
        {
            return this.Signers[index];
        }

        public bool IsCades
        {
            // Judged only by the first signer; with no signers the index throws.
            get { return this.Signers[0].IsCades; }
        }

        public List<System.Security.Cryptography.X509Certificates.X509Certificate> Certificates
        {
            get
            {
                List<System.Security.Cryptography.X509Certificates.X509Certificate> certificates = new List<System.Security.Cryptography.X509Certificates.X509Certificate>();

                IX509Store store = cmsSignedData.GetCertificates(I18N.strings.GetString("Cert_SelectorCertificate"));
                // A selector with no criteria set matches every certificate in the store.
                X509CertStoreSelector selector = new X509CertStoreSelector();

                ICollection matches = store.GetMatches(selector);

                foreach (X509Certificate cert in matches)
                {
                    certificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate(cert.GetEncoded()));
                }

                return certificates;
            }
        }

        public byte[] PlainText
        {
            get 
            {
                // Returns null for detached documents. Otherwise the encapsulated content is
                // re-read from the stored DER bytes on each call.
                if (IsDetached)
                    return null;

                return new ASN1.ASN1Object(SignedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(this.content)).Content).EncapContentInfo.Content.GetDerEncoded()).getValue();
            }
        }

        public bool IsDetached
        {
            get 
            {
                // A document counts as detached when its EncapContentInfo carries no content
                // element.
                return SignedData.GetInstance(ContentInfo.GetInstance(Asn1Object.FromByteArray(this.content)).Content).EncapContentInfo.Content == null; 
            }
        }

        public byte[] ToByteArray()
        {
            return this.content;
        }

        /// <summary>
        /// Works on attached documents only, and every signer must verify. An exception from any
        /// single verification counts as a failure without stopping the loop over the remaining
        /// signers.
        /// </summary>
        public bool Verify()
        {
            /***** Check if the document contains embedded content *****/
            if (this.IsDetached)
                throw new DigitalSignatureException((int)DigitalSignatureStatus.DS_DOCUMENT_WITHOUT_EMBEDDED_CONTENT);

            SignerInformationStore signerInfos = cmsSignedData.GetSignerInfos();
            IX509Store certStore = cmsSignedData.GetCertificates(I18N.strings.GetString("Cert_SelectorCertificate"));
            ICollection signers = signerInfos.GetSigners();
            bool valid = true;

            foreach (SignerInformation signer in signers)
            {
                // The certificate is null when no certificate in the store matches the signer's
                // issuer and serial number.
                X509Certificate cert = GetCertificateFromSignerInformation(signer, certStore);

                try
                {
                    // Using &= keeps one false result from being overwritten by later successes.
                    valid &= signer.Verify(cert);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.StackTrace);
                    valid = false;
                }
            }

            return valid;
        }

        /// <summary>
        /// The index follows the signer store's enumeration order, the same order Signers uses. An
        /// out-of-range index throws rather than returning false.
        /// </summary>
        public bool Verify(int index)
        {
            if (this.IsDetached)
                throw new DigitalSignatureException((int)DigitalSignatureStatus.DS_DOCUMENT_WITHOUT_EMBEDDED_CONTENT);

            SignerInformationStore signerInfos = cmsSignedData.GetSignerInfos();
            IX509Store certStore = cmsSignedData.GetCertificates(I18N.strings.GetString("Cert_SelectorCertificate"));
            SignerInformation[] signers = new SignerInformation[signerInfos.Count];
            signerInfos.GetSigners().CopyTo(signers, 0);
            SignerInformation signer = signers[index];
            bool valid;
            
            X509Certificate cert = GetCertificateFromSignerInformation(signer, certStore);
            try
            {
                valid = signer.Verify(cert);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
                valid = false;
            }
            
            return valid;
        }

        /// <summary>
        /// Works on detached documents only. The caller supplies the signed bytes, which are
        /// combined with the stored signature into a new CMS object whose signers are all checked
        /// as in Verify().
        /// </summary>
        public bool Verify(byte[] signedContent)
        {
            if (!this.IsDetached)
                throw new DigitalSignatureException((int)DigitalSignatureStatus.DS_DOCUMENT_WITHOUT_EMBEDDED_CONTENT);

            CmsSignedData verifier = new CmsSignedData(new CmsProcessableByteArray(signedContent), this.content);

            SignerInformationStore signerInfos = verifier.GetSignerInfos();
            IX509Store certStore = verifier.GetCertificates(I18N.strings.GetString("Cert_SelectorCertificate"));
            ICollection signers = signerInfos.GetSigners();
            bool valid = true;
            
            foreach (SignerInformation signer in signers)
            {
                X509Certificate cert = GetCertificateFromSignerInformation(signer, certStore);

                try
                {
                    valid &= signer.Verify(cert);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.StackTrace);
                    valid = false;
                }
            }

            return valid;
        }

        /// <summary>
        /// True only when every signer certificate has a qualified statement; also true when there
        /// are no signers.
        /// </summary>
        public bool IsQualified()
        {
            foreach (SignerData signer in Signers)
            {
                if (!QualifiedCertificateSelector.IsQualified(signer.SignerCertificate))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first store match for the signer's issuer and serial number, or null when
        /// none matches.
        /// </summary>
        private static X509Certificate GetCertificateFromSignerInformation(SignerInformation si, IX509Store store)
        {
            X509Certificate cert = null;
            X509CertStoreSelector selector = new X509CertStoreSelector();
            selector.Issuer = si.SignerID.Issuer;
            selector.SerialNumber = si.SignerID.SerialNumber;

            ICollection matches = store.GetMatches(selector);

            if (matches.Count > 0)
            {
                System.Collections.IEnumerator certificateEnumerator = matches.GetEnumerator();
                certificateEnumerator.MoveNext();
                cert = (X509Certificate)certificateEnumerator.Current;
            }
            
            return cert;
        }
    }
}
