/*
 * A typed view of an EC public key built through PublicKey. ECParameters returns CKA_EC_PARAMS and
 * ECPoint returns CKA_EC_POINT, both as raw bytes from the inherited attribute set, with no
 * decoding.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Description of ECPublicKey.
    /// </summary>
    [Guid("C9F18C70-9D82-4569-871C-0A9E53E5F278")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class ECPublicKey: PublicKey, IECPublicKey
    {

        #region Constructor
        internal ECPublicKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        } 
        #endregion

        #region IECPublicKey Members

        public byte[] ECParameters
        {
            get { return (byte[])Attributes[CKA.EC_PARAMS].AttributeValue; }
        }


        public byte[] ECPoint
        {
            get { return (byte[])Attributes[CKA.EC_POINT].AttributeValue; }
        }
        #endregion
    }
}
