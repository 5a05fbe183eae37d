/*
 * A typed view of a DH public key built through PublicKey. Prime, Base and KeyValue each return
 * one attribute from the inherited set as raw bytes, with no parsing or checks, and each cast
 * throws if the stored value is not a byte array.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Description of DHPublicKey.
    /// </summary>
    [Guid("47F47D79-B1DE-4c57-838B-23DAB3F4F460")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class DHPublicKey : PublicKey, IDHPublicKey
    {
        #region Constructor
        internal DHPublicKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            :base(nSession, nObject, m_ncryptoki)
        {
        }
        #endregion

        #region IDHPublicKey Members

        public byte[] Prime
        {
            get { return (byte[])Attributes[CKA.PRIME].AttributeValue; }
        }

        public byte[] Base
        {
            get { return (byte[])Attributes[CKA.BASE].AttributeValue; }
        }

        public byte[] KeyValue
        {
            get { return (byte[])Attributes[CKA.VALUE].AttributeValue; }
        }
        #endregion
    }
}
