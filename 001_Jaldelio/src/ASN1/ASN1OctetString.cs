/*
 * Wraps an OCTET STRING (tag 4) holding arbitrary bytes. Parsing constructors check the tag, while
 * the byte-array constructor stores a copy of the given bytes as content without checks.
 */
namespace Jaldelio.ASN1
{
    using System.IO;

    public class ASN1OctetString : ASN1Object
    {
        public ASN1OctetString(ASN1Object obj) : base(TAG, obj.getValue())
        {
            if (obj.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), obj.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1OctetString(BinaryReader ins) : base(ins)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1OctetString(byte[] pbtOctetString) : base(TAG, pbtOctetString)
        {
        }

        public ASN1OctetString(byte[] btContent, int offset, int length) : base(btContent, offset, length)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public static byte TAG = 4;
    }
}
