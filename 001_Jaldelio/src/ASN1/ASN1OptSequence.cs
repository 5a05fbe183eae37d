/*
 * A Sequence under a context-specific constructed tag. Checks mask the tag with 240 (0xF0), so any
 * tag from 0xA0 to 0xAF is accepted; for example, 0xA3 & 0xF0 = 0xA0. The class constructor starts
 * with empty content, and children are added with the Sequence methods.
 */
namespace Jaldelio.ASN1
{
    using System.IO;

    public class ASN1OptSequence : Sequence
    {
        public ASN1OptSequence(ASN1Object obj) : base(obj.getTag(), obj.getValue())
        {
            if ((obj.getTag() & 240) != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), obj.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1OptSequence(BinaryReader ins) : base(ins)
        {
            if ((this.getTag() & 240) != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1OptSequence(byte btClass) : base((byte) ((TAG | btClass) & 0xff), null)
        {
        }

        public ASN1OptSequence(byte[] btContent, int offset, int length) : base(btContent, offset, length)
        {
            if ((this.getTag() & 240) != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        /// <summary>
        /// 160 is 0xA0; the field is public and writable.
        /// </summary>
        public static byte TAG = 160;
    }
}
