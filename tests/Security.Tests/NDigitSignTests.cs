/*
 * Tests the signing library end to end against the shared PKI fixture: SHA-1 and CAdES modes,
 * detached, multiple and timestamped signatures, embedded CA certificates, reading DER, PEM and
 * Base64, tamper detection, qualified checks, selection dialogs, OCSP and the licence box. xUnit
 * builds a new instance per test, so the field initializer opens and logs in a fresh DigitalSigner
 * each time and Dispose logs it out and closes the session; flags such as Detached stay within one
 * test. The collection attribute shares one NDigitSignPki across these tests and keeps them from
 * running in parallel. Modal windows are answered through LicenceBox, with Pick choosing an item
 * in a SelectionDialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jaldelio.NCryptoki;
using Jaldelio.NDigitSign;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Xunit;

[Collection("NDigitSign")]
public class NDigitSignTests : IDisposable
{
    static readonly byte[] Data = Encoding.UTF8.GetBytes("NDigitSign test data");
    /// <summary>
    /// Kept as ints because Code returns the exception's HResult.
    /// </summary>
    const int Invalid = (int)DigitalSignatureStatus.DS_INVALID_DOCUMENT, NoContent = (int)DigitalSignatureStatus.DS_DOCUMENT_WITHOUT_EMBEDDED_CONTENT;
    readonly NDigitSignPki pki;
    readonly DigitalSigner signer = NDigitSignPki.OpenSigner();

    public NDigitSignTests(NDigitSignPki pki) { this.pki = pki; }

    public void Dispose() { NDigitSignPki.Close(signer); }

    /// <summary>
    /// With no certificate given, signs Data with the fixture's qualified signer certificate.
    /// </summary>
    SignedDocument Sign(CertificateInfo cert = null) { return signer.Sign(Data, cert ?? pki.Signer); }

    /// <summary>
    /// Requires exactly DigitalSignatureException and returns its HResult, which holds the status
    /// the tests compare.
    /// </summary>
    static int Code(Func<object> action) { return Assert.Throws<DigitalSignatureException>(action).HResult; }

    static List<SignerInformation> SignerInfos(SignedDocument doc)
    {
        // Parses the DER with BouncyCastle, so digest algorithms, signatures and unsigned
        // attributes are inspected apart from the library's own reader.
        return new CmsSignedData(doc.ToByteArray()).GetSignerInfos().GetSigners().Cast<SignerInformation>().ToList();
    }

    // Picks the first item the predicate accepts and presses OK, or presses Cancel.
    static void Pick(Form f, Func<object, bool> which)
    {
        // Every visible form is passed on each timer tick, so anything other than an open
        // SelectionDialog, such as the licence box, is left alone.
        if (!(f is SelectionDialog) || f.IsDisposed) return;
        ListView list = f.Controls.OfType<ListView>().Single();
        // Items keep their object in Tag; a match is selected before OK, while no match presses
        // Cancel with nothing selected.
        ListViewItem item = list.Items.Cast<ListViewItem>().FirstOrDefault(i => which(i.Tag));
        if (item != null) item.Selected = true;
        (item != null ? f.AcceptButton : f.CancelButton).PerformClick();
    }

    [Theory]
    [InlineData(false, "1.3.14.3.2.26")]
    [InlineData(true, "2.16.840.1.101.3.4.2.1")]
    public void SignsInSha1AndCadesModes(bool cades, string digestOid)
    {
        // false signs with SHA-1 and true with SHA-256, as the signer info's digest OID shows;
        // content stays embedded either way.
        signer.CAdES = cades;
        SignedDocument doc = signer.Sign(Data, new QualifiedCertificateSelector());
        Assert.True(doc.Verify());
        Assert.Equal(cades, doc.IsCades);
        Assert.Equal(digestOid, SignerInfos(doc).Single().DigestAlgOid);
        Assert.False(doc.IsDetached);
        Assert.Equal(Data, doc.PlainText);
    }

    [Fact]
    public void DetachedVerifiesAgainstItsContentOnly()
    {
        signer.Detached = true;
        SignedDocument doc = Sign();
        Assert.True(doc.IsDetached);
        Assert.Null(doc.PlainText);
        Assert.True(doc.Verify(Data));
        Assert.False(doc.Verify(Encoding.UTF8.GetBytes("other data")));
        // Without embedded content both the parameterless and the per-signer Verify throw
        // NoContent rather than returning false.
        Assert.Equal(NoContent, Code(() => doc.Verify()));
        Assert.Equal(NoContent, Code(() => doc.Verify(0)));
        signer.Detached = false;
        // Verify with external data suits only detached documents: on an attached one it throws
        // NoContent too.
        Assert.Equal(NoContent, Code(() => Sign().Verify(Data)));
    }

    [Fact]
    public void MultisignatureAddsASecondSigner()
    {
        signer.Multisignature = true;
        // With Multisignature on, signing an existing document's DER adds Plain beside the first
        // signer; names are sorted because signer order isn't fixed.
        SignedDocument doc = signer.Sign(Sign().ToByteArray(), pki.Plain);
        Assert.Equal(2, doc.SignersCount);
        Assert.Equal(new[] { "plain", "signer" }, doc.Signers.Select(s => s.SignerCommonName).OrderBy(n => n));
        Assert.Equal(2, doc.Certificates.Count);
        Assert.Equal(Data, doc.PlainText);
        Assert.True(doc.Verify());
        Assert.True(doc.Verify(0) && doc.Verify(1));
    }

    [Fact]
    public void AddCACertificateAddsTheIssuerFromTheRootStore()
    {
        X509Certificate2 ca = new X509Certificate2(pki.Pki.In("ca.crt"));
        // The CA goes into the current user's root store so AddCACertificate can find the issuer;
        // finally removes it even when an assertion fails.
        X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(ca);
        try
        {
            signer.AddCACertificate = true;
            SignedDocument doc = Sign();
            // Both sides are sorted by Base64 so the result doesn't depend on the order
            // certificates are stored in.
            Assert.Equal(new[] { ca.RawData, pki.Signer.rawValue }.OrderBy(Convert.ToBase64String),
                doc.Certificates.Select(c => c.GetRawCertData()).OrderBy(Convert.ToBase64String));
            Assert.True(doc.Verify());
            Assert.True(doc.IsQualified());
        }
        finally
        {
            store.Remove(ca);
            store.Close();
        }
    }

    [Fact]
    public void TimestampIsCarriedInTheSignerInfo()
    {
        signer.TsaClient = new TSAClient(pki.TsaUrl, NDigitSignPki.TsaUser, NDigitSignPki.TsaPassword);
        SignedDocument doc = Sign();
        SignerInformation si = SignerInfos(doc).Single();
        // The first unsigned attribute carries the timestamp token as its first value.
        Org.BouncyCastle.Asn1.Cms.Attribute a = Org.BouncyCastle.Asn1.Cms.Attribute.GetInstance(si.UnsignedAttributes.ToAsn1EncodableVector()[0]);
        TimeStampToken token = new TimeStampToken(ContentInfo.GetInstance(a.AttrValues[0]));
        Assert.Equal("1.3.14.3.2.26", token.TimeStampInfo.MessageImprintAlgOid);
        // In the default mode the TSA gets the SHA-1 hash of the signature value, not of the data.
        Assert.Equal(DigestUtilities.CalculateDigest("SHA1", si.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
        Assert.True(doc.Verify());
    }

    [Fact]
    public void TsaClientGetsATokenFromTheStandIn()
    {
        byte[] digest = DigestUtilities.CalculateDigest("SHA256", Data);
        TSAClient client = new TSAClient(pki.TsaUrl, NDigitSignPki.TsaUser, NDigitSignPki.TsaPassword);
        // The client returns the encoded token for a given digest, and it must validate against
        // the TSA certificate.
        TimeStampToken token = new TimeStampToken(new CmsSignedData(client.GetTimeStampToken(digest)));
        Assert.Equal(TspAlgorithms.Sha256, token.TimeStampInfo.MessageImprintAlgOid);
        Assert.Equal(digest, token.TimeStampInfo.GetMessageImprintDigest());
        token.Validate(DotNetUtilities.FromX509Certificate(new X509Certificate2(pki.Pki.In("tsa.crt"))));

        // The wrong password runs on a pool thread so a hang fails the 30-second wait instead of
        // blocking; the task's aggregated failure must wrap an IOException.
        Task<byte[]> refused = Task.Run(() => new TSAClient(pki.TsaUrl, NDigitSignPki.TsaUser, "wrong").GetTimeStampToken(digest));
        Assert.True(((IAsyncResult)refused).AsyncWaitHandle.WaitOne(30000), "TSAClient hung");
        Assert.IsType<IOException>(refused.Exception.InnerException);

        // A program's thread that made a DigitalSigner (so has the licence box's context) asks again and again,
        // while this thread asks another client for another digest.
        Exception error = null;
        Thread user = new Thread(() =>
        {
            try
            {
                // Making a DigitalSigner here shows and dismisses the licence box on this thread
                // before it starts requesting tokens.
                LicenceBox.Dismiss(() => new DigitalSigner(SoftToken.Module));
                for (int i = 0; i < 50; i++)
                    client.GetTimeStampToken(digest);
            }
            catch (Exception e) { error = e; }
        }) { IsBackground = true };
        user.Start();
        // Hashing the digest again gives a different digest, so each reply can be matched to the
        // client that asked.
        byte[] other = DigestUtilities.CalculateDigest("SHA256", digest);
        TSAClient second = new TSAClient(pki.TsaUrl, NDigitSignPki.TsaUser, NDigitSignPki.TsaPassword);
        // Each token from the second client must carry its own imprint, never the one the other
        // thread requests.
        for (int i = 0; i < 50; i++)
            Assert.Equal(other, new TimeStampToken(new CmsSignedData(second.GetTimeStampToken(other))).TimeStampInfo.GetMessageImprintDigest());
        // The timed Join catches a hung thread; any exception it hit was stored in error and must
        // be absent.
        Assert.True(user.Join(30000), "TSAClient hung");
        Assert.Null(error);
    }

    [Fact]
    public void ReadsDerPemAndBase64AndStreams()
    {
        byte[] der = Sign().ToByteArray();
        string b64 = Convert.ToBase64String(der);
        // PEM armour and bare Base64 must both decode to the same DER as the original.
        foreach (string text in new[] { "-----BEGIN PKCS7-----\n" + b64 + "\n-----END PKCS7-----\n", b64 })
            Assert.Equal(der, SignedDocument.FromByteArray(Encoding.ASCII.GetBytes(text)).ToByteArray());
        Assert.True(SignedDocument.FromByteArray(der).Verify());
        Assert.True(SignedDocument.FromInputStream(new MemoryStream(der)).Verify());
        // Plain text and five bytes that are not a signed document both throw the Invalid status.
        Assert.Equal(Invalid, Code(() => SignedDocument.FromByteArray(Encoding.ASCII.GetBytes("not a signed document"))));
        Assert.Equal(Invalid, Code(() => SignedDocument.FromInputStream(new MemoryStream(new byte[] { 0x30, 3, 2, 1, 1 }))));
    }

    [Fact]
    public void SignerDataDescribesTheSigner()
    {
        // Two seconds either side of signing allow for clock resolution and the time the call
        // takes.
        DateTime before = DateTime.UtcNow.AddSeconds(-2);
        SignedDocument doc = Sign();
        Assert.Equal(1, doc.SignersCount);
        SignerData s = doc.GetSigner(0);
        Assert.InRange(s.SignatureDate.ToUniversalTime(), before, DateTime.UtcNow.AddSeconds(2));
        Assert.Equal("signer", s.SignerCommonName);
        Assert.Equal("CN=signer,O=Security Tests", s.SignerDistinguishedName);
        Assert.Equal(pki.Signer.rawValue, s.SignerCertificate.RawData);
        Assert.False(s.IsCades);
        // Without AddCACertificate only the signer's own certificate is embedded.
        Assert.Equal(pki.Signer.rawValue, Assert.Single(doc.Certificates).GetRawCertData());
    }

    [Fact]
    public void TamperedDocumentFailsToVerify()
    {
        SignedDocument doc = Sign();
        foreach (byte[] part in new[] { Data, SignerInfos(doc)[0].GetSignature() })
        {
            // Each pass works on a clone so the first change never carries into the second.
            byte[] der = (byte[])doc.ToByteArray().Clone();
            // Finds the first offset where the part occurs and flips the low bit of the byte five
            // past it; e.g. if Data began at offset 40, byte 45 changes, inside the part since
            // both parts are longer than five bytes.
            der[Enumerable.Range(0, der.Length).First(i => der.Skip(i).Take(part.Length).SequenceEqual(part)) + 5] ^= 1;
            Assert.False(SignedDocument.FromByteArray(der).Verify());
        }
    }

    [Fact]
    public void IsQualifiedFollowsTheCertificates()
    {
        // Signer was issued as qualified and Plain was not, so the result follows the signing
        // certificate.
        Assert.True(Sign().IsQualified());
        Assert.False(Sign(pki.Plain).IsQualified());
    }

    [Fact]
    public void QualifiedCertificateSelectorPicksTheQualifiedCertificate()
    {
        // This selector picks from the session's certificates without showing a dialog.
        CertificateInfo c = new QualifiedCertificateSelector().Select(signer.Session);
        Assert.True(QualifiedCertificateSelector.IsQualified(new X509Certificate2(c.rawValue)));
        Assert.NotEqual(pki.Plain.id, c.id);
        Assert.False(QualifiedCertificateSelector.IsQualified(new X509Certificate2(pki.Plain.rawValue)));
    }

    [Fact]
    public void SimpleCertificateSelectorReturnsThePickedCertificate()
    {
        string title = null;
        // title keeps the first visible form's caption; Pick then chooses the item whose
        // certificate ID is Plain's.
        CertificateInfo c = LicenceBox.Answer(() => new SimpleCertificateSelector().Select(signer.Session),
            f => { title = title ?? f.Text; Pick(f, o => ((Certificate)o).ID.SequenceEqual(pki.Plain.id)); });
        Assert.Equal("Select Certificate", title);
        Assert.Equal(pki.Plain.rawValue, c.rawValue);
        Assert.Equal(pki.Plain.id, c.id);
    }

    [Fact]
    public void CancelGivesNull()
    {
        // Cancelling makes Select return null, while Sign turns the cancelled selection into a
        // thrown DigitalSignatureException.
        Assert.Null(LicenceBox.Answer(() => new SimpleCertificateSelector().Select(signer.Session), f => Pick(f, o => false)));
        Assert.Equal(-2147483544, Code(() => LicenceBox.Answer(() => signer.Sign(Data, new SimpleCertificateSelector()), f => Pick(f, o => false))));
    }

    [Fact]
    public void SelectionDialogOverSlotsReturnsThePickedSlot()
    {
        int id = signer.Session.Token.Slot.SlotID;
        string title = null;
        // The dialog lists slots from a separate Cryptoki over the same module; Pick matches by
        // slot ID and SelectedItem returns the chosen Slot.
        SelectionDialog dialog = new SelectionDialog(new Cryptoki(SoftToken.Module).Slots.GetEnumerator());
        Assert.Equal(DialogResult.OK, LicenceBox.Answer(() => dialog.ShowDialog(),
            f => { title = title ?? f.Text; Pick(f, o => ((Slot)o).SlotID == id); }));
        Assert.Equal("Select Slot", title);
        Assert.Equal(id, ((Slot)dialog.SelectedItem).SlotID);
    }

    [Fact]
    public void OcspGivesGoodAndRevokedAndNeedsAnOcspUri()
    {
        // Signer checks as Good and the revoked certificate as Revoked; Plain was issued without
        // an OCSP URL, so its check throws.
        Assert.Equal(RevocationStatus.Good, OCSPVerifier.CheckRevocationStatus(new X509Certificate2(pki.Signer.rawValue)));
        Assert.Equal(RevocationStatus.Revoked, OCSPVerifier.CheckRevocationStatus(new X509Certificate2(pki.Revoked)));
        Exception e = Assert.Throws<Exception>(() => OCSPVerifier.CheckRevocationStatus(new X509Certificate2(pki.Plain.rawValue)));
        Assert.Equal("No OCSP URI found in the certificate.", e.Message);
        // Restarting the responder with the "tsa" argument makes its answers stop applying to the
        // signer certificate; finally restores the default responder for later tests in the
        // collection.
        pki.Pki.StartOcsp("tsa");
        try
        {
            e = Assert.Throws<Exception>(() => OCSPVerifier.CheckRevocationStatus(new X509Certificate2(pki.Signer.rawValue)));
            Assert.Equal("The OCSP response does not apply to the certificate.", e.Message);
        }
        finally
        {
            pki.Pki.StartOcsp();
        }
    }

    [Fact]
    public void WrongProductKeyStillShowsTheLicenceBox()
    {
        // Licensee and ProductKey are static, so finally resets both to null; even with them set,
        // Dismiss asserts the licence box still shows.
        DigitalSignerBase.Licensee = "Security Tests";
        DigitalSignerBase.ProductKey = "QUJDREVGR0hJSktMTU5PUA==xx";
        try
        {
            LicenceBox.Dismiss(() => new DigitalSigner(SoftToken.Module));
        }
        finally
        {
            DigitalSignerBase.Licensee = DigitalSignerBase.ProductKey = null;
        }
    }
}
