/*
 * Extracts OCSP responder URIs from a certificate's Authority Information Access extension for the
 * OCSP verifier.
 */
using System;
using System.Collections.Generic;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace Jaldelio.NDigitSign
{
    public partial class OCSPVerifier
    {
        /// <summary>
        /// returns the OCSP URIs of the certificate's Authority Information Access extension
        /// </summary>
        private static List<string> GetAuthorityInformationAccessOcspUrl(X509Certificate cert)
        {
            List<string> urls = new List<string>();
            Asn1Object aia = GetExtensionValue(cert, X509Extensions.AuthorityInfoAccess.Id);
            if (aia == null)
            {
                // A certificate without the extension yields an empty list rather than null.
                return urls;
            }

            foreach (AccessDescription ad in AuthorityInformationAccess.GetInstance(aia).GetAccessDescriptions())
            {
                // Keeps only OCSP entries whose location is a URI, in extension order; CA-issuer
                // entries and other name forms are skipped.
                if (ad.AccessMethod.Equals(AccessDescription.IdADOcsp) && ad.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
                {
                    urls.Add(DerIA5String.GetInstance(ad.AccessLocation.Name).GetString());
                }
            }
            return urls;
        }
    }
}
