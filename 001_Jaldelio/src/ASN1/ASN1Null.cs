/*
 * Wraps a NULL (tag 5). The parameterless constructor gives empty content, which toByteArray
 * encodes as 05 00: length 0 is under 0x80, so the output is just the tag and the length. Reading
 * constructors check the tag but not that the content is empty.
 */
namespace Jaldelio.ASN1
{
    using System.IO;

    public class ASN1Null : ASN1Object
    {
        public ASN1Null(ASN1Object obj) : base(TAG, obj.getValue())
        {
            if (obj.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), obj.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1Null(BinaryReader ins) : base(ins)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1Null() : base(TAG, new byte[0])
        {
        }

        public ASN1Null(byte[] btContent, int offset, int length) : base(btContent, offset, length)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        /// <summary>
        /// Public and writable; changing it changes both the tag written and the tag accepted.
        /// </summary>
        public static byte TAG = 5;
    }
}
