/*
 * A typed view of a DSA private key built through PrivateKey. Each property returns one attribute
 * from the inherited set cast to byte[], with no parsing or range checks.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Description of DSAPrivateKey.
    /// </summary>
    [Guid("038D3768-BA40-4c44-9257-2A48C83EAEA2")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class DSAPrivateKey: PrivateKey, IDSAPrivateKey
    {
            #region Constructor
        internal DSAPrivateKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        }
        #endregion

        #region IDSAPrivateKey Members

        public byte[] Prime
        {
            get { return (byte[])Attributes[CKA.PRIME].AttributeValue; }
        }


        /// <summary>
        /// SubPrime is the attribute the DH key classes lack; it is read the same way as the
        /// others.
        /// </summary>
        public byte[] SubPrime
        {
            get { return (byte[])Attributes[CKA.SUBPRIME].AttributeValue; }
        }
    

        public byte[] Base
        {
            get { return (byte[]) Attributes[CKA.BASE].AttributeValue; }
        }

        public byte[] KeyValue
        {
            get { return (byte[]) Attributes[CKA.VALUE].AttributeValue; }
        }
        #endregion
    }
}
