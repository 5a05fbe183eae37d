/*
 * Exception raised with the object identifier text that could not be encoded.
 */
namespace Jaldelio.ASN1
{
    using System;

    public class ASN1BadObjectIdException : Exception
    {
        public ASN1BadObjectIdException(string strClass) : base(strClass)
        {
        }
    }
}
