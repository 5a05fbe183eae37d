/*
 * Wraps a certificate object on a token. The constructor passes the session and object handles to
 * Storage and then sets the class code to CKO_CERTIFICATE. Each property reads one attribute from
 * the inherited Attributes set and casts it to int or byte[]. CertificateTypeName uses reflection
 * to turn the numeric CKA_CERTIFICATE_TYPE back into the name of the matching CKC_ constant, and
 * ToString joins that name with Label.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Description of Certificate.
    /// </summary>
    [Guid("5ED9E858-07EE-44cc-9500-71FA9EA73B54")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Certificate : Storage, ICertificate
    {

        #region CertificateType Constants
        /// <summary>
        /// CertificateTypeName finds these values by reflection over public static fields and casts
        /// each one to int, so any public static member added to this class must be an int field.
        /// </summary>
        public const int CKC_X_509 = 0x00000000;
        public const int CKC_X_509_ATTR_CERT = 0x00000001;
        public const int CKC_WTLS = 0x00000002;
        public const int CKC_VENDOR_DEFINED = unchecked((int)0x80000000);
        #endregion
   
        #region Constructor
        internal Certificate(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
            // This runs after the base constructor has already read CKA_CLASS, so Class reports
            // CKO_CERTIFICATE for this wrapper whatever that read returned.
            classCode = CryptokiObject.CKO_CERTIFICATE;
        }
        #endregion

        #region ICertificate Members

        public int CertificateType
        {
            get { return (int)Attributes[CKA.CERTIFICATE_TYPE].AttributeValue; }
        }

        public byte[] SerialNumber
        {
            get { return (byte[])Attributes[CKA.SERIAL_NUMBER].AttributeValue; }
        }

        public byte[] ID
        {
            get { return (byte[])Attributes[CKA.ID].AttributeValue; }
        }

        public byte[] CertificateValue
        {
            get { return (byte[])Attributes[CKA.VALUE].AttributeValue; }
        }

        public string CertificateTypeName
        {
            get
            {
                Type type = typeof(Certificate);
                // Lists the public static members declared on Certificate, which are the four CKC_
                // constants. The first one whose value equals the type wins, and its
                // four-character CKC_ prefix is cut, so 0 gives "X_509" and 2 gives "WTLS". A
                // value with no match, such as 5, gives "UnknownType: 00000005(h)".
                System.Reflection.MemberInfo[] info = type.GetMembers(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                int iCertType = CertificateType;
                foreach (System.Reflection.MemberInfo mem in info)
                {
                    string name = mem.Name;
                    int val = (int)type.InvokeMember(name, (System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public), null, null, null);
                    if (val == iCertType)
                        return name.Substring(4);
                }
                return ("UnknownType: " + string.Format("{0:X8}", iCertType) + "(h)");
            }
        }
        #endregion

        #region Misc. Properties & Methods
        public override string ToString()
        {
            return CertificateTypeName + " - " + Label;
        }
        #endregion
    }
}
