/*
 * Wraps an INTEGER (tag 2) and stores its content bytes unchanged. Values can come from parsing,
 * from raw bytes, or from a long: 0 and 1 become a single byte, and other values go through
 * BigInteger's byte form. Reads turn the content back into a BigInteger and narrow it to int, long
 * or decimal text.
 */
namespace Jaldelio.ASN1
{
    using Jaldelio.Math;
    using System.IO;

    public class ASN1Integer : ASN1Object
    {
        public ASN1Integer(ASN1Object obj) : base(TAG, obj.getValue())
        {
            if (obj.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), obj.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1Integer(BinaryReader ins) : base(ins)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1Integer(byte[] btContent, int offset, int length) : base(btContent, offset, length)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        /// <summary>
        /// 0 and 1 are written directly as one byte. Any other value is parsed from its decimal
        /// text into a BigInteger, and that number's byte array is written. An IOException from the
        /// writer is swallowed, leaving the content empty.
        /// </summary>
        public ASN1Integer(long nVal) : base(TAG, null)
        {
            MemoryStream ostr = new MemoryStream();
            BinaryWriter outs = new BinaryWriter(ostr);
            if (nVal == 0L)
            {
                outs.Write((byte) 0);
            }
            else if (nVal == 1L)
            {
                outs.Write((byte) 1);
            }
            else
            {
                BigInteger num = new BigInteger(nVal.ToString());
                try
                {
                    outs.Write(num.toByteArray());
                }
                catch (IOException)
                {
                }
            }
            this.setValue(ostr.ToArray());
        }

        /// <summary>
        /// No tag or content check is made; the bytes are copied by setValue.
        /// </summary>
        public ASN1Integer(byte[] btVal) : base(TAG, btVal)
        {
        }

        /// <summary>
        /// Builds the number from the two's-complement content bytes; intValue and longValue narrow
        /// this same number.
        /// </summary>
        public BigInteger bigIntValue()
        {
            return new BigInteger(this.getValue());
        }

        public int intValue()
        {
            return new BigInteger(this.getValue()).intValue();
        }

        public long longValue()
        {
            return new BigInteger(this.getValue()).longValue();
        }

        /// <summary>
        /// Decimal text of longValue, so it carries the same narrowing.
        /// </summary>
        public string stringValue()
        {
            return this.longValue().ToString();
        }

        public static byte TAG = 2;
    }
}
