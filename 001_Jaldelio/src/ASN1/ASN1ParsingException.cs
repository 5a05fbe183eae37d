/*
 * Thrown when a long-form length would not fit in an int.
 */
namespace Jaldelio.ASN1
{
    public class ASN1ParsingException : ASN1Exception
    {
        public ASN1ParsingException() : base(EncodedStrings.Get(1484827742))
        {
        }
    }
}
