/*
 * A Sequence with the SET tag 0x31. Children keep the order in which they were added, since
 * nothing here sorts them. The single-array constructor parses the whole array from offset 0 and
 * checks the tag like the others.
 */
namespace Jaldelio.ASN1
{
    using System.IO;

    public class ASN1SetOf : Sequence
    {
        public ASN1SetOf(ASN1Object obj) : base(setOfTag, obj.getValue())
        {
            if (obj.getTag() != setOfTag)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), obj.getTag(), EncodedStrings.Get(1484828021), setOfTag));
            }
        }

        public ASN1SetOf() : base(setOfTag, null)
        {
        }

        public ASN1SetOf(BinaryReader ins) : base(ins)
        {
            if (this.getTag() != setOfTag)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), setOfTag));
            }
        }

        public ASN1SetOf(byte[] btContent) : this(btContent, 0, btContent.Length)
        {
        }

        public ASN1SetOf(byte[] btContent, int offset, int length) : base(btContent, offset, length)
        {
            if (this.getTag() != setOfTag)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), setOfTag));
            }
        }

        /// <summary>
        /// Private, so only this class reads it.
        /// </summary>
        private static byte setOfTag = 0x31;
    }
}
