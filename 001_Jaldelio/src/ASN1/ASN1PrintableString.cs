/*
 * Wraps a PrintableString (tag 0x13). All three constructors reject other tags with
 * ASN1ObjectNotFoundException. toStringValue decodes the content as UTF-8, which reads ASCII bytes
 * unchanged. No constructor here builds one from text.
 */
namespace Jaldelio.ASN1
{
    using System.IO;
    using System.Text;

    public class ASN1PrintableString : ASN1Object
    {
        /// <summary>
        /// Private and static, unlike the public TAG fields of the sibling types.
        /// </summary>
        private static byte printableStringTag = 0x13;

        public ASN1PrintableString(ASN1Object obj) : base(printableStringTag, obj.getValue())
        {
            if (obj.getTag() != printableStringTag)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), obj.getTag(), EncodedStrings.Get(1484828021), printableStringTag));
            }
        }

        public ASN1PrintableString(BinaryReader ins) : base(ins)
        {
            if (this.getTag() != printableStringTag)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), printableStringTag));
            }
        }

        public ASN1PrintableString(byte[] btContent, int offset, int length) : base(btContent, offset, length)
        {
            if (this.getTag() != printableStringTag)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), printableStringTag));
            }
        }

        /// <summary>
        /// Invalid UTF-8 sequences decode to replacement characters rather than throwing.
        /// </summary>
        public string toStringValue()
        {
            return Encoding.UTF8.GetString(this.getValue());
        }
    }
}
