/*
 * Thrown when a parsed or given tag differs from the one a typed wrapper expects; the end-of-input
 * exception derives from it.
 */
namespace Jaldelio.ASN1
{
    public class ASN1ObjectNotFoundException : ASN1Exception
    {
        public ASN1ObjectNotFoundException(string strClass) : base(strClass)
        {
        }
    }
}
