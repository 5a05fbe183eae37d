/*
 * Signs data with a private key on the first slot's token through NCryptoki, and is exposed to
 * COM. Calls run in order: construct with the library path, OpenSession, Login, then Sign, then
 * Logout and CloseSession. The session field is null until OpenSession has run. Sign locates the
 * key matching the certificate and hands the work to the base class's Sign, whose bytes become a
 * SignedDocument.
 */
using System;
using System.Runtime.InteropServices;
using Jaldelio.NCryptoki;

namespace Jaldelio.NDigitSign
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class DigitalSigner : DigitalSignerBase, ISigningSession
    {
        private Cryptoki cryptoki;
        private Session session;

        public DigitalSigner(string cryptokiLib)
        {
            cryptoki = new Cryptoki(cryptokiLib);
        }

        public Session Session
        {
            get { return this.session; }
        }

        public void SetLicenseInfo(string key, string key1)
        {
            cryptoki.SetLicenseInfo(key, key1);
        }

        public void OpenSession(int sessionState)
        {
            cryptoki.Initialize();
            session = cryptoki.Slots[0].Token.OpenSession(sessionState);
        }

        public void CloseSession()
        {
            // Finalizes the library as well, so a later OpenSession starts again from Initialize.
            session.Close();
            cryptoki.Finalize();
        }

        public void Login(string pin)
        {
            int ret = session.Login(Session.CKU_USER, pin);
            if (ret != CryptokiException.CKR_OK)
                throw new CryptokiException(ret);
        }

        public void Logout()
        {
            session.Logout();
        }

        public SignedDocument Sign(byte[] data, ICertificateSelector selector)
        {
            CertificateInfo certificate = selector.Select(session);
            if (certificate == null)
                throw new DigitalSignatureException(-2147483544);
            return Sign(data, certificate);
        }

        public SignedDocument Sign(byte[] data, CertificateInfo certificate)
        {
            CryptokiCollection template = new CryptokiCollection();
            template.Add(new ObjectAttribute(CKA.CLASS, CryptokiObject.CKO_PRIVATE_KEY));
            template.Add(new ObjectAttribute(CKA.ID, certificate.id));

            // The key must share the certificate's CKA.ID; the search asks for at most one match
            // and takes the first.
            PrivateKey key = (PrivateKey)session.Objects.Find(template, 1)[0];
            return SignedDocument.FromByteArray(Sign(data, session, key, certificate));
        }
    }
}
