/*
 * Shows a token certificate's parsed details in a message box, titled with the localized
 * "certificate" string.
 */
using System.Windows.Forms;
using Jaldelio.NCryptoki;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace Jaldelio.NDigitSign
{
    internal static class Utils
    {
        public static void ShowCertificate(Certificate cert)
        {
            MessageBox.Show(new X509Certificate2(cert.CertificateValue).ToString(true), I18N.strings.GetString("certificate"));
        }
    }
}
