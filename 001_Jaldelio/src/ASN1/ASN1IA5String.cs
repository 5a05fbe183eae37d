/*
 * Wraps an IA5String (tag 0x16) and keeps the text as raw content bytes with no decoding. Each
 * constructor throws ASN1ObjectNotFoundException when the parsed or given tag differs.
 */
namespace Jaldelio.ASN1
{
    using System.IO;

    public class ASN1IA5String : ASN1Object
    {
        public ASN1IA5String(ASN1Object obj) : base(TAG, obj.getValue())
        {
            if (obj.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), obj.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        /// <summary>
        /// Reads one tag-length-value record from the current reader position, then checks its tag.
        /// </summary>
        public ASN1IA5String(BinaryReader ins) : base(ins)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1IA5String(byte[] btContent, int offset, int length) : base(btContent, offset, length)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        /// <summary>
        /// Public, static and writable, so assigning it changes the tag every constructor here
        /// checks for.
        /// </summary>
        public static byte TAG = 0x16;
    }
}
