using System;
using System.IO;
using System.Net;
using System.Collections;
using System.Collections.Generic;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;



namespace Jaldelio.NDigitSign
{
    public partial class OCSPVerifier
    {
        public static readonly int BufferSize = 32768;
        private static readonly long ALLOWABLE_VARIANCE = 36000000 * TimeSpan.TicksPerMillisecond;

        public static RevocationStatus CheckRevocationStatus(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            return CheckRevocationStatus(DotNetUtilities.FromX509Certificate(cert));
        }




        // performs an OCSP lookup to determine the revocation status of a particular certificate
        private static RevocationStatus CheckRevocationStatus(X509Certificate cert)
        {
            // Find the OCSP URL of the CA from the certificate.
            List<string> urls = GetAuthorityInformationAccessOcspUrl(cert);
            if (urls.Count == 0)
            {
                throw new Exception(I18N.strings.GetString("OCSPVerifier_MissingOCSPURI"));
            }
            string url = urls[0];

            Console.WriteLine(I18N.strings.GetString("OCSPVerifier_PerformOCSPCheckOnURL") + url + I18N.strings.GetString("dot"));
            OcspReq request = GenerateOCSPRequest(cert);

            byte[] response = PostData(url, request.GetEncoded(), I18N.strings.GetString("OCSPVerifier_ApplicationOCSPRequest"), I18N.strings.GetString("OCSPVerifier_ApplicationOCSPResponse"));
            return ProcessOCSPResponse(cert, response);
        }

        public static byte[] PostData(string url, byte[] data, string contentType, string accept)
        {
            WebClient client = new WebClient();

            client.Headers.Add(I18N.strings.GetString("OCSPVerifier_ContentType") + contentType);
            byte[] result = client.UploadData(url, I18N.strings.GetString("OCSPVerifier_POST"), data);

            return result;
        }

        public static byte[] ToByteArray(Stream stream)
        {
            byte[] buff = new byte[BufferSize];
            MemoryStream outputStream = new MemoryStream();
            int read = 0;
            while ((read = stream.Read(buff, 0, buff.Length)) > 0)
            {
                outputStream.Write(buff, 0, read);
            }
            return outputStream.ToArray();
        }

        /// <summary>
        /// returns the value of an extension on an X509Certificate
        /// </summary>
        /// <param name="cert">certificate</param>
        /// <param name="oid">OID for desired parameter</param>
        protected static Asn1Object GetExtensionValue(X509Certificate cert, string oid)
        {
            if (cert == null)
            {
                return null;
            }

            Asn1OctetString extension = cert.GetExtensionValue(new DerObjectIdentifier(oid));
            if (extension == null)
            {
                return null;
            }

            byte[] bytes = extension.GetOctets();
            if (bytes == null)
            {
                return null;
            }

            Asn1InputStream aIn = new Asn1InputStream(bytes);
            return aIn.ReadObject();
        }

        /// <summary>
        /// Implementation of RFC 2560 - OCSP specification - response handling
        /// </summary>
        private static RevocationStatus ProcessOCSPResponse(X509Certificate c, byte[] data)
        {
            OcspResp response = new OcspResp(data);
            RevocationStatus retVal = RevocationStatus.Unknown;
            if (response.Status == OCSPRespGenerator.Successful)
            {
                BasicOcspResp basicResponse = (BasicOcspResp)response.GetResponseObject();
                VerifyBasicResponse(basicResponse, c);

                // NB. only interested in one status, since should only check the status of one cert per request
                // if there are more certs, then should have sent more requests
                if (basicResponse.Responses.Length == 1)
                {
                    SingleResp resp = basicResponse.Responses[0];
                    VerifyResponseAppliesToCert(c, resp.GetCertID());
                    VerifyBasicResponseCurrent(resp);
                    CheckBasicResponseCurrent(resp);
                    object status = resp.GetCertStatus();
                    if (status == CertificateStatus.Good)
                    {
                        retVal = RevocationStatus.Good;
                    }
                    else if (status is RevokedStatus)
                    {
                        retVal = RevocationStatus.Revoked;
                    }
                    else if (status is UnknownStatus)
                    {
                        retVal = RevocationStatus.Unknown;
                    }
                }
            }
            else
            {
                throw new Exception(I18N.strings.GetString("OCSPVerifier_NonsuccessfulResponse") + response.Status.ToString() + I18N.strings.GetString("closebrace"));
            }
            return retVal;
        }

        /// <summary>
        /// verifies the response, by checking that is was signed by the an authorised responder
        /// AND by checking that the response apples to the cert query
        /// </summary>
        private static void VerifyBasicResponse(BasicOcspResp basicResponse, X509Certificate certToCheck)
        {
            X509Certificate respondingCert = basicResponse.GetCerts()[0];
            VerifySignature(basicResponse, respondingCert.GetPublicKey());
            VerifyResponseAppliesToCert(certToCheck, respondingCert);
        }

        /// <summary>
        /// Verify that the second cert, the responder's, issued the first cert
        /// </summary>
        private static void VerifyResponseAppliesToCert(X509Certificate certToCheck, X509Certificate respondingCert)
        {
            if (!certToCheck.IssuerDN.Equivalent(respondingCert.SubjectDN))
            {
                // we have a problem - the response comes from another authority!
                throw new Exception(I18N.strings.GetString("OCSPVerifier_ResponseDoesNotApplyToCert"));
            }
            certToCheck.Verify(respondingCert.GetPublicKey());
        }

        /// <summary>
        /// Verify the encoded response's signature
        /// </summary>
        private static void VerifySignature(BasicOcspResp basicResponse, AsymmetricKeyParameter key)
        {
            if (!basicResponse.Verify(key))
            {
                throw new Exception(I18N.strings.GetString("OCSPVerifier_ResponseSignatureUnverified"));
            }
        }

        /// <summary>
        /// Verify that the next update time of the response is in the future
        /// </summary>
        private static void VerifyBasicResponseCurrent(SingleResp singleResp)
        {
            if (singleResp.NextUpdate != null)
            {
                if (singleResp.NextUpdate.Value.Ticks <= DateTime.UtcNow.Ticks)
                {
                    throw new Exception(I18N.strings.GetString("OCSPVerifier_ResponseOutOfDate"));
                }
            }
        }


        /// <summary>
        /// Check that the update time of the response is within the current time +/- x ticks
        /// </summary>
        private static void CheckBasicResponseCurrent(SingleResp singleResp)
        {
            if (System.Math.Abs(singleResp.ThisUpdate.Ticks - DateTime.UtcNow.Ticks) > ALLOWABLE_VARIANCE)
            {
                throw new Exception(I18N.strings.GetString("OCSPVerifier_ResponseReceivedNotTimely"));
            }
        }

        /// <summary>
        /// Verify that the cert applies to the cert id
        /// </summary>
        private static void VerifyResponseAppliesToCert(X509Certificate certToCheck, CertificateID certId)
        {
            // verify the response
            CertificateID expectedId = new CertificateID(GenerateCertIDToCheck(new AlgorithmIdentifier(new DerObjectIdentifier(I18N.strings.GetString("OCSPVerifier_DerObjectIdentifier")), DerNull.Instance), certToCheck));
            if (!expectedId.SerialNumber.Equals(certId.SerialNumber))
            {
                throw new Exception(I18N.strings.GetString("OCSPVerifier_SerialNumberMismatch"));
            }
            if (!Arrays.AreEqual(expectedId.GetIssuerNameHash(), certId.GetIssuerNameHash()))
            {
                throw new Exception(I18N.strings.GetString("OCSPVerifier_IssuerNameMismatch"));
            }
        }

        /// <summary>
        /// generates an OCSP request from an X509Certificate
        /// </summary>
        /// <param name="cert">the cert to check</param>
        /// <returns>the OCSP request</returns>
        private static OcspReq GenerateOCSPRequest(X509Certificate cert)
        {
            CertificateID id = new CertificateID(GenerateCertIDToCheck(new AlgorithmIdentifier(new DerObjectIdentifier(I18N.strings.GetString("OCSPVerifier_DerObjectIdentifier")), DerNull.Instance), cert));
            return GenerateOCSPRequest(id);
        }

        /// <summary>
        /// Generates a CertID to check from the certificate - for RFC 2560 - OCSP response handling
        /// </summary>
        static CertID GenerateCertIDToCheck(AlgorithmIdentifier digestAlgorithm, X509Certificate cert)
        {
            try
            {
                string digestName = digestAlgorithm.ObjectID.Id;

                DerInteger serialNumber = new DerInteger(cert.SerialNumber);
                X509Name issuerName = cert.IssuerDN;

                byte[] issuerNameHash = DigestUtilities.CalculateDigest(digestName, issuerName.GetEncoded());
                byte[] issuerKey = AuthorityKeyIdentifier.GetInstance(Asn1Object.FromByteArray(cert.GetExtensionValue(I18N.strings.GetString("OCSPVerifier_OID_2_5_29_35")).GetOctets())).GetKeyIdentifier();

                return new CertID(digestAlgorithm, new DerOctetString(issuerNameHash), new DerOctetString(issuerKey), serialNumber);
            }
            catch (Exception e)
            {
                throw new OcspException(I18N.strings.GetString("OCSPVerifier_UnableToCreateCertificateId") + e, e);
            }
        }

        static OcspReq GenerateOCSPRequest(CertificateID id)
        {
            OcspReqGenerator gen = new OcspReqGenerator();
            gen.AddRequest(id);

            ArrayList oids = new ArrayList();
            Hashtable values = new Hashtable();
            oids.Add(OcspObjectIdentifiers.PkixOcsp);
            Asn1OctetString derValue = new DerOctetString(new DerOctetString(new byte[] { 1, 3, 6, 1, 5, 5, 7, 48, 1, 1 }));
            values.Add(OcspObjectIdentifiers.PkixOcsp, new X509Extension(false, derValue));
            gen.SetRequestExtensions(new X509Extensions(oids, values));
            return gen.Generate();
        }
    }
}
