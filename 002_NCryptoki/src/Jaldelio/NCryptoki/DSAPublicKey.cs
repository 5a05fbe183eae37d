/*
 * A typed view of a DSA public key built through PublicKey. Prime, SubPrime, Base and KeyValue
 * each return one attribute from the inherited set as raw bytes, with no parsing.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Description of DSAPublicKey.
    /// </summary>
    [Guid("5C839D15-BF41-4054-80AC-212AE500BEED")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class DSAPublicKey: PublicKey, IDSAPublicKey
    {
        #region Constructor
        internal DSAPublicKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        }

        #endregion

        #region IDSAPublicKey Members

        public byte[] Prime
        {
            get { return (byte[])Attributes[CKA.PRIME].AttributeValue; }
        }


        public byte[] SubPrime
        {
            get { return (byte[])Attributes[CKA.SUBPRIME].AttributeValue; }
        }


        public byte[] Base
        {
            get { return (byte[]) Attributes[CKA.BASE].AttributeValue; }
        }

        /// <summary>
        /// Reads CKA_VALUE from this public object; the DSA private key class exposes the same
        /// attribute under the same name.
        /// </summary>
        public byte[] KeyValue
        {
            get { return (byte[]) Attributes[CKA.VALUE].AttributeValue; }
        }
        #endregion
    }
}
