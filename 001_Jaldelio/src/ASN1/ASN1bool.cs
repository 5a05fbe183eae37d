/*
 * Wraps a BOOLEAN (tag 1) whose content is a single byte. Reading constructors accept any content
 * length once the tag matches, and the bool constructor writes 1 for true and 0 for false.
 */
namespace Jaldelio.ASN1
{
    using System.IO;

    public class ASN1bool : ASN1Object
    {
        /// <summary>
        /// Copies the other object's content first. It then throws ASN1ObjectNotFoundException if
        /// that object's tag is not 1; the message joins two looked-up text parts with the found
        /// and expected tags.
        /// </summary>
        public ASN1bool(ASN1Object obj) : base(TAG, obj.getValue())
        {
            if (obj.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), obj.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1bool(BinaryReader ins) : base(ins)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1bool(bool b) : base(TAG, null)
        {
            this.setValue(new byte[] { b ? ((byte) 1) : ((byte) 0) });
        }

        public ASN1bool(byte[] btContent, int offset, int length) : base(btContent, offset, length)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        /// <summary>
        /// True when the first byte is nonzero, so 1 and 0xFF both read as true; empty content
        /// makes the index throw.
        /// </summary>
        public bool getboolValue()
        {
            return (this.getValue()[0] != 0);
        }

        public static byte TAG = 1;
    }
}
