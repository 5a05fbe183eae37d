/*
 * Wraps an OBJECT IDENTIFIER (tag 6). The string constructor splits the text into arcs and packs
 * the first two into one byte. Each later arc is written as base-128 groups, with the high bit set
 * on all but the last group. Equality compares content bytes, so a string is encoded first and
 * then compared.
 */
namespace Jaldelio.ASN1
{
    using Jaldelio.Util;
    using System.IO;

    public class ASN1ObjectIdentifier : ASN1Object
    {
        public ASN1ObjectIdentifier(ASN1Object obj) : base(TAG, obj.getValue())
        {
            if (obj.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), obj.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        public ASN1ObjectIdentifier(BinaryReader ins) : base(ins)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        /// <summary>
        /// Needs no tag check, since the source already has this type.
        /// </summary>
        public ASN1ObjectIdentifier(ASN1ObjectIdentifier objId) : base(TAG, objId.getValue())
        {
        }

        /// <summary>
        /// The first two arcs must give 40 * first + second of at most 255, else
        /// ASN1BadObjectIdException is thrown; non-numeric or negative arcs fail in uint.Parse.
        /// Example: arcs 1, 2, 840 give 42 = 0x2A, and 840 splits into groups 6 and 72, written as
        /// 0x86 0x48, so the content is 2A 86 48.
        /// </summary>
        public ASN1ObjectIdentifier(string strObjId) : base(TAG, null)
        {
            MemoryStream ostr = new MemoryStream();
            BinaryWriter outs = new BinaryWriter(ostr);
            StringTokenizer tk = new StringTokenizer(strObjId, EncodedStrings.Get(1484825815));
            int firstByte = (0x28 * (int) uint.Parse(tk.nextToken())) + (int) uint.Parse(tk.nextToken());
            if (firstByte > 0xff)
            {
                throw new ASN1BadObjectIdException(strObjId);
            }
            try
            {
                uint arc;
                outs.Write((byte) firstByte);
                while (tk.hasMoreTokens())
                {
                    arc = uint.Parse(tk.nextToken());
                    int groups = 1;
                    // Counts the seven-bit groups the arc needs, capped at five, which covers all
                    // 32 bits of a uint.
                    while ((groups < 5) && ((arc >> (7 * groups)) != 0))
                    {
                        groups++;
                    }
                    for (int g = groups - 1; g > 0; g--)
                    {
                        outs.Write((byte) (((arc >> (7 * g)) & 0x7f) | 0x80));
                    }
                    outs.Write((byte) (arc & 0x7f));
                }
                // Closing the writer also closes the MemoryStream, but ToArray still works on it
                // afterward.
                outs.Close();
            }
            catch (IOException)
            {
            }
            // If an IOException was swallowed above, whatever was written so far becomes the
            // content.
            this.setValue(ostr.ToArray());
        }

        public ASN1ObjectIdentifier(byte[] btContent, int offset, int length) : base(btContent, offset, length)
        {
            if (this.getTag() != TAG)
            {
                throw new ASN1ObjectNotFoundException(string.Concat(EncodedStrings.Get(1484827905), this.getTag(), EncodedStrings.Get(1484828021), TAG));
            }
        }

        /// <summary>
        /// Compares content bytes only and ignores tags; arrays of different lengths return false
        /// at once.
        /// </summary>
        public bool equals(ASN1ObjectIdentifier objId)
        {
            int i = 0;
            byte[] first = this.getValue();
            byte[] second = objId.getValue();
            if (first.Length != second.Length)
            {
                return false;
            }
            while ((i < first.Length) && (first[i] == second[i]))
            {
                i++;
            }
            return (i == second.Length);
        }

        /// <summary>
        /// Encodes the text first, so a malformed identifier throws instead of returning false.
        /// </summary>
        public bool equals(string strObjId)
        {
            return this.equals(new ASN1ObjectIdentifier(strObjId));
        }

        public static byte TAG = 6;
    }
}
