using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Stores a set of domain parameters. Domain parameter objects may be used by key pair generators to
    /// generate a key pair to match the parameters given. 
    /// 
	/// The permitted values of <see cref="KeyType"/> are
	/// <see cref="Key.CKK_DSA"/>, <see cref="Key.CKK_DH"/>, <see cref="Key.CKK_EC"/> , and
	/// <see cref="Key.CKK_X9_42_DH"/>.
    /// </summary>
    [Guid("810F9A18-56F0-42d0-A074-3B487ECCDDDE")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class DomainParameters : CryptokiObject, IDomainParameters
    {
        #region Constructor
        internal DomainParameters(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
            classCode = CryptokiObject.CKO_DOMAIN_PARAMETERS;
        }
        #endregion  


        #region IDomainParameters Members

        public bool Local
        {
            get { return (bool)Attributes[CKA.LOCAL].AttributeValue; }
        }

        public int KeyType
        {
            get { return (int)Attributes[CKA.KEY_TYPE].AttributeValue; }
        }

        public byte[] Prime
        {
            get { return (byte[])Attributes[CKA.PRIME].AttributeValue; }
        }

        public byte[] Base
        {
            get { return (byte[])Attributes[CKA.BASE].AttributeValue; }
        }

        public Int32 PrimeBits
        {
            get { return (int)Attributes[CKA.PRIME_BITS].AttributeValue; }
        }
        #endregion
    }
}
