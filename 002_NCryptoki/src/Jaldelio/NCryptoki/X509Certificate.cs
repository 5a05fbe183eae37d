/*
 * Exposes the certificate attributes held in the base Certificate's Attributes collection as byte
 * arrays. Each getter casts the value stored under one attribute type.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// A PKCS#11 X.509 public key certificate.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class X509Certificate : Certificate, IX509Certificate
    {
        internal X509Certificate(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        }

        public byte[] Issuer
        {
            // The cast throws InvalidCastException if the stored value is not a byte array. The
            // proxy's decoding tables do not list ISSUER or SUBJECT, so values read through it
            // stay byte arrays.
            get { return (byte[])Attributes[CKA.ISSUER].AttributeValue; }
        }

        public byte[] Subject
        {
            get { return (byte[])Attributes[CKA.SUBJECT].AttributeValue; }
        }
    }

    /// <summary>
    /// A PKCS#11 X.509 attribute certificate.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class X509AttributeCertificate : Certificate, IX509AttributeCertificate
    {
        internal X509AttributeCertificate(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        }

        /// <summary>
        /// AC_ISSUER, ATTR_TYPES and OWNER are not in the proxy's int, bool or string tables, so
        /// values read back through it arrive as byte arrays and match these casts.
        /// </summary>
        public byte[] ACIssuer
        {
            get { return (byte[])Attributes[CKA.AC_ISSUER].AttributeValue; }
        }

        public byte[] AttributeTypes
        {
            get { return (byte[])Attributes[CKA.ATTR_TYPES].AttributeValue; }
        }

        public byte[] Owner
        {
            get { return (byte[])Attributes[CKA.OWNER].AttributeValue; }
        }
    }
}
