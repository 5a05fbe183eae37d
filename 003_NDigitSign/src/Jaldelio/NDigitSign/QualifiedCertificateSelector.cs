/*
 * Picks a signing certificate from a token session without asking the user. It searches the
 * session for X.509 certificate objects and returns the first one that has not expired and carries
 * a qualified-certificate statement. The qualification test parses the DER certificate with
 * BouncyCastle, reads its QCStatements extension and compares each statement identifier with a
 * localized resource string. The byte-array overload does that work; the two certificate overloads
 * only supply its raw bytes.
 */
using System;
using System.Runtime.InteropServices;
using Jaldelio.NCryptoki;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X509.Qualified;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;


namespace Jaldelio.NDigitSign
{
    [Guid("17B6B4A3-00D6-4925-8E2C-859EE8BF41C0")]
	[ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
	public class QualifiedCertificateSelector : ICertificateSelector
	{
        public CertificateInfo Select(Session session)
        {
            CryptokiCollection template = new CryptokiCollection();
            template.Add(new ObjectAttribute(CKA.CLASS, CryptokiObject.CKO_CERTIFICATE));
            template.Add(new ObjectAttribute(CKA.CERTIFICATE_TYPE, Certificate.CKC_X_509));

            // At most 100 matching objects are fetched, so any further certificates on the token
            // are never considered.
            CryptokiCollection certs = session.Objects.Find(template, 100);

            if (certs.Count == 0)
                return null;
            
            DateTime now = System.DateTime.Now;

            foreach (Jaldelio.NCryptoki.X509Certificate cert in certs)
            {
                X509Certificate x509 = new X509Certificate(cert.CertificateValue);
                
                // The expiration string is parsed as local time and compared with local now, so a
                // certificate that expires later today still passes. The qualified test runs only
                // on certificates that have not expired.
                if (System.DateTime.Parse(x509.GetExpirationDateString()).CompareTo(now) >= 0 && IsQualified(x509.GetRawCertData()))
                {
                    return new CertificateInfo() { id = cert.ID, rawValue = x509.GetRawCertData() };
                }
            }

            return null;
        }

        public static bool IsQualified(X509Certificate cert)
        {
            return IsQualified(cert.GetRawCertData());
        }

        public static bool IsQualified(X509Certificate2 cert)
        {
            return IsQualified(cert.RawData);
        }

        /// <summary>
        /// Returns false when the extension is absent. Otherwise it returns true as soon as any
        /// statement identifier matches, and false if none does.
        /// </summary>
        public static bool IsQualified(byte[] certRawData)
        {
            X509Extension qcext = X509CertificateStructure.GetInstance(DerSequence.FromByteArray(certRawData)).TbsCertificate.Extensions.GetExtension(X509Extensions.QCStatements);

            if (qcext == null)
                return false;

            foreach (object st in (DerSequence)Asn1Object.FromByteArray(((DerOctetString)qcext.Value).GetOctets()))
            {
                if (QCStatement.GetInstance(st).StatementId.Id.Equals(I18N.strings.GetString("QCSelector_ValueQCCompliant")))
                    return true;
            }

            return false;
        }
	}
}
