/*
 * Lets the user pick a certificate from a token session. It finds up to 100 X.509 certificate
 * objects, lists them in a SelectionDialog and returns the chosen one's ID and encoded value. It
 * returns null when the token holds no certificates or the dialog closes without OK.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Jaldelio.NCryptoki;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace Jaldelio.NDigitSign
{
    [Guid("C8035DA2-BE08-4466-B90C-DC16521BD2F7")]
	[ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SimpleCertificateSelector : ICertificateSelector
	{
        public CertificateInfo Select(Session session) 
        {
            CryptokiCollection template = new CryptokiCollection();
            template.Add(new ObjectAttribute(CKA.CLASS, CryptokiObject.CKO_CERTIFICATE));
            template.Add(new ObjectAttribute(CKA.CERTIFICATE_TYPE, Certificate.CKC_X_509));

            CryptokiCollection certs = session.Objects.Find(template, 100);

            if (certs.Count == 0)
                return null;

            SelectionDialog dialog = new SelectionDialog(certs.GetEnumerator());
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // OK is only set after a row has been selected, so SelectedItem here is one of the
                // certificate objects found above.
                Certificate cert = (Certificate)dialog.SelectedItem;
                return new CertificateInfo() { id = cert.ID, rawValue = cert.CertificateValue };
            }

            return null;
        }
	}
}
