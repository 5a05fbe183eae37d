/*
 * Wraps a T61String (tag 20) and keeps its content as raw bytes with no character decoding; every
 * reading constructor rejects other tags.
 */
namespace Jaldelio.ASN1
{
    using System.IO;

    public class ASN1T61String : ASN1Object
    {
        public ASN1T61String(ASN1Object obj) : base(TAG, obj.getValue())
        {
            if (obj.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), obj.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1T61String(BinaryReader ins) : base(ins)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1T61String(byte[] btContent, int offset, int length) : base(btContent, offset, length)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        /// <summary>
        /// Decimal 20, that is 0x14; the field is public and writable.
        /// </summary>
        public static byte TAG = 20;
    }
}
