/*
 * Wraps a value in a context-specific constructed tag, 160 combined with a class number, by
 * storing the inner value's whole encoding as content. Example: class 0 around INTEGER 02 01 05
 * gives A0 03 02 01 05. The single-argument constructor goes the other way, parsing the inner
 * value from the first record of the content.
 */
namespace Jaldelio.ASN1
{
    public class ASN1OptionalField : ASN1Object
    {
        private ASN1Object innerObject;
        private byte tagClass;
        /// <summary>
        /// 160 is 0xA0.
        /// </summary>
        private static byte contextTag = 160;

        public ASN1OptionalField(ASN1Object asn1Obj, byte btClass) : base((byte) (contextTag | btClass), asn1Obj.toByteArray())
        {
            this.innerObject = asn1Obj;
            this.tagClass = btClass;
        }

        public ASN1OptionalField(ASN1Object obj) : base(obj)
        {
            // tagClass is taken from obj's tag, so getTag reports the tag obj had.
            this.tagClass = (byte) (obj.getTag() & 0x1f);
            this.innerObject = new ASN1Object(obj.getValue(), 0, obj.getLength());
        }

        public ASN1Object getObject()
        {
            return this.innerObject;
        }

        /// <summary>
        /// Checks only the single byte at offset; an offset outside btContent makes the index
        /// throw.
        /// </summary>
        public static bool isOptionaField(byte btClass, byte[] btContent, int offset)
        {
            if (btContent[offset] == (contextTag | btClass))
            {
                return true;
            }
            return false;
        }

        public override byte getTag()
        {
            return (byte) ((contextTag | this.tagClass) & 0xff);
        }
    }
}
