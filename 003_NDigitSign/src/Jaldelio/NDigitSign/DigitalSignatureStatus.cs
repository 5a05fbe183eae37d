/*
 * Error codes with the high bit set, so negative as int.
 */
namespace Jaldelio.NDigitSign
{
    public enum DigitalSignatureStatus
    {
        DS_INVALID_DOCUMENT = unchecked((int)0x80000001),
        DS_DOCUMENT_WITHOUT_EMBEDDED_CONTENT = unchecked((int)0x80000002)
    }
}
