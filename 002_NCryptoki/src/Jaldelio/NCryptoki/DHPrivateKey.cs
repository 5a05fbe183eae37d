/*
 * A typed view of a DH private key. Construction passes through PrivateKey, and each property
 * returns one attribute from the inherited set, cast to its .NET type.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Description of DHPrivateKey.
    /// </summary>
    [Guid("E3E48A94-11E2-4d7e-BCCB-AD70424B3B41")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class DHPrivateKey: PrivateKey, IDHPrivateKey
    {

        #region Constructor
        internal DHPrivateKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        } 
        #endregion

        #region IDHPrivateKey Members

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

        public Int32 ValueBits
        {
            // The only property cast to int; the others return byte arrays as stored.
            get { return (int )Attributes[CKA.VALUE_BITS].AttributeValue; }
        }
        #endregion

    }
}
