/*
 * Typed views of token objects. Storage and its key subclasses add no state to CryptokiObject;
 * each property looks up one attribute by its CKA code in Attributes and casts AttributeValue to
 * the type ObjectAttribute uses for it. PrivateKey, PublicKey and SecretKey only narrow the type,
 * and the RSA and X9.42 DH classes sit under them.
 */
using System;
using System.Runtime.InteropServices;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// Base of the objects a token stores: keys, certificates and data.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Storage : CryptokiObject
    {
        internal Storage(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        }

        public string Label
        {
            // If the attribute's value is null, the cast to string yields null rather than
            // throwing.
            get { return (string)Attributes[CKA.LABEL].AttributeValue; }
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class PrivateKey : Key
    {
        /// <summary>
        /// Adds nothing over Key, so telling private from public or secret keys rests on the
        /// runtime type alone.
        /// </summary>
        internal PrivateKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class PublicKey : Key
    {
        internal PublicKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class SecretKey : Key
    {
        internal SecretKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class RSAPrivateKey : PrivateKey
    {
        internal RSAPrivateKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        }

        /// <summary>
        /// Both values are big-endian byte arrays per PKCS#11; BigInteger(1, Modulus) from
        /// Jaldelio.Math turns such an unsigned magnitude into a number.
        /// </summary>
        public byte[] Modulus
        {
            get { return (byte[])Attributes[CKA.MODULUS].AttributeValue; }
        }

        public byte[] PublicExponent
        {
            get { return (byte[])Attributes[CKA.PUBLIC_EXPONENT].AttributeValue; }
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class RSAPublicKey : PublicKey
    {
        internal RSAPublicKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        }

        public byte[] Modulus
        {
            get { return (byte[])Attributes[CKA.MODULUS].AttributeValue; }
        }

        public byte[] PublicExponent
        {
            get { return (byte[])Attributes[CKA.PUBLIC_EXPONENT].AttributeValue; }
        }

        public int ModulusBits
        {
            // Unboxing requires the stored value to be a boxed int: a null value throws
            // NullReferenceException and any other type throws InvalidCastException.
            get { return (int)Attributes[CKA.MODULUS_BITS].AttributeValue; }
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class X942DHPrivateKey : PrivateKey
    {
        internal X942DHPrivateKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class X942DHPublicKey : PublicKey
    {
        internal X942DHPublicKey(int nSession, int nObject, INCryptokiMngd m_ncryptoki)
            : base(nSession, nObject, m_ncryptoki)
        {
        }
    }
}
