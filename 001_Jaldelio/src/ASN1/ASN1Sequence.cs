/*
 * A Sequence with the universal SEQUENCE tag 0x30. The parameterless constructor starts with empty
 * content for building with addElement; the others parse or copy content and reject any other tag.
 */
namespace Jaldelio.ASN1
{
    using System.IO;

    public class ASN1Sequence : Sequence
    {
        public ASN1Sequence(ASN1Object obj) : base(TAG, obj.getValue())
        {
            if (obj.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), obj.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1Sequence() : base(TAG, null)
        {
        }

        public ASN1Sequence(BinaryReader ins) : base(ins)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1Sequence(byte[] btContent, int offset, int length) : base(btContent, offset, length)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        /// <summary>
        /// Public and writable; ASN1BitString compares a content byte against it.
        /// </summary>
        public static byte TAG = 0x30;
    }
}
