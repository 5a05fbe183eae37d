/*
 * Runs the whole flow once: open and log in to the token, sign the input PDF into the output path,
 * and close the token. It then reloads the written file and prints what the verifier finds.
 */
using System;
using System.IO;
using Jaldelio.NCryptoki;
using Jaldelio.NDigitSign;
using Jaldelio.NPDFDigitSign;

// Signs a PDF visibly with a token certificate the person picks, then verifies the result.
// Usage: mono Example.exe <pkcs11 module> <PIN> <in.pdf> <out.pdf>
class Program
{
	static int Main(string[] args)
	{
		if (args.Length != 4)
		{
			Console.Error.WriteLine("usage: mono Example.exe <pkcs11 module> <PIN> <in.pdf> <out.pdf>");
			// Exit code 2 marks a usage error; success returns 0.
			return 2;
		}

		DigitalSigner signer = new DigitalSigner(args[0]);
		signer.OpenSession(Session.CKF_SERIAL_SESSION | Session.CKF_RW_SESSION);
		signer.Login(args[1]);

		PDFDigitalSigner pdfSigner = new PDFDigitalSigner(signer);
		pdfSigner.SignatureVisible = true;
		pdfSigner.SignatureOnPage = PDFDigitalSigner.LastPage;
		pdfSigner.SignaturePositionLowerLeftX = PDFDigitalSigner.Auto;
		pdfSigner.SignatureReason = "Example";
		pdfSigner.SignPDFFile(args[2], new SimpleCertificateSelector(), args[3]);

		signer.Logout();
		signer.CloseSession();

		// Verification needs no token, so it runs after logout and reads only the output file.
		PDFSignatureVerifier verifier = new PDFSignatureVerifier();
		Console.WriteLine("Signatures: " + verifier.Load(File.ReadAllBytes(args[3])));
		Console.WriteLine("Sub-filter: " + verifier.GetSubFilter(0));
		// Index 0 is the first signature in the file.
		SignedDocument document = verifier.GetSignature(0);
		Console.WriteLine("Signer: " + document.GetSigner(0).SignerCommonName);
		Console.WriteLine("Verified: " + document.Verify());
		return 0;
	}
}
