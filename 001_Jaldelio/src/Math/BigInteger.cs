/*
 * Arbitrary-precision integer with the byte and text forms the ASN.1 classes use: two's-complement
 * big-endian bytes, sign and magnitude, decimal input and text in any radix. System.Numerics does
 * the arithmetic.
 */
namespace Jaldelio.Math
{
    using System.Globalization;
    using System.Text;

    public class BigInteger
    {
        private System.Numerics.BigInteger value;

        /// <summary>
        /// Two's-complement, big-endian bytes.
        /// </summary>
        public BigInteger(byte[] val)
        {
            byte[] little = (byte[]) val.Clone();
            System.Array.Reverse(little);
            this.value = new System.Numerics.BigInteger(little);
        }

        /// <summary>
        /// Decimal text.
        /// </summary>
        public BigInteger(string val)
        {
            this.value = System.Numerics.BigInteger.Parse(val, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sign (-1, 0 or 1) and unsigned big-endian magnitude.
        /// </summary>
        public BigInteger(int signum, byte[] magnitude)
        {
            byte[] little = new byte[magnitude.Length + 1];
            for (int i = 0; i < magnitude.Length; i++)
            {
                little[i] = magnitude[(magnitude.Length - 1) - i];
            }
            this.value = signum * new System.Numerics.BigInteger(little);
        }

        public string ToString(int radix)
        {
            if (this.value.IsZero)
            {
                return "0";
            }
            System.Numerics.BigInteger rest = System.Numerics.BigInteger.Abs(this.value);
            StringBuilder sb = new StringBuilder();
            while (!rest.IsZero)
            {
                sb.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int) (rest % radix)]);
                rest /= radix;
            }
            if (this.value.Sign < 0)
            {
                sb.Insert(0, '-');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Minimal two's-complement, big-endian bytes.
        /// </summary>
        public byte[] toByteArray()
        {
            byte[] bytes = this.value.ToByteArray();
            System.Array.Reverse(bytes);
            return bytes;
        }

        public int intValue()
        {
            return unchecked((int) (uint) (this.value & uint.MaxValue));
        }

        public long longValue()
        {
            return unchecked((long) (ulong) (this.value & ulong.MaxValue));
        }
    }
}
