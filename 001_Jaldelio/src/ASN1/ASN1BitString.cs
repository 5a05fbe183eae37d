/*
 * Wraps a BIT STRING (tag 3). Every constructor except the builder rejects input whose tag is not
 * 3 with ASN1ObjectNotFoundException. When read from a stream, the first content byte is taken as
 * the unused-bit count and the second byte decides whether the content holds an encapsulated
 * SEQUENCE. The builder instead assembles that layout itself from an INTEGER inside a SEQUENCE.
 */
namespace Jaldelio.ASN1
{
    using System;
    using System.IO;

    public class ASN1BitString : ASN1Object
    {
        /// <summary>
        /// Set by the stream and builder constructors only; the other constructors leave it false.
        /// </summary>
        private bool encapsulated;
        /// <summary>
        /// Set only by the stream constructor, from the first content byte.
        /// </summary>
        private int unusedBits;
        private static byte bitStringTag = 3;

        public ASN1BitString(ASN1Object obj) : base(bitStringTag, obj.getValue())
        {
            if (obj.getTag() != bitStringTag)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), obj.getTag(), EncodedStrings.Get(1484828021), bitStringTag));
            }
        }

        /// <summary>
        /// Needs at least the unused-bit byte; the encapsulation test compares the second byte, when
        /// there is one, with the SEQUENCE tag 0x30.
        /// </summary>
        public ASN1BitString(BinaryReader ins) : base(ins)
        {
            if (this.getTag() != bitStringTag)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), bitStringTag));
            }
            this.unusedBits = this.getValue()[0];
            if (this.getLength() > 1 && this.getValue()[1] == ASN1Sequence.TAG)
            {
                this.encapsulated = true;
            }
            else
            {
                this.encapsulated = false;
            }
        }

        public ASN1BitString(byte[] btContent, int offset, int length) : base(btContent, offset, length)
        {
            if (this.getTag() != bitStringTag)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), bitStringTag));
            }
        }

        /// <summary>
        /// With bEncapsulated, btVal becomes the content of an INTEGER wrapped in a SEQUENCE,
        /// prefixed by the unused-bit byte; without it btVal is stored as given. Example: unusedbit
        /// 0 and btVal {0x05} give INTEGER 02 01 05, then SEQUENCE 30 03 02 01 05, then content 00
        /// 30 03 02 01 05.
        /// </summary>
        public ASN1BitString(byte unusedbit, byte[] btVal, bool bEncapsulated) : base(bitStringTag, null)
        {
            this.encapsulated = bEncapsulated;
            if (bEncapsulated)
            {
                ASN1Sequence seq = new ASN1Sequence();
                seq.addElement(new ASN1Integer(btVal));
                byte[] src = seq.toByteArray();
                byte[] buffer = new byte[src.Length + 1];
                buffer[0] = unusedbit;
                Array.Copy(src, 0, buffer, 1, src.Length);
                this.setValue(buffer);
            }
            else
            {
                this.setValue(btVal);
            }
        }
    }
}
