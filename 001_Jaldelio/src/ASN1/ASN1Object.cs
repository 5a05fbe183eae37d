/*
 * Base class for every ASN.1 value. It holds one tag byte and the content bytes, reads one
 * tag-length-value record from a reader or a byte slice, and writes itself back with a definite
 * length. Typed subclasses call the matching base constructor and then check the tag. Sequence
 * walks its children by reading the first record of a slice and advancing by getSerializedLength,
 * so that method and toByteArray must always agree on the encoded size.
 */
namespace Jaldelio.ASN1
{
    using Jaldelio.Math;
    using System;
    using System.IO;

    public class ASN1Object
    {
        /// <summary>
        /// Stored as short, but only its low byte is ever returned or written.
        /// </summary>
        private short tag;
        /// <summary>
        /// Content bytes only, without tag or length; it is non-null after any constructor
        /// completes.
        /// </summary>
        private byte[] value;
        private static char[] hexDigits = new char[] { 
            '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f'
         };

        /// <summary>
        /// Goes through setValue, so the new object gets its own copy of the content.
        /// </summary>
        public ASN1Object(ASN1Object obj) : this(obj.getTag(), obj.getValue())
        {
        }

        /// <summary>
        /// Consumes exactly one record and leaves the reader just after it.
        /// </summary>
        public ASN1Object(BinaryReader ins)
        {
            this.getTLV(ins);
        }

        public ASN1Object(byte[] btContent) : this(btContent, 0, btContent.Length)
        {
        }

        /// <summary>
        /// Reads only the first record in the slice and ignores any bytes after it, which is how
        /// Sequence picks out one child at a time. IOException is rethrown as a plain Exception,
        /// while the ASN.1 exceptions from getTLV pass through unchanged.
        /// </summary>
        public ASN1Object(byte[] btContent, int offset, int length)
        {
            MemoryStream ost = new MemoryStream(btContent, offset, length);
            try
            {
                BinaryReader ins = new BinaryReader(ost);
                this.getTLV(ins);
            }
            catch (IOException exception)
            {
                throw new Exception(exception.ToString());
            }
        }

        public ASN1Object(byte btTag, byte[] btValue)
        {
            this.tag = btTag;
            this.setValue(btValue);
        }

        /// <summary>
        /// Length of the content alone, excluding the tag and length header.
        /// </summary>
        public int getLength()
        {
            return this.value.Length;
        }

        /// <summary>
        /// Virtual so that ASN1OptionalField can report a tag built from its class; toByteArray
        /// calls it, so an override also changes the written tag.
        /// </summary>
        public virtual byte getTag()
        {
            return (byte) this.tag;
        }

        /// <summary>
        /// Reads a single-byte tag and a length byte, then the content. Any EndOfStreamException,
        /// including one from a short read, is turned into ASN1EOFException.
        /// </summary>
        protected void getTLV(BinaryReader ins)
        {
            MemoryStream ostr;
            try
            {
                this.tag = ins.ReadByte();
                int numBytes = ins.ReadByte();
                BinaryWriter wr = new BinaryWriter(ostr = new MemoryStream());
                // 0x80 means indefinite length: reading stops at a zero byte followed by another
                // zero, and that terminating pair is not stored.
                if (numBytes == 0x80)
                {
                    bool endFound = false;
                    byte cur = ins.ReadByte();
                    while (!endFound)
                    {
                        if (cur == 0)
                        {
                            byte lookAhead = ins.ReadByte();
                            if (lookAhead == 0)
                            {
                                endFound = true;
                                continue;
                            }
                            wr.Write(cur);
                            wr.Write(lookAhead);
                            cur = ins.ReadByte();
                            continue;
                        }
                        wr.Write(cur);
                        cur = ins.ReadByte();
                    }
                }
                else
                {
                    int length = 0;
                    // Long form: the low seven bits count the length bytes that follow, which are
                    // read big-endian. Example: 0x82 0x01 0x2C gives two length bytes and a length
                    // of 0x012C = 300.
                    if ((numBytes & 0x80) == 0x80)
                    {
                        numBytes = numBytes & 0x7f;
                        byte[] bytes;
                        try
                        {
                            bytes = ins.ReadBytes(numBytes);
                        }
                        catch (EndOfStreamException)
                        {
                            throw new ASN1EOFException();
                        }
                        // ReadBytes returns a short array at end of stream instead of throwing, so
                        // the size is checked here.
                        if ((bytes == null) || (bytes.Length < numBytes))
                        {
                            throw new ASN1EOFException();
                        }
                        for (int i = 0; i < numBytes; i++)
                        {
                            // Stops before the shift could push the length past int.MaxValue,
                            // throwing ASN1ParsingException instead.
                            if (length > (int.MaxValue >> 8))
                            {
                                throw new ASN1ParsingException();
                            }
                            length = length << 8;
                            length += bytes[i] & 0xff;
                        }
                        // On seekable streams, a declared length longer than the remaining bytes
                        // fails at once, before any content is read.
                        if (ins.BaseStream.CanSeek && (length > (ins.BaseStream.Length - ins.BaseStream.Position)))
                        {
                            throw new ASN1EOFException();
                        }
                    }
                    else
                    {
                        // Short form: the length byte itself, 0 to 0x7F, is the content length.
                        length = numBytes & 0xff;
                    }
                    for (int i = 0; i < length; i++)
                    {
                        byte value = ins.ReadByte();
                        wr.Write(value);
                    }
                }
            }
            catch (EndOfStreamException)
            {
                throw new ASN1EOFException();
            }
            // The content is set only after the whole record has been read.
            this.value = ostr.ToArray();
        }

        /// <summary>
        /// Returns the internal array itself, so changes made by the caller alter this object.
        /// </summary>
        public byte[] getValue()
        {
            return this.value;
        }

        /// <summary>
        /// Stores a copy, so later changes to the caller's array have no effect; null becomes an
        /// empty array.
        /// </summary>
        public void setValue(byte[] btValue)
        {
            if (btValue != null)
            {
                this.value = new byte[btValue.Length];
                btValue.CopyTo(this.value, 0);
            }
            else
            {
                this.value = new byte[0];
            }
        }

        /// <summary>
        /// Total encoded size: the tag byte, the length byte, any long-form length bytes, then the
        /// content. Example: 300 content bytes need two length bytes (300 becomes 1, then 0, after
        /// dividing by 256), so the total is 2 + 2 + 300 = 304.
        /// </summary>
        public int getSerializedLength()
        {
            int totallength;
            int valLength = this.getLength();
            if (valLength < 0x80)
            {
                totallength = 2 + valLength;
            }
            else
            {
                int lenOfLength = 0;
                for (int tmp = valLength; tmp != 0; tmp /= 0x100)
                {
                    lenOfLength++;
                }
                totallength = (2 + lenOfLength) + valLength;
            }
            return totallength;
        }

        /// <summary>
        /// Writes the definite-length form, even for content that was read with an indefinite
        /// length.
        /// </summary>
        public byte[] toByteArray()
        {
            byte[] outdata = null;
            int length = this.getLength();
            if (length < 0x80)
            {
                int totallength = 2 + length;
                outdata = new byte[totallength];
                outdata[0] = this.getTag();
                outdata[1] = (byte) length;
                Array.Copy(this.getValue(), 0, outdata, 2, length);
            }
            else
            {
                // Long form: the length byte is 0x80 plus the number of length bytes, followed by
                // those bytes big-endian, filled from the last position back. For length 300,
                // index 1 gets 0x82, and the loop then writes 0x2C at index 3 and 0x01 at index 2.
                int i;
                int lenOfLength = 0;
                int tmp = length;
                while (tmp != 0)
                {
                    tmp /= 0x100;
                    lenOfLength++;
                }
                int totallength = (2 + lenOfLength) + length;
                outdata = new byte[totallength];
                outdata[0] = this.getTag();
                outdata[1] = (byte) (0x80 + lenOfLength);
                tmp = length;
                for (i = 0; i < lenOfLength; i++)
                {
                    outdata[2 + ((lenOfLength - i) - 1)] = (byte) tmp;
                    tmp /= 0x100;
                }
                this.getValue().CopyTo(outdata, 2 + lenOfLength);
            }
            return outdata;
        }

        /// <summary>
        /// Hex text of the full encoding, tag and length included, formed through BigInteger.
        /// </summary>
        public string toString()
        {
            return new BigInteger(this.toByteArray()).ToString(0x10);
        }

        /// <summary>
        /// Writes the full encoding and flushes so the bytes reach the underlying stream.
        /// </summary>
        public void Write(BinaryWriter outs)
        {
            outs.Write(this.toByteArray());
            outs.Flush();
        }
    }
}
