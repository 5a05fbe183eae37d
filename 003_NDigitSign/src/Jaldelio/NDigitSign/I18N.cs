/*
 * Looks up localized strings from this assembly's embedded I18N resources.
 */
using System.Resources;

namespace Jaldelio.NDigitSign
{
    internal static class I18N
    {
        internal static readonly ResourceManager strings = new ResourceManager("Jaldelio.NDigitSign.I18N", typeof(I18N).Assembly);
    }
}
