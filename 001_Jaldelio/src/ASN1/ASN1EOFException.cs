/*
 * Thrown when input ends before a tag, length or content is fully read.
 */
namespace Jaldelio.ASN1
{
    public class ASN1EOFException : ASN1ObjectNotFoundException
    {
        public ASN1EOFException() : base(EncodedStrings.Get(1484826352))
        {
        }
    }
}
