/*
 * Base exception for the library's errors, carrying just a message.
 */
namespace Jaldelio.ASN1
{
    using System;

    public class ASN1Exception : Exception
    {
        public ASN1Exception(string strMsg) : base(strMsg)
        {
        }
    }
}
