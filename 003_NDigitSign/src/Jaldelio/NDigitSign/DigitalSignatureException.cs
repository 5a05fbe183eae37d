/*
 * Keeps the code as HResult; the message shows it as eight hex digits.
 */
using System;

namespace Jaldelio.NDigitSign
{
    public class DigitalSignatureException : Exception
    {
        public DigitalSignatureException(int code) : base("NDigitSign error 0x" + code.ToString("X8"))
        {
            HResult = code;
        }
    }
}
