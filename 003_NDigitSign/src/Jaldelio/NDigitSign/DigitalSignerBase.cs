/*
 * Builds a PKCS#7/CMS SignedData structure around caller data, with the RSA signature produced
 * through an NCryptoki PKCS#11 session. The constructor first checks the static ProductKey against
 * the static Licensee, so both must be assigned before any instance is created. Sign hashes the
 * data and has BuildSignedAttributes assemble the content-type, message-digest and signing-time
 * attributes, plus signing-certificate-v2 for CAdES. The token then signs the DER encoding of
 * those attributes, either with a combined hash-and-RSA mechanism or, when the token lacks it,
 * over a locally built DigestInfo. Instance flags decide whether a TsaClient timestamp, an earlier
 * signature's signers and certificates, issuer certificates from the user's Root store, and the
 * content itself go into the returned DER ContentInfo.
 */
using System;
using System.Runtime.InteropServices;

using BouncyCastleCrypto = Org.BouncyCastle.Crypto;

/// <summary>
/// Clase principal del componente de firma.
/// </summary>
namespace Jaldelio.NDigitSign
{
    /// <summary>
    /// Exposes the class to COM with an automatically generated dual interface under a fixed GUID;
    /// COM clients get instances through the public parameterless constructor, so the key check
    /// below runs for every one of them.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("51C6DBB4-1CF1-4f41-83B6-BF7DDF3C2EFE")]
    public class DigitalSignerBase : IDigestSigner
    {
        /// <summary>
        /// Static 16-byte array handed to the first desCrypt.ak call in the constructor and shared
        /// by all instances.
        /// </summary>
        static private byte[] keyBytes = new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
        /// <summary>
        /// Compares a number derived from ProductKey with Calcular(Licensee); both statics are read
        /// here, so they must be set before construction. Any failure lands in the catch, including
        /// a mismatch or a null or too-short key. The catch shows a warning box and lets the
        /// constructor return normally.
        /// </summary>
        public DigitalSignerBase()
        {
            try
            {
                //Chequeo de licencia
                string encriptedString = productKey.Substring(0, productKey.Length - 2);
                // Every '0' character is removed from what remains before it is turned into bytes,
                // e.g. "A0B0C" becomes "ABC".
                encriptedString = encriptedString.Replace("0", string.Empty);
                BlockCipher desCrypt = new BlockCipher();
                desCrypt.ak(false, DigitalSignerBase.keyBytes);
                byte[] bytesToDecrypt = TextEncoder.ao(encriptedString, 0, encriptedString.Length);
                byte[] decriptedBytes = new byte[16];
                desCrypt.ak(bytesToDecrypt, 0, decriptedBytes, 0);
                // Bytes 4 to 7 of decriptedBytes are combined least significant first, e.g. 0x01,
                // 0x02, 0x03, 0x04 give 0x04030201; the other twelve bytes are not read.
                int val = (decriptedBytes[7] << 24) | (decriptedBytes[6] << 16) | (decriptedBytes[5] << 8) | (decriptedBytes[4]);
                // Calcular on a null Licensee throws on key.Length, which also ends in the
                // warning.
                int val2 = Calcular(licensee);

                if (val != val2)
                {
                    throw new Exception("Invalid Key");
                }
            }
            catch (System.Exception)
            {
                System.Windows.Forms.MessageBox.Show("NDigitSign key incorrect.", "Wrong Key", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Variable para almacenar la Licencia.
        /// </summary>
        static private string licensee;

        /// <summary>
        /// Variable para almacenar la Licencia.
        /// <description>value</description>
        /// </summary>
        static public string Licensee
        {
            // Static, so one value is shared by every instance and must be set before the
            // constructor runs.
            get { return DigitalSignerBase.licensee; }
            set { DigitalSignerBase.licensee = value; }
        }

        /// <summary>
        /// Variable para almacenar la productKey.
        /// </summary>
        static private string productKey;

        /// <summary>
        /// Variable para almacenar la Productkey.
        /// <description>value</description>
        /// </summary>
        static public string ProductKey
        {
            // Static and read only by the constructor; changing it later does not affect instances
            // already built.
            get { return DigitalSignerBase.productKey; }
            set { DigitalSignerBase.productKey = value; }
        }

        private bool addCACertificate = false;
        /// <remarks>
        /// add the CA certificate for the chain created to the end of the signer's certificate in the signature.
        /// </remarks>
        public bool AddCACertificate
        {
            get { return this.addCACertificate; }
            set { this.addCACertificate = value; }
        }

        private TSAClient tsaClient = null;
        /// <remarks>
        /// Add a Timestamp to the signature.
        /// </remarks>
        public TSAClient TsaClient
        {
            get { return this.tsaClient; }
            set { this.tsaClient = value; }
        }

        /// <summary>
        /// In Sign this one flag switches both the content digest and the signature algorithm from
        /// SHA-1 to SHA-256, and it picks mechanism 64 instead of 6. It also adds the
        /// signing-certificate-v2 attribute, which needs a certificate with rawValue.
        /// </summary>
        private bool cAdES = false;
        /// <remarks>
        /// CAdES signatures: Advanced electronic signature [identified as being an electronic signature that meets the requirements of qualified electronic signature
        /// and is based on a qualified certificate (TYPE: Advanced + Certified + Qualified)].
        /// Execution of the CAdES-BES profile (v 1.7.4) + Signing-Certificate-V2 attributes. Mandatory in Europe and the USA for non-repudiation.
        /// [To use this option must select the hash algorithm SHA256].
        /// </remarks>
        public bool CAdES
        {
            get { return this.cAdES; }
            set { this.cAdES = value; }
        }

        /// <summary>
        /// Sign merges only when data parses as a ContentInfo holding SignedData; otherwise it
        /// signs the bytes as given and produces a single-signer result.
        /// </summary>
        private bool multisignature = false;
        /// <remarks>
        /// Adds an additional signature. Valid for ContentInfo type; ASN1, Base64, text and PKCS7.
        /// </remarks>
        public bool Multisignature
        {
            get { return this.multisignature; }
            set { this.multisignature = value; }
        }

        /// <summary>
        /// Read only at the end of Sign: the data is still hashed into the message-digest
        /// attribute, but the encapsulated content is emitted without its octet string.
        /// </summary>
        private bool detached = false;
        /// <remarks>
        /// In case of PKCS7 the signature can be detached.
        /// </remarks>
        public bool Detached 
        {
            get { return this.detached; }
            set { this.detached = value; }
        }

        /// <remarks>
        /// Firma un mensaje con los datos recibidos.
        /// </remarks>
        public byte[] Sign([In, MarshalAs(UnmanagedType.LPArray, SizeConst = 0)] byte[] data, 
            NCryptoki.Session session, NCryptoki.PrivateKey prikey,CertificateInfo certificate)
        {
            byte[] toSign;
            // Stays null unless Multisignature is set and data parses as a ContentInfo; it is the
            // earlier signature whose parts are merged in further down.
            Org.BouncyCastle.Asn1.Cms.ContentInfo anteriorCms = null;

            if (this.Multisignature) 
            {
                try
                {
                    anteriorCms = Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(data));
                    // Replaces data with the getValue() result of an ASN1Object built from the DER
                    // of the earlier encapsulated content, so data no longer holds the earlier CMS
                    // bytes. When the line above succeeds but this one throws, anteriorCms is set
                    // while data is left unchanged, and the merge below still uses the earlier
                    // structure.
                    data = new Jaldelio.ASN1.ASN1Object(Org.BouncyCastle.Asn1.Cms.SignedData.GetInstance(anteriorCms.Content).EncapContentInfo.Content.GetDerEncoded()).getValue();
                }
                catch (Exception)
                { }
            }
            
            // CKM_SHA256_RSA_PKCS : CKM_SHA1_RSA_PKCS
            int mech = cAdES ? 64 : 6;
            // Both OIDs follow cAdES alone, so the digest, the signature algorithm and the
            // mechanism chosen above always agree, e.g. cAdES true gives SHA-256,
            // sha256WithRSAEncryption and mechanism 64.
            Org.BouncyCastle.Asn1.DerObjectIdentifier messageDigestAlgorithm = this.cAdES ? Org.BouncyCastle.Asn1.Nist.NistObjectIdentifiers.IdSha256 : Org.BouncyCastle.Asn1.X509.X509ObjectIdentifiers.IdSha1;     
            Org.BouncyCastle.Asn1.DerObjectIdentifier digestEncryptionAlgorithm = this.cAdES ? Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.Sha256WithRsaEncryption : Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.Sha1WithRsaEncryption;
            Org.BouncyCastle.Asn1.DerSet attributes = null;
            NCryptoki.MechanismInfo mecInfo = null;

            try
            {
                // A lookup that throws is treated like an unsupported mechanism: mecInfo stays
                // null and the local-hash path below is taken.
                mecInfo = session.Token.MechanismList.FindMechanism(mech);
            }
            catch (Exception)
            { }
            byte[] signatureValue;
            Org.BouncyCastle.Asn1.DerSequence derSequence;
            Org.BouncyCastle.Asn1.X509.X509CertificateStructure certStruct;
            Org.BouncyCastle.Asn1.DerSet unsattributes;

            // Token without the combined mechanism: the code hashes the DER signed attributes
            // itself and wraps the hash in a DigestInfo. The raw RSA_PKCS mechanism then only pads
            // and signs, giving the same PKCS#1 v1.5 signature the combined mechanism would.
            if (mecInfo == null)
            {
                Org.BouncyCastle.Asn1.X509.DigestInfo encodedDigestInfo;

                if (this.cAdES)
                {
                    BouncyCastleCrypto.Digests.Sha256Digest tempSha256 = new BouncyCastleCrypto.Digests.Sha256Digest();
                    byte[] bytesTemp = new byte[tempSha256.GetDigestSize()];
                    tempSha256.BlockUpdate(data, 0, data.Length);
                    tempSha256.DoFinal(bytesTemp, 0);

                    // This attributes set is the exact object later put into the SignerInfo, and
                    // its DER encoding is what gets signed. Rebuilding it would change the signing
                    // time and the signed bytes.
                    attributes = new Org.BouncyCastle.Asn1.DerSet(BuildSignedAttributes(bytesTemp,certificate,this.cAdES));

                    // A fresh buffer and digest are used for the second hash; the first digest
                    // object has already been finalized.
                    bytesTemp = new byte[tempSha256.GetDigestSize()];
                    BouncyCastleCrypto.Digests.Sha256Digest tempSha256SignedAttributes = new BouncyCastleCrypto.Digests.Sha256Digest();
                    byte[] aux = attributes.GetDerEncoded();

                    tempSha256SignedAttributes.BlockUpdate(aux, 0, aux.Length);
                    tempSha256SignedAttributes.DoFinal(bytesTemp, 0);

                    // Wraps the SHA-256 hash of the DER attributes with its algorithm identifier
                    // and a NULL parameter, as RSA PKCS#1 v1.5 signatures expect.
                    encodedDigestInfo = new Org.BouncyCastle.Asn1.X509.DigestInfo(new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(
                    Org.BouncyCastle.Asn1.Nist.NistObjectIdentifiers.IdSha256, Org.BouncyCastle.Asn1.DerNull.Instance), bytesTemp);
                }
                else
                {
                    BouncyCastleCrypto.Digests.Sha1Digest tempSha1 = new BouncyCastleCrypto.Digests.Sha1Digest();
                    byte[] bytesTemp = new byte[tempSha1.GetDigestSize()];
                    tempSha1.BlockUpdate(data, 0, data.Length);
                    tempSha1.DoFinal(bytesTemp, 0);

                    // The SHA-1 path passes no certificate and false, so BuildSignedAttributes
                    // never touches the certificate and adds only the three base attributes.
                    attributes = new Org.BouncyCastle.Asn1.DerSet(BuildSignedAttributes(bytesTemp,null,false));

                    bytesTemp = new byte[tempSha1.GetDigestSize()];
                    BouncyCastleCrypto.Digests.Sha1Digest tempSha1SignedAttributes = new BouncyCastleCrypto.Digests.Sha1Digest();
                    byte[] aux = attributes.GetDerEncoded();
                    
                    tempSha1SignedAttributes.BlockUpdate(aux, 0, aux.Length);
                    tempSha1SignedAttributes.DoFinal(bytesTemp, 0);

                    encodedDigestInfo = new Org.BouncyCastle.Asn1.X509.DigestInfo(new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(
                    Org.BouncyCastle.Asn1.X509.X509ObjectIdentifiers.IdSha1, Org.BouncyCastle.Asn1.DerNull.Instance), bytesTemp);
                }
                
                // Any non-OK return from SignInit ends Sign with null rather than an exception.
                if (session.SignInit(NCryptoki.Mechanism.RSA_PKCS, prikey) != NCryptoki.CryptokiException.CKR_OK)
                    return null;
                
                // toSign is the DER DigestInfo, 51 bytes for SHA-256 or 35 for SHA-1 (19 or 15
                // bytes of header plus the hash).
                toSign = encodedDigestInfo.GetDerEncoded();
               
            }else
            {
                // Combined-mechanism path: toSign is the DER signed attributes themselves, and the
                // token computes the hash and the DigestInfo padding.
                if(this.cAdES)
                {
                    BouncyCastleCrypto.Digests.Sha256Digest tempSha256 = new BouncyCastleCrypto.Digests.Sha256Digest();
                    byte[] bytesTemp = new byte[tempSha256.GetDigestSize()];
                    tempSha256.BlockUpdate(data, 0, data.Length);
                    tempSha256.DoFinal(bytesTemp, 0);

                    attributes = new Org.BouncyCastle.Asn1.DerSet(BuildSignedAttributes(bytesTemp,certificate,this.cAdES));
                    toSign = attributes.GetDerEncoded();
                }
                else
                {
                    BouncyCastleCrypto.Digests.Sha1Digest tempSha1 = new BouncyCastleCrypto.Digests.Sha1Digest();
                    byte[] bytesTemp = new byte[tempSha1.GetDigestSize()];
                    tempSha1.BlockUpdate(data, 0, data.Length);
                    tempSha1.DoFinal(bytesTemp, 0);

                    attributes = new Org.BouncyCastle.Asn1.DerSet(BuildSignedAttributes(bytesTemp,null,false));
                    toSign = attributes.GetDerEncoded();
                }
                // The mechanism is built from the same number found in the token's list, with no
                // parameter.
                if (session.SignInit(new NCryptoki.Mechanism(mech, null), prikey) != NCryptoki.CryptokiException.CKR_OK)
                    return null;
            }

            // One call signs the whole buffer after SignInit on either path. The same
            // signatureValue goes into the SignerInfo and, when a TSA is set, is hashed for the
            // timestamp request.
            signatureValue = session.Sign(toSign);
            // The certificate DER must decode to a sequence, or the cast throws; this parsed
            // sequence is also the one stored in the certificates set.
            derSequence = (Org.BouncyCastle.Asn1.DerSequence)Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(certificate.rawValue);
            certStruct = Org.BouncyCastle.Asn1.X509.X509CertificateStructure.GetInstance(derSequence);

            // The signer is identified by issuer name and serial number from the certificate, not
            // by key identifier.
            Org.BouncyCastle.Asn1.Cms.SignerIdentifier sid = new Org.BouncyCastle.Asn1.Cms.SignerIdentifier(new Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber(certStruct.Issuer, certStruct.SerialNumber));
            unsattributes = null;
            if (this.tsaClient != null)
            {
                byte[] digest;

                // digestEncryptionAlgorithm was assigned from this same static field above, so
                // this branch is taken exactly when cAdES is set. The timestamp imprint therefore
                // uses the same hash as the signature.
                if (digestEncryptionAlgorithm == Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.Sha256WithRsaEncryption)
                {
                    BouncyCastleCrypto.Digests.Sha256Digest tempSha256 = new BouncyCastleCrypto.Digests.Sha256Digest();
                    digest = new byte[tempSha256.GetDigestSize()];
                    tempSha256.BlockUpdate(signatureValue, 0, signatureValue.Length);
                    tempSha256.DoFinal(digest, 0);
                }
                else
                {
                    BouncyCastleCrypto.Digests.Sha1Digest tempSha1 = new BouncyCastleCrypto.Digests.Sha1Digest();
                    digest = new byte[tempSha1.GetDigestSize()];
                    tempSha1.BlockUpdate(signatureValue, 0, signatureValue.Length);
                    tempSha1.DoFinal(digest, 0);
                }

                // A null token leaves unsattributes null, and the SignerInfo goes out without
                // unsigned attributes; the signature itself is unaffected.
                byte[] tsToken = this.tsaClient.GetTimeStampToken(digest);
                if (tsToken != null)
                {
                    Org.BouncyCastle.Asn1.Asn1EncodableVector unsvect = BuildTimeStampAttributes(tsToken);

                    if (unsvect != null)
                    {
                        unsattributes = new Org.BouncyCastle.Asn1.DerSet(unsvect);
                    }
                }
            }

            // Builds the new signer entry from the identifier, the digest algorithm with a NULL
            // parameter, the signed attributes, the signature algorithm without parameters, the
            // signature bytes and any timestamp attribute.
            Org.BouncyCastle.Asn1.Cms.SignerInfo signerInfo = new Org.BouncyCastle.Asn1.Cms.SignerInfo(sid, new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(messageDigestAlgorithm, Org.BouncyCastle.Asn1.DerNull.Instance), attributes, new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(digestEncryptionAlgorithm), new Org.BouncyCastle.Asn1.DerOctetString(signatureValue), unsattributes);

            Org.BouncyCastle.Asn1.Asn1EncodableVector signerInfoVector = null;
            Org.BouncyCastle.Asn1.Asn1EncodableVector certificateVector = null;
            Org.BouncyCastle.Asn1.Asn1EncodableVector crlVector = null;
            Org.BouncyCastle.Asn1.Asn1EncodableVector digestAlgorithmsVector = null;
            // With an earlier signature, its signer infos, certificates, CRLs and digest
            // algorithms are copied into vectors so the new entries can be appended to them.
            if(this.Multisignature && anteriorCms != null)
            {
                Org.BouncyCastle.Asn1.Cms.SignedData anteriorSignedData = Org.BouncyCastle.Asn1.Cms.SignedData.GetInstance(anteriorCms.Content);
                signerInfoVector = Org.BouncyCastle.Asn1.Asn1EncodableVector.FromEnumerable(anteriorSignedData.SignerInfos);
                certificateVector = Org.BouncyCastle.Asn1.Asn1EncodableVector.FromEnumerable(anteriorSignedData.Certificates);

                if (anteriorSignedData.CRLs != null)
                {
                    crlVector = Org.BouncyCastle.Asn1.Asn1EncodableVector.FromEnumerable(anteriorSignedData.CRLs);
                }
                digestAlgorithmsVector = Org.BouncyCastle.Asn1.Asn1EncodableVector.FromEnumerable(anteriorSignedData.DigestAlgorithms);
            }
            else
            {
                // Single signature: all vectors start empty and no CRL set is written.
                digestAlgorithmsVector = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] { });
                signerInfoVector = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] { });
                certificateVector = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] { });
                crlVector = null;
            }

            // Adds the digest algorithm only if no entry with the same OID is present. For
            // example, an earlier SHA-1 signature plus a new SHA-256 one gives two entries, while
            // two SHA-1 signatures give one. Each existing entry must be a DerSequence, or the
            // foreach cast throws.
            bool algorithmPresent = false;
            Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier digestAlgorithm = new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(messageDigestAlgorithm, Org.BouncyCastle.Asn1.DerNull.Instance);
            foreach (Org.BouncyCastle.Asn1.DerSequence algorithmObject in digestAlgorithmsVector)
	        {
                if (Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier.GetInstance(algorithmObject).ObjectID.Equals( digestAlgorithm.ObjectID))
                {
             	    algorithmPresent = true;
                    break;
                }
	        }
            if (!algorithmPresent)
            {
                digestAlgorithmsVector.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { digestAlgorithm });
            }

            // The new signer and its certificate are appended after any entries copied from an
            // earlier signature.
            signerInfoVector.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { signerInfo });
            certificateVector.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { derSequence });

            // Opens the current user's Root store read-only and appends every certificate whose
            // subject name equals the signer's issuer name; if none match, nothing is added. Only
            // one level above the signer is searched.
            if (this.addCACertificate)
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 signerCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate.rawValue);
                System.Security.Cryptography.X509Certificates.X509Store store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.Root,System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 mCertificate in store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindBySubjectDistinguishedName, signerCert.IssuerName.Name, false))
                {
                    derSequence = (Org.BouncyCastle.Asn1.DerSequence)Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(mCertificate.GetRawCertData());
                    certificateVector.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { derSequence });
                }
                store.Close();
            }

            Org.BouncyCastle.Asn1.DerSet digestAlgorithms = new Org.BouncyCastle.Asn1.DerSet(digestAlgorithmsVector);
            Org.BouncyCastle.Asn1.DerSet signerInfos = new Org.BouncyCastle.Asn1.DerSet(signerInfoVector);
            Org.BouncyCastle.Asn1.DerSet certificates = new Org.BouncyCastle.Asn1.DerSet(certificateVector);
            Org.BouncyCastle.Asn1.DerSet crls = null;

            // crls stays null, and no CRL field is written, unless an earlier signature carried
            // CRLs.
            if (crlVector != null)
            {
                crls = new Org.BouncyCastle.Asn1.DerSet(crlVector);
            }

            // The encapsulated content type is always id-data. Detached drops the octet string, so
            // the verifier must supply the data separately, while the signed attributes still
            // carry its digest.
            Org.BouncyCastle.Asn1.Cms.SignedData signedData = new Org.BouncyCastle.Asn1.Cms.SignedData(digestAlgorithms, new Org.BouncyCastle.Asn1.Cms.ContentInfo(Org.BouncyCastle.Asn1.Cms.CmsObjectIdentifiers.Data, (this.detached == true ? null : new Org.BouncyCastle.Asn1.DerOctetString(data))), certificates, crls, signerInfos);

            // Output is the DER encoding of a ContentInfo of type signedData; a failed SignInit is
            // the only path here that returns null instead.
            return new Org.BouncyCastle.Asn1.Cms.ContentInfo(Org.BouncyCastle.Asn1.Cms.CmsObjectIdentifiers.SignedData, signedData).GetDerEncoded();
        }

        /// <summary>
        /// Folds the characters of key into an int, and overflow wraps in the default unchecked
        /// context. For example, "AB" gives 65, then 65 * 37 + 66 = 2471. A null key throws on
        /// key.Length.
        /// </summary>
        private int Calcular(string key)
        {
            int hashCode = 0;
            int pbAdd = 0;
            int len = key.Length;
            // Keys under 16 characters use every character with multiplier 37; an empty key
            // returns 0.
            if (len < 16)
            {
                for (int remainingLen = len; remainingLen > 0; remainingLen--)
                {
                    hashCode = (hashCode * 37) + key[pbAdd++];
                }
            }
            else
            {
                // Longer keys sample every (len / 8)th character with multiplier 39. For example,
                // length 16 uses indices 0, 2, ..., 14 (8 steps) and length 17 uses 0, 2, ..., 16
                // (9 steps). pbAdd stays below len because the loop ends once loop_count drops to
                // zero or below.
                int main_sum = len / 8;
                int loop_count = len;
                while (loop_count > 0)
                {
                    hashCode = hashCode * 39 + key[pbAdd];
                    loop_count -= main_sum;
                    pbAdd += main_sum;
                }
            }
            return hashCode;
        }

        private Org.BouncyCastle.Asn1.Asn1EncodableVector BuildTimeStampAttributes(byte[] timeStampToken)
        {

            // A null token yields null, which Sign checks before building the unsigned attribute
            // set.
            if (timeStampToken == null)
            {
                return null;
            }

            // The attribute type OID is written as given; the attribute is a SEQUENCE of that OID
            // and a SET holding the token.
            string contentType = "1.3.6.1.4.1.311.16.4";
            Org.BouncyCastle.Asn1.Asn1InputStream tempstream = new Org.BouncyCastle.Asn1.Asn1InputStream(new System.IO.MemoryStream(timeStampToken));
            Org.BouncyCastle.Asn1.Asn1EncodableVector uSigVector = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] { });
            Org.BouncyCastle.Asn1.Asn1EncodableVector v = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] { });

            v.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { new Org.BouncyCastle.Asn1.DerObjectIdentifier(contentType) });
            // Reads only the first ASN.1 object from the token, which must be a sequence or the
            // cast throws; any bytes after it are not read.
            Org.BouncyCastle.Asn1.Asn1Sequence tsa = (Org.BouncyCastle.Asn1.Asn1Sequence)tempstream.ReadObject();
            v.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { new Org.BouncyCastle.Asn1.DerSet(tsa) });

            uSigVector.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { new Org.BouncyCastle.Asn1.DerSequence(v) });

            return uSigVector;
        }

        /// <summary>
        /// Returns a vector of attributes, each a SEQUENCE of an attribute OID and a SET with one
        /// value. Sign wraps the vector in a DerSet, whose DER encoding is what gets signed. digest
        /// must already be the hash of the content.
        /// </summary>
        private Org.BouncyCastle.Asn1.Asn1EncodableVector BuildSignedAttributes(byte[] digest, CertificateInfo certificate, bool isCades)
        {
            Org.BouncyCastle.Asn1.Asn1EncodableVector signedAttributesVector = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] { });

            
#region Content type attribute (mandatory)
            
            Org.BouncyCastle.Asn1.Asn1EncodableVector v = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] { });
            Org.BouncyCastle.Asn1.Asn1EncodableVector v1 = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] { });
            // content-type is fixed to id-data, matching the encapsulated content type Sign
            // writes.
            v.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { Org.BouncyCastle.Asn1.Cms.CmsAttributes.ContentType });
            v1.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { Org.BouncyCastle.Asn1.Cms.CmsObjectIdentifiers.Data });
            v.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { new Org.BouncyCastle.Asn1.DerSet(v1) });
            signedAttributesVector.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { new Org.BouncyCastle.Asn1.DerSequence(v) });
            
#endregion Content type attribute (mandatory)

#region Message digest type attribute (mandatory)

            v = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] { });
            v1 = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] { });
            v.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { Org.BouncyCastle.Asn1.Cms.CmsAttributes.MessageDigest });
            // Holds the hash passed in: 32 bytes on the SHA-256 path and 20 on the SHA-1 path.
            v1.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { new Org.BouncyCastle.Asn1.DerOctetString(digest) });
            v.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { new Org.BouncyCastle.Asn1.DerSet(v1) });
            signedAttributesVector.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { new Org.BouncyCastle.Asn1.DerSequence(v) });

#endregion Message digest type attribute (mandatory)

#region signing-time attribute (mandatory)

            // The current time, converted to UTC, is taken once per call, so each Sign call gets
            // its own signing time.
            DateTime currentUtc = System.DateTime.Now.ToUniversalTime();
            v = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] { });
            v1 = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] { });
            v.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { Org.BouncyCastle.Asn1.Cms.CmsAttributes.SigningTime });
            v1.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { new Org.BouncyCastle.Asn1.DerUtcTime(currentUtc) });
            v.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { new Org.BouncyCastle.Asn1.DerSet(v1) });
            signedAttributesVector.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { new Org.BouncyCastle.Asn1.DerSequence(v) });

#endregion signing-time attribute (mandatory)

#region Signing-certificate-V2 attribute (CAdES)

            // certificate is dereferenced only with isCades; a null certificate there throws.
            if (isCades)
            {
                v = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] {});
                v1 = new Org.BouncyCastle.Asn1.Asn1EncodableVector(new Org.BouncyCastle.Asn1.Asn1Encodable[] { });
                v.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASigningCertificateV2 });

                // The hash covers the full certificate DER, and the issuer and serial are read
                // from the same bytes, tying the signed attributes to this exact certificate.
                byte[] eCert = certificate.rawValue;
                Org.BouncyCastle.Asn1.X509.X509CertificateStructure derCert = Org.BouncyCastle.Asn1.X509.X509CertificateStructure.GetInstance((Org.BouncyCastle.Asn1.DerSequence)Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(eCert));
                BouncyCastleCrypto.Digests.Sha256Digest tempSha256 = new BouncyCastleCrypto.Digests.Sha256Digest();
                byte[] bytesTemp = new byte[tempSha256.GetDigestSize()];
                tempSha256.BlockUpdate(eCert, 0, eCert.Length);
                tempSha256.DoFinal(bytesTemp, 0);
                // Single-entry SigningCertificateV2 holding a SHA-256 algorithm identifier, the
                // certificate hash and an IssuerSerial built from the issuer name and serial
                // number.
                Org.BouncyCastle.Asn1.Ess.SigningCertificateV2 v2BES = new Org.BouncyCastle.Asn1.Ess.SigningCertificateV2(
                new Org.BouncyCastle.Asn1.Ess.EssCertIDv2[]{new Org.BouncyCastle.Asn1.Ess.EssCertIDv2(
                new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(Org.BouncyCastle.Asn1.Nist.NistObjectIdentifiers.IdSha256), bytesTemp,
                new Org.BouncyCastle.Asn1.X509.IssuerSerial(new Org.BouncyCastle.Asn1.X509.GeneralNames(new Org.BouncyCastle.Asn1.X509.GeneralName(derCert.Issuer)), derCert.SerialNumber))});

                v1.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { v2BES });
                v.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { new Org.BouncyCastle.Asn1.DerSet(v1) });
                signedAttributesVector.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { new Org.BouncyCastle.Asn1.DerSequence(v) });
            }
            
#endregion Signing-certificate-V2 attribute (CAdES)

           // Three attributes on the plain path, four with isCades.
           return signedAttributesVector;
        }
    }

}
