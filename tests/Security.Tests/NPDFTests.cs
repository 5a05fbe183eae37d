/*
 * Exercises PDF signing and verification end to end against a software token. NPDFFixture logs a
 * DigitalSigner into the token and imports a fresh key and certificate under a fixed CKA_ID, and
 * xUnit shares that one fixture across NPDFTests. Each test configures a PDFDigitalSigner, builds
 * a source document with Pdf and runs it through Sign, which answers the certificate dialog by
 * picking the fixture's certificate. The signed bytes are read back with iTextSharp (Position,
 * Text) to check placement and appearance, and with PDFSignatureVerifier (Load) to check count,
 * subfilter, signer and validity.
 */
extern alias LGPL;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Jaldelio.NCryptoki;
using Jaldelio.NDigitSign;
using Jaldelio.NPDFDigitSign;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Xunit;
using L = LGPL::iTextSharp.text;
using LP = LGPL::iTextSharp.text.pdf;

// A DigitalSigner on the test token, logged in, with a key and certificate of its own.
public class NPDFFixture : IDisposable
{
    public readonly DigitalSigner Signer;
    public readonly byte[] Id = Encoding.ASCII.GetBytes("npdf");

    public NPDFFixture()
    {
        Signer = LicenceBox.Dismiss(() => new DigitalSigner(SoftToken.Module));
        // Creating token objects that are private needs a read-write session that is logged in, so
        // both steps come before Import.
        Signer.OpenSession(Session.CKF_SERIAL_SESSION | Session.CKF_RW_SESSION);
        Signer.Login(SoftToken.Pin);
        RSAParameters key;
        // The CN NPDFSigner is what later tests compare against SignerCommonName.
        byte[] cert = SoftToken.MakeCertificate("/CN=NPDFSigner", out key);
        // Certificate, public key and private key all carry Id, so the dialog item can be matched
        // by ID and Dispose can find all three.
        SoftToken.Import(Signer.Session, Id, "npdf", key, cert);
    }

    public void Dispose()
    {
        // The search matches on CKA_ID alone and returns at most 10 objects, enough for the three
        // imported above; it runs before Logout so private objects are still visible.
        CryptokiCollection t = new CryptokiCollection();
        t.Add(new ObjectAttribute(CKA.ID, Id));
        foreach (CryptokiObject o in Signer.Session.Objects.Find(t, 10))
            Signer.Session.Objects.Destroy(o);
        Signer.Logout();
        Signer.CloseSession();
    }
}

public class NPDFTests : IClassFixture<NPDFFixture>
{
    /// <summary>
    /// Latin-1 maps each byte to one char and back, so string offsets equal byte offsets in the
    /// PDF, which DamagedSourceIsSignedWithoutAppending relies on.
    /// </summary>
    static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    readonly NPDFFixture fx;

    public NPDFTests(NPDFFixture fx)
    {
        this.fx = fx;
    }

    PDFDigitalSigner Signer(bool visible = true)
    {
        // Auto as the lower-left X leaves placement to the signer unless a test sets the
        // coordinates itself.
        return new PDFDigitalSigner(fx.Signer) { SignatureVisible = visible, SignaturePositionLowerLeftX = PDFDigitalSigner.Auto };
    }

    // Signs through SimpleCertificateSelector; in its dialog the person picks the fixture's certificate, or cancels
    // (also when it is missing, rather than wait).
    byte[] Sign(PDFDigitalSigner p, byte[] pdf, bool file = false, bool cancel = false)
    {
        // GetTempFileName creates src; dst is derived from it so the finally block can remove
        // both, whichever mode ran.
        string src = Path.GetTempFileName(), dst = src + ".pdf";
        MemoryStream output = new MemoryStream();
        File.WriteAllBytes(src, pdf);
        try
        {
            // The second delegate receives the dialog form f and drives it while the signing call
            // waits on it.
            return LicenceBox.Answer(() =>
            {
                if (file)
                    p.SignPDFFile(src, new SimpleCertificateSelector(), dst);
                else
                    p.SignPDFFile(new MemoryStream(pdf), new SimpleCertificateSelector(), output);
                // In stream mode the result is taken from output after SignPDFFile returns; in
                // file mode from dst.
                return file ? File.ReadAllBytes(dst) : output.ToArray();
            }, f =>
            {
                // Single throws unless the dialog holds exactly one ListView.
                ListView list = f.Controls.OfType<ListView>().Single();
                // Only items whose Certificate ID equals the fixture's Id end up selected; any
                // other certificate is deselected.
                foreach (ListViewItem i in list.Items)
                    i.Selected = ((Certificate)i.Tag).ID.SequenceEqual(fx.Id);
                (cancel || list.SelectedItems.Count == 0 ? f.CancelButton : f.AcceptButton).PerformClick();
            });
        }
        finally
        {
            File.Delete(src);
            File.Delete(dst);
        }
    }

    static byte[] Pdf(int pages, string owner = null)
    {
        MemoryStream ms = new MemoryStream();
        L.Document doc = new L.Document();
        LP.PdfWriter w = LP.PdfWriter.GetInstance(doc, ms);
        if (owner != null)
            w.SetEncryption(null, Encoding.ASCII.GetBytes(owner), 0, LP.PdfWriter.STRENGTH128BITS);
        doc.Open();
        for (int i = 0; i < pages; i++)
        {
            doc.NewPage();
            doc.Add(new L.Paragraph("page " + i));
        }
        doc.Close();
        return ms.ToArray();
    }

    static PDFSignatureVerifier Load(byte[] pdf, int count)
    {
        PDFSignatureVerifier v = new PDFSignatureVerifier();
        // Load returns the number of signatures found, checked against the expected count.
        Assert.Equal(count, v.Load(pdf));
        return v;
    }

    // The signature field: its page and rectangle, and its dictionary.
    static float[] Position(byte[] pdf, out LP.PdfDictionary dic)
    {
        LP.AcroFields af = new LP.PdfReader(pdf).AcroFields;
        string name = af.GetSignatureNames()[0];
        dic = af.GetSignatureDictionary(name);
        // Five floats per widget: page, lower-left X and Y, upper-right X and Y; only the first
        // signature's field is read.
        return af.GetFieldPositions(name);
    }

    // The file with its streams decoded.
    static string Text(byte[] pdf)
    {
        LP.PdfReader r = new LP.PdfReader(pdf);
        StringBuilder sb = new StringBuilder(Latin1.GetString(pdf));
        // Object numbers start at 1 because entry 0 of the cross-reference table is never a real
        // object.
        for (int i = 1; i < r.XrefSize; i++)
        {
            LP.PrStream s = r.GetPdfObject(i) as LP.PrStream;
            if (s != null)
                sb.Append(Latin1.GetString(LP.PdfReader.GetStreamBytes(s)));
        }
        return sb.ToString();
    }

    [Fact]
    public void VisibleOnGivenPageAndPosition_FileToFile()
    {
        PDFDigitalSigner p = Signer();
        p.SignatureOnPage = 2;
        p.SignaturePositionLowerLeftX = 10;
        p.SignaturePositionLowerLeftY = 20;
        p.SignaturePositionUpperRightX = 110;
        p.SignaturePositionUpperRightY = 70;
        byte[] pdf = Sign(p, Pdf(3), true);
        LP.PdfDictionary dic;
        // Page 2 of 3 and exactly the rectangle set above.
        Assert.Equal(new float[] { 2, 10, 20, 110, 70 }, Position(pdf, out dic));
        Assert.True(Load(pdf, 1).GetSignature(0).Verify());
    }

    [Theory]
    [InlineData(PDFDigitalSigner.LastPage)]
    [InlineData(7)]
    public void AutoPositionOnLastPage_StreamToStream(int page)
    {
        PDFDigitalSigner p = Signer();
        p.SignatureOnPage = page;
        LP.PdfDictionary dic;
        // Page 7 lies past the three pages and lands on the last page, the same as LastPage.
        Assert.Equal(new float[] { 3, 297, 30, 565, 80 }, Position(Sign(p, Pdf(3)), out dic));
    }

    [Fact]
    public void InvisibleUnlessSignatureVisible()
    {
        LP.PdfDictionary dic;
        float[] pos = Position(Sign(Signer(false), Pdf(1)), out dic);
        // An invisible signature has a zero-area rectangle: lower-left equals upper-right on both
        // axes.
        Assert.Equal(pos[1], pos[3]);
        Assert.Equal(pos[2], pos[4]);
    }

    [Fact]
    public void ReasonContactLocationMessageAndFontSize()
    {
        PDFDigitalSigner p = Signer();
        p.SignatureReason = "Approval";
        p.SignatureContact = "ops@example.org";
        p.SignatureLocation = "Lisbon";
        p.SignatureMessage = "Signed by NPDF";
        p.FontSize = 11;
        byte[] pdf = Sign(p, Pdf(1));
        LP.PdfDictionary dic;
        Position(pdf, out dic);
        Assert.Equal("Approval", dic.GetAsString(LP.PdfName.Reason).ToUnicodeString());
        Assert.Equal("Lisbon", dic.GetAsString(LP.PdfName.Location).ToUnicodeString());
        Assert.Equal("ops@example.org", dic.GetAsString(LP.PdfName.Contactinfo).ToUnicodeString());
        string text = Text(pdf);
        // The message shows as a literal string followed by the text-show operator, and the size
        // as the font-select operator, in the decoded appearance.
        Assert.Contains("(Signed by NPDF)Tj", text);
        Assert.Contains(" 11 Tf", text);
    }

    [Fact]
    public void SignatureImage()
    {
        PDFDigitalSigner p = Signer();
        p.SignatureImg = new Bitmap(23, 9);
        // The 23x9 bitmap becomes an image whose width is found in the raw bytes.
        Assert.Contains("/Width 23", Latin1.GetString(Sign(p, Pdf(1))));
    }

    [Fact]
    public void Cades()
    {
        PDFDigitalSigner p = Signer(false);
        // CAdES switches the subfilter checked below.
        p.CAdES = true;
        PDFSignatureVerifier v = Load(Sign(p, Pdf(1)), 1);
        Assert.Equal("/ETSI.CAdES.detached", v.GetSubFilter(0));
        SignedDocument doc = v.GetSignature(0);
        Assert.True(doc.IsCades && doc.Verify());
    }

    [Fact]
    public void Tsa()
    {
        // Disposing the PKI stops the TSA and deletes its directory.
        using (TestPki pki = new TestPki())
        {
            PDFDigitalSigner p = Signer(false);
            p.TsaClient = new TSAClient(pki.StartTsa());
            SignedDocument doc = Load(Sign(p, Pdf(1)), 1).GetSignature(0);
            Assert.True(doc.Verify());
            SignerInformation si = new CmsSignedData(doc.ToByteArray()).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            // The first unsigned attribute's value is parsed as a timestamp token; the constructor
            // throws if it is not one, which fails the test.
            new TimeStampToken(ContentInfo.GetInstance(Org.BouncyCastle.Asn1.Cms.Attribute.GetInstance(si.UnsignedAttributes.ToAsn1EncodableVector()[0]).AttrValues[0]));
        }
    }

    [Fact]
    public void EncryptedSourceWithOwnerPassword()
    {
        PDFDigitalSigner p = Signer(false);
        // The source is encrypted with owner password owner, and the signer must be given the same
        // one to rewrite it.
        p.OwnerPassword = "owner";
        PDFSignatureVerifier v = Load(Sign(p, Pdf(1, "owner"), true), 1);
        Assert.Equal("NPDFSigner", v.GetSignatureRaw(0).GetSigner(0).SignerCommonName);
        Assert.True(v.GetSignature(0).Verify());
    }

    [Fact]
    public void NoCertificatePickedThrows()
    {
        // Cancel in the dialog must surface as DigitalSignatureException, not as an empty result.
        Assert.Throws<DigitalSignatureException>(() => Sign(Signer(), Pdf(1), false, true));
        string src = Path.GetTempFileName(), dst = src + ".pdf";
        File.WriteAllBytes(src, Pdf(1));
        Assert.Throws<DigitalSignatureException>(() => LicenceBox.Answer(() => { Signer().SignPDFFile(src, new SimpleCertificateSelector(), dst); return 0; },
            f => f.CancelButton.PerformClick()));
        File.Delete(src);
        // A cancelled file-to-file signing must leave no output file behind.
        Assert.False(File.Exists(dst));
    }

    [Fact]
    public void DamagedSourceIsSignedWithoutAppending()
    {
        byte[] src = Pdf(1);
        // Plus 10 skips the nine letters of startxref and its line break to the first digit of the
        // offset: "startxref\n1234" becomes "startxref\n0234", so the offset no longer points at
        // the cross-reference table.
        src[Latin1.GetString(src).LastIndexOf("startxref") + 10]--;
        Assert.True(Load(Sign(Signer(), src, true), 1).GetSignature(0).Verify());
        Assert.True(Load(Sign(Signer(), src), 1).GetSignature(0).Verify());
    }

    [Fact]
    public void LoadCountsSignatures()
    {
        PDFDigitalSigner p = Signer(false);
        // The same signer signs its own output again, giving two signatures that must both verify.
        PDFSignatureVerifier v = Load(Sign(p, Sign(p, Pdf(1))), 2);
        Assert.True(v.GetSignature(0).Verify() && v.GetSignature(1).Verify());
    }

    [Fact]
    public void SubFilterAndRawCms()
    {
        PDFSignatureVerifier v = Load(Sign(Signer(false), Pdf(1)), 1);
        Assert.Equal("/adbe.pkcs7.detached", v.GetSubFilter(0));
        SignedDocument raw = v.GetSignatureRaw(0);
        Assert.True(raw.IsDetached);
        Assert.Equal("NPDFSigner", raw.GetSigner(0).SignerCommonName);
    }

    [Fact]
    public void ChangedSignedByteFailsVerification()
    {
        byte[] pdf = Sign(Signer(false), Pdf(1));
        // The signed byte range starts at offset 0, so byte 12 of the header is covered by the
        // digest and flipping its low bit must break verification.
        pdf[12] ^= 1;
        Assert.False(Load(pdf, 1).GetSignature(0).Verify());
    }
}
