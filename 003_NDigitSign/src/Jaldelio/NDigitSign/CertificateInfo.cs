/*
 * Pairs a token object ID with raw certificate bytes.
 */
using System;

namespace Jaldelio.NDigitSign
{
    public class CertificateInfo
    {
        public byte[] id;
        public byte[] rawValue;
    }
}
