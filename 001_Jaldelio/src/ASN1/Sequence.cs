/*
 * Base for constructed types whose content is the back-to-back encodings of their children.
 * Nothing is cached: each positional call finds a child by reparsing from the start and adding up
 * getSerializedLength, and Size parses every child, so loops over positions take quadratic time.
 * Inserts and removals rebuild the content array and store it through setValue.
 */
namespace Jaldelio.ASN1
{
    using System;
    using System.Collections;
    using System.IO;

    public class Sequence : ASN1Object
    {
        protected Sequence(byte btTag, byte[] btValue) : base(btTag, btValue)
        {
        }

        public Sequence(BinaryReader ins) : base(ins)
        {
        }

        public Sequence(byte[] btContent, int offset, int length) : base(btContent, offset, length)
        {
        }

        /// <summary>
        /// Appends the child's full encoding to the content. Example: empty content plus INTEGER 5
        /// gives 02 01 05, and adding a NULL then gives 02 01 05 05 00.
        /// </summary>
        public void addElement(ASN1Object obj)
        {
            byte[] newDER = obj.toByteArray();
            byte[] curV = this.getValue();
            if (curV == null)
            {
                this.setValue(newDER);
            }
            else
            {
                byte[] newV = new byte[curV.Length + newDER.Length];
                Array.Copy(curV, 0, newV, 0, curV.Length);
                Array.Copy(newDER, 0, newV, curV.Length, newDER.Length);
                this.setValue(newV);
            }
        }

        /// <summary>
        /// nPos may range from 0 to Size; Size appends at the end, because AccOffset(Size) is the
        /// content length. Other positions split the content at the existing child's start and put
        /// the new encoding in between.
        /// </summary>
        public void addElementAt(ASN1Object obj, int nPos)
        {
            byte[] newV;
            if ((nPos < 0) || (nPos > this.Size))
            {
                throw new ArgumentException(EncodedStrings.Get(1484827952) + nPos);
            }
            byte[] newDER = obj.toByteArray();
            byte[] curV = this.getValue();
            if (curV == null)
            {
                newV = newDER;
            }
            else if (nPos == 0)
            {
                newV = new byte[curV.Length + newDER.Length];
                newDER.CopyTo(newV, 0);
                curV.CopyTo(newV, newDER.Length);
            }
            else
            {
                int loc = this.AccOffset(nPos);
                newV = new byte[curV.Length + newDER.Length];
                Array.Copy(curV, 0, newV, 0, loc);
                Array.Copy(newDER, 0, newV, loc, newDER.Length);
                Array.Copy(curV, loc, newV, loc + newDER.Length, curV.Length - loc);
            }
            this.setValue(newV);
        }

        /// <summary>
        /// Returns the byte offset where child number count starts, which is the sum of the encoded
        /// sizes of the children before it. With children 02 01 05 and 05 00, count 0 gives 0,
        /// count 1 gives 3, and count 2 gives 5. A count above the number of children makes the
        /// slice reading fail.
        /// </summary>
        private int AccOffset(int count)
        {
            byte[] curV = this.getValue();
            int offset = 0;
            for (int i = 0; i < count; i++)
            {
                offset += new ASN1Object(curV, offset, curV.Length - offset).getSerializedLength();
            }
            return offset;
        }

        /// <summary>
        /// Returns a generic ASN1Object; pass it to a typed constructor such as
        /// ASN1Integer(ASN1Object) to get a tag check and typed reads.
        /// </summary>
        public ASN1Object elementAt(int nPos)
        {
            int offset = this.AccOffset(nPos);
            return new ASN1Object(this.getValue(), offset, this.getLength() - offset);
        }

        /// <summary>
        /// Collects each child's re-encoded bytes, advancing by their length. If a trailing child
        /// is cut short, the resulting ASN1EOFException ends the walk and only the complete
        /// children are returned.
        /// </summary>
        private ArrayList parseElements()
        {
            ArrayList vect = new ArrayList();
            try
            {
                byte[] contents = this.getValue();
                for (int offset = 0; offset < contents.Length; offset += new ASN1Object(contents, offset, contents.Length - offset).toByteArray().Length)
                {
                    byte[] objDER = new ASN1Object(contents, offset, contents.Length - offset).toByteArray();
                    vect.Add(objDER);
                }
            }
            catch (ASN1EOFException)
            {
                return vect;
            }
            return vect;
        }

        /// <summary>
        /// Negative positions throw; otherwise the result is true when a child exists at that
        /// position.
        /// </summary>
        public bool isPresent(int nPos)
        {
            if (nPos < 0)
            {
                throw new ArgumentException(EncodedStrings.Get(1484827944) + nPos);
            }
            return (nPos < this.Size);
        }

        /// <summary>
        /// Each pass reparses the content through Size and AccOffset.
        /// </summary>
        public void removeAll()
        {
            while (this.Size > 0)
            {
                this.removeElementAt(0);
            }
        }

        public void removeElementAt(int nPos)
        {
            if ((nPos < 0) || (nPos > this.Size))
            {
                throw new ArgumentException(EncodedStrings.Get(1484827952) + nPos);
            }
            byte[] curV = this.getValue();
            MemoryStream os = new MemoryStream();
            if (curV.Length != 0)
            {
                // Removing the first child keeps everything after its end.
                if (nPos == 0)
                {
                    int offset = this.AccOffset(1);
                    os.Write(curV, offset, curV.Length - offset);
                }
                else
                {
                    // Other positions copy the bytes before the child and the bytes after its end,
                    // joining them around the gap.
                    int offset = this.AccOffset(nPos);
                    int endOffset = this.AccOffset(nPos + 1);
                    os.Write(curV, 0, offset);
                    os.Write(curV, endOffset, curV.Length - endOffset);
                }
            }
            this.setValue(os.ToArray());
        }

        /// <summary>
        /// Removes and then inserts at the same index, so the new child takes the old one's
        /// position.
        /// </summary>
        public void setElementAt(ASN1Object obj, int nPos)
        {
            this.removeElementAt(nPos);
            this.addElementAt(obj, nPos);
        }

        /// <summary>
        /// Counts by parsing every child on each access.
        /// </summary>
        public int Size
        {
            get
            {
                return this.parseElements().Count;
            }
        }
    }
}
