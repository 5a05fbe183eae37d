/*
 * Base wrapper for any object on a token, addressed by a session handle and an object handle, and
 * also the factory that picks the wrapper subclass. CreateObject reads CKA_CLASS and, for keys and
 * certificates, CKA_KEY_TYPE or CKA_CERTIFICATE_TYPE through C_GetAttributeValue, then builds the
 * matching subclass. Each constructor then builds an AttributeSet that the typed properties read
 * from. Find, Create and Copy all return their results through this factory, so the .NET type a
 * caller gets follows the object's own attribute values. Size and Copy call the native layer with
 * the stored handles on every use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Description of CryptokiObject.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("E57E7B9A-7280-4b14-B8ED-3C98D9F07848")]
    [ComVisible(true)]
    public class CryptokiObject : ICryptokiObject
    {

        #region Object Class Constants
        /// <summary>
        /// CKA_CLASS values. The factory switches on them, and ClassName finds them by reflection.
        /// </summary>
        public const int CKO_DATA = 0x00000000;
        public const int CKO_CERTIFICATE = 0x00000001;
        public const int CKO_PUBLIC_KEY = 0x00000002;
        public const int CKO_PRIVATE_KEY = 0x00000003;
        public const int CKO_SECRET_KEY = 0x00000004;
        public const int CKO_HW_FEATURE = 0x00000005;
        public const int CKO_DOMAIN_PARAMETERS = 0x00000006;
        public const int CKO_MECHANISM = 0x00000007;
        public const int CKO_VENDOR_DEFINED = unchecked((int)0x80000000);
        #endregion

        #region Private/Class Members/Fields
        private INCryptokiMngd m_ncryptoki;
        /// <summary>
        /// Internal so that subclass constructors can overwrite the value read from CKA_CLASS; they
        /// do this after this constructor has run.
        /// </summary>
        internal int classCode;
        private AttributeSet m_attributes;
        #endregion

        #region Private Session handle and Object handle
        /// <summary>
        /// These stay -1 only until the constructor stores the real handles.
        /// </summary>
        private int m_nSession = -1;
        private int m_nObject = -1;
        #endregion

        #region Constructor
        internal CryptokiObject(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
        {
            this.m_ncryptoki = m_ncryptoki;
            m_nSession = nSession;
            m_nObject = nObject;
            // The attribute set is built first because the CKA_CLASS read on the next line goes
            // through it.
            m_attributes = new AttributeSet(nSession, nObject, m_ncryptoki);
            classCode = (int)m_attributes[CKA.CLASS].AttributeValue;
        }

        /// <summary>
        /// OBJECT FACTORY
        /// Creates a CryptokiObject of the appropriate type according to the value of the 
        /// CKA_CLASS attribute.
        /// </summary>
        /// <param name="nSession"></param>
        /// <param name="nObject"></param>
        /// <param name="m_ncryptoki"></param>
        /// <returns></returns>
        internal static CryptokiObject CreateObject(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
        {
            // Asks for the single attribute CKA_CLASS. The proxy fills att in place through the
            // list, which is why the switch reads att afterwards.
            ObjectAttribute att = new ObjectAttribute(CKA.CLASS);
            List<ObjectAttribute> arrAttributes = new List<ObjectAttribute>();
            arrAttributes.Add(att);
            long nErr = m_ncryptoki.C_GetAttributeValue(nSession, nObject, arrAttributes);
            if (nErr != CryptokiException.CKR_OK)
                throw new CryptokiException(nErr);
            // CKO_MECHANISM, vendor-defined classes and any other unlisted class fall to the
            // default case and get a plain CryptokiObject, so callers cannot assume a subclass.
            switch ((int)att.AttributeValue)
            {
                case CKO_CERTIFICATE:
                    return CreateCertificateObject(nSession, nObject, m_ncryptoki);
                case CKO_DATA:
                    return new Data(nSession, nObject, m_ncryptoki);
                case CKO_PRIVATE_KEY:
                    return CreatePrivateKeyObject(nSession, nObject, m_ncryptoki);
                case CKO_PUBLIC_KEY:
                    return CreatePublicKeyObject(nSession, nObject, m_ncryptoki);
                case CKO_SECRET_KEY:
                    return new SecretKey(nSession, nObject, m_ncryptoki);
                case CKO_DOMAIN_PARAMETERS:
                    return new DomainParameters(nSession, nObject, m_ncryptoki);
                case CKO_HW_FEATURE:
                    return new HardwareFeature(nSession, nObject, m_ncryptoki);
                default:
                    return new CryptokiObject(nSession, nObject, m_ncryptoki);
            }

        }

        /// <summary>
        /// Needs the object with a valid hanlde (nObject) to query its
        /// CKA_KEY_TYPE attribute and then create an object of the appropriate
        /// type and return it to the caller.
        /// </summary>
        /// <param name="nSession"></param>
        /// <param name="nObject"></param>
        /// <param name="m_ncryptoki"></param>
        /// <returns></returns>
        internal static CryptokiObject CreatePrivateKeyObject(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
        {
            // Runs the same single-attribute query on CKA_KEY_TYPE. An unknown key type still
            // yields a plain CryptokiObject, whereas the public-key and certificate factories
            // throw in that case.
            ObjectAttribute att = new ObjectAttribute(CKA.KEY_TYPE);
            List<ObjectAttribute> arrAttributes = new List<ObjectAttribute>();
            arrAttributes.Add(att);
            long nErr = m_ncryptoki.C_GetAttributeValue(nSession, nObject, arrAttributes);
            if (nErr != CryptokiException.CKR_OK)
                throw new CryptokiException(nErr);
            switch ((int)att.AttributeValue)
            {
                case Key.CKK_RSA:
                    return new RSAPrivateKey(nSession, nObject, m_ncryptoki);
                case Key.CKK_DSA:
                	return new DSAPrivateKey(nSession, nObject, m_ncryptoki);
                case Key.CKK_EC:
                    return new ECPrivateKey(nSession, nObject, m_ncryptoki);
                case Key.CKK_DH:
                	return new DHPrivateKey(nSession, nObject, m_ncryptoki);
                case Key.CKK_KEA:
                	return new KEAPrivateKey(nSession, nObject, m_ncryptoki);
                case Key.CKK_X9_42_DH:
                  	return new X942DHPrivateKey(nSession, nObject, m_ncryptoki);
                default:
                    return new CryptokiObject(nSession, nObject, m_ncryptoki);
            }
            
        }

        /// <summary>
        /// With nObject.
        /// </summary>
        /// <param name="nSession"></param>
        /// <param name="nObject"></param>
        /// <param name="m_ncryptoki"></param>
        /// <returns></returns>
        internal static CryptokiObject CreatePublicKeyObject(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
        {

            ObjectAttribute att = new ObjectAttribute(CKA.KEY_TYPE);
            List<ObjectAttribute> arrAttributes = new List<ObjectAttribute>();
            arrAttributes.Add(att);
            long nErr = m_ncryptoki.C_GetAttributeValue(nSession, nObject, arrAttributes);
            if (nErr != CryptokiException.CKR_OK)
                throw new CryptokiException(nErr);
            switch ((int)att.AttributeValue)
            {
                case Key.CKK_RSA:
                    return new RSAPublicKey(nSession, nObject, m_ncryptoki);
                case Key.CKK_DSA:
                	return new DSAPublicKey(nSession, nObject, m_ncryptoki);
                case Key.CKK_EC:
                    return new ECPublicKey(nSession, nObject, m_ncryptoki);
                case Key.CKK_DH:
                	return new DHPublicKey(nSession, nObject, m_ncryptoki);
                case Key.CKK_KEA:
                	return new KEAPublicKey(nSession, nObject, m_ncryptoki);
                case Key.CKK_X9_42_DH:
                	return new X942DHPublicKey(nSession, nObject, m_ncryptoki);
                default:
                    // An unknown public key type raises an exception with error code -3 instead of
                    // returning a plain wrapper.
                    throw new CryptokiException(-3);
            }

        }

        /// <summary>
        /// With nSession, nObject.
        /// </summary>
        /// <param name="nSession"></param>
        /// <param name="nObject"></param>
        /// <param name="m_ncryptoki"></param>
        /// <returns></returns>
        internal static CryptokiObject CreateCertificateObject(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
        {
            // Only the two X.509 kinds get wrappers. CKC_WTLS, vendor-defined and unknown
            // certificate types throw with error code -3, so a Find that meets one fails as a
            // whole.
            ObjectAttribute att = new ObjectAttribute(CKA.CERTIFICATE_TYPE);
            List<ObjectAttribute> arrAttributes = new List<ObjectAttribute>();
            arrAttributes.Add(att);
            long nErr = m_ncryptoki.C_GetAttributeValue(nSession, nObject, arrAttributes);
            if (nErr != CryptokiException.CKR_OK)
                throw new CryptokiException(nErr);

            switch ((int)att.AttributeValue)
            {
                case Certificate.CKC_X_509:
                    return new X509Certificate(nSession, nObject, m_ncryptoki);
                case Certificate.CKC_X_509_ATTR_CERT:
                    return new X509AttributeCertificate(nSession, nObject, m_ncryptoki);
                default:
                    throw new CryptokiException(-3);
            }

          }
        #endregion

        #region Properties
        public int Handle
        {
            get { return m_nObject; }
        }

        /// <summary>
        /// Queried from the token on each read and never cached. A non-CKR_OK result throws.
        /// </summary>
        public int Size
        {
            get
            {
                int nSize = 0;
                long ret = m_ncryptoki.C_GetObjectSize(m_nSession, m_nObject, out nSize);
                if (ret != CryptokiException.CKR_OK)
                    throw new CryptokiException(ret);
                return nSize;
            }
        }

        /// <summary>
        /// Returns the stored code, which a subclass constructor may have written over the
        /// CKA_CLASS value.
        /// </summary>
        public int Class
        {
            get { return classCode; }
        }

        //This is the getter part; There is no setter part, making it READ-ONLY.
        public virtual AttributeSet Attributes
        {
            get { return m_attributes; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Copies the object in the same session, applying the given attributes, then wraps the new
        /// handle through CreateObject, so the copy's type follows its own CKA_CLASS.
        /// </summary>
        public CryptokiObject Copy(CryptokiCollection attList)
        {
            int pNewObject;
            long nErr = m_ncryptoki.C_CopyObject(m_nSession, m_nObject, attList, out pNewObject);
            if (nErr != CryptokiException.CKR_OK)
                throw new CryptokiException(nErr);
            return CreateObject(m_nSession, pNewObject, m_ncryptoki);
        }
        #endregion

        #region Misc. Properties 
        public string ClassName
        {
            get
            {
                // Searches typeof(CryptokiObject) rather than the runtime type, so subclasses are
                // still matched against the CKO_ constants. The first equal value wins and its
                // CKO_ prefix is cut, so 3 gives "PRIVATE_KEY". A value with no match, such as
                // 0x80000001, gives "UnknownCKO, value: 80000001(h)".
                Type type = typeof(CryptokiObject);
                System.Reflection.MemberInfo[] info = type.GetMembers(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                foreach (System.Reflection.MemberInfo mem in info)
                {
                    string name = mem.Name;
                    int val = (int)type.InvokeMember(name, (System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public), null, null, null);
                    if (this.classCode == val)
                        return name.Substring(4);
                }
                return ("UnknownCKO, value: "  + string.Format("{0:X8}", this.classCode) + "(h)");
            }
        }
        #endregion
  }
}
