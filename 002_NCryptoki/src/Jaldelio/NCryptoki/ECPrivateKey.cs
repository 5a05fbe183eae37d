/*
 * A typed view of an EC private key built through PrivateKey. ECParameters returns CKA_EC_PARAMS
 * and KeyValue returns CKA_VALUE, both as raw bytes from the inherited attribute set, with no
 * decoding.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Description of ECPrivateKey.
    /// </summary>
    [Guid("6E0CAAD9-DFBE-4bab-B694-52C9F5F28584")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class ECPrivateKey : PrivateKey, IECPrivateKey
    {
        #region Constructor
        internal ECPrivateKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        }
        #endregion

        #region IECPrivateKey Members

        public byte[] ECParameters
        {
            get { return (byte[])Attributes[CKA.EC_PARAMS].AttributeValue; }
        }


        public byte[] KeyValue
        {
            get { return (byte[]) Attributes[CKA.VALUE].AttributeValue; }
        }
        #endregion
    }
}
