using System;
using System.IO;
using Jaldelio.NCryptoki;
using Jaldelio.NDigitSign;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

// The NDigitSign tests' PKI: a qualified signer certificate with an OCSP URL and a plain one, both
// with their keys on the SoftHSM2 token; a revoked qualified one; the OCSP responder and the TSA.
public sealed class NDigitSignPki : IDisposable
{
    public const string TsaUser = "stamp", TsaPassword = "s3cret";
    public readonly TestPki Pki = new TestPki();
    public readonly CertificateInfo Signer, Plain;
    public readonly byte[] Revoked;
    public readonly string TsaUrl;

    public NDigitSignPki()
    {
        Signer = new CertificateInfo { id = new byte[] { 3, 1 }, rawValue = Pki.Issue("signer", 2, true, true) };
        Plain = new CertificateInfo { id = new byte[] { 3, 2 }, rawValue = Pki.Issue("plain", 3, false, false) };
        Revoked = Pki.Issue("revoked", 4, true, true, true);
        Pki.StartOcsp();
        TsaUrl = Pki.StartTsa(TsaUser, TsaPassword);
        Cryptoki cryptoki = SoftToken.Open();
        try
        {
            Session session = SoftToken.Login(cryptoki);
            foreach (string name in new[] { "signer", "plain" })
            {
                CertificateInfo c = name == "signer" ? Signer : Plain;
                RsaPrivateCrtKeyParameters key;
                using (StreamReader r = File.OpenText(Pki.In(name + ".key")))
                    key = (RsaPrivateCrtKeyParameters)new PemReader(r).ReadObject();
                SoftToken.Import(session, c.id, name, DotNetUtilities.ToRSAParameters(key), c.rawValue);
            }
            session.Logout();
            session.Close();
        }
        finally
        {
            cryptoki.Finalize();
        }
    }

    // A DigitalSigner (the licence box shown and closed) with a session open and logged in.
    public static DigitalSigner OpenSigner()
    {
        DigitalSigner signer = LicenceBox.Dismiss(() => new DigitalSigner(SoftToken.Module));
        signer.OpenSession(Session.CKF_SERIAL_SESSION | Session.CKF_RW_SESSION);
        signer.Login(SoftToken.Pin);
        return signer;
    }

    public static void Close(DigitalSigner signer)
    {
        signer.Logout();
        signer.CloseSession();
    }

    public void Dispose()
    {
        Pki.Dispose();
    }
}

[CollectionDefinition("NDigitSign")]
public class NDigitSignCollection : ICollectionFixture<NDigitSignPki> { }
