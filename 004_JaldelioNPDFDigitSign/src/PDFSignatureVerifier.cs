/*
 * Reads a signed PDF from a byte array and exposes its signature fields by index as SignedDocument
 * objects. Load must be called first: it keeps the raw bytes, the reader, its AcroFields and the
 * list of signature field names, and every other member reads that shared state. GetSignatureRaw
 * returns the stored CMS blob unchanged, while GetSignature copies the bytes named by ByteRange
 * and embeds them into the CMS structure so the digest can be checked against the signed content.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509.Store;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509;
using Jaldelio.NDigitSign;

namespace Jaldelio.NPDFDigitSign
{

	public class PDFSignatureVerifier
	{		
		/// <summary>
		/// Reader, form fields, signature names and raw bytes are all replaced together by each
		/// Load call.
		/// </summary>
		PdfReader reader;
		List<String> signatures;
		AcroFields af;
		byte[] pdf;
		
        /// <summary>
        /// Loads the PDF file that will be verified for signatures.
        /// </summary>
        /// <param name="pdf">The PDF as bytearray.</param>
        /// <returns>The number of signatures to be verified.</returns>
        /// <exception cref="PdfException">Thrown when a general iTextSharp exception occurs.</exception>
		public Int32 Load(byte[] pdf)
		{		
			this.pdf = pdf;
			reader = new PdfReader(pdf);
			af = reader.AcroFields;

			// Signature indexes used by the other methods refer to positions in this list.
			signatures = af.GetSignatureNames();
			return signatures.Count;
		}
		
        /// <summary>
        /// Gets the number of signatures.
        /// </summary>
        /// <value>The signature count.</value>
		public int SignatureCount
		{
            get { return this.signatures.Count; }
		}

        /// <summary>
        /// Gets the sub filter.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>The subfilter.</returns>
        public string GetSubFilter(Int32 index)
        {
            String fieldname = signatures[index];            
            return af.GetSignatureDictionary(fieldname).Get(PdfName.SUBFILTER).ToString();
        }


        /// <summary>
		/// Gets the raw signed document.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The signed document</returns>
		public SignedDocument GetSignatureRaw(Int32 index)
		{
			String fieldname = signatures[index];
			PdfDictionary signatureDictionary = af.GetSignatureDictionary(fieldname); 
			
            // Contents holds the DER-encoded CMS object, and GetOriginalBytes returns its decoded
            // bytes rather than the hex text.
            PdfString sig = (PdfString)signatureDictionary.Get(PdfName.CONTENTS);
			
            return SignedDocument.FromByteArray(sig.GetOriginalBytes());
		}

        /// <summary>
        /// Gets the signed document, with a valid message digest.
        /// </summary>
        /// <param name="index">The index.</param>
        public SignedDocument GetSignature(Int32 index)
        {
            String fieldname = signatures[index];
            PdfDictionary signatureDictionary = af.GetSignatureDictionary(fieldname);
            PdfString sig = (PdfString)signatureDictionary.Get(PdfName.CONTENTS);

            // ByteRange is a flat list of start/length pairs naming the signed bytes, normally the
            // whole file minus the Contents gap.
            PdfArray ranges = (PdfArray)signatureDictionary.Get(PdfName.BYTERANGE);
                                   
            if (ranges == null || ranges.Size < 2 || ranges.Size % 2 != 0)
            {
                throw new ArgumentException("Invalid ByteRange in signature dictionary.");
            }

            MemoryStream byteRangeStream = new MemoryStream();
            for (int i = 0; i < ranges.Size; i += 2)
            {
                PdfNumber startNumber = ranges.GetAsNumber(i);
                PdfNumber lengthNumber = ranges.GetAsNumber(i + 1);
                if (startNumber == null || lengthNumber == null)
                {
                    throw new ArgumentException("Invalid ByteRange in signature dictionary.");
                }

                long start = startNumber.LongValue;
                long length = lengthNumber.LongValue;
                // Comparing length with pdf.Length - start instead of adding start + length avoids
                // integer overflow; once both checks pass, both values fit in int for the casts
                // below.
                if (start < 0 || length < 0 || start > pdf.Length || length > pdf.Length - start)
                {
                    throw new ArgumentException("ByteRange exceeds the document length.");
                }

                // Example: ByteRange [0 100 200 50] copies bytes 0–99 and then 200–249, giving 150
                // bytes of signed content.
                byteRangeStream.Write(pdf, (int)start, (int)length);
            }
            

            CmsSignedData signature = new CmsSignedData(sig.GetOriginalBytes());
            SignedData signedData = SignedData.GetInstance(signature.ContentInfo.Content);

            // The detached signature is rebuilt as an attached one, keeping the algorithms,
            // certificates, CRLs and signer infos but carrying the byte-range content as id-data.
            SignedData signatureToVerify = new SignedData(signedData.DigestAlgorithms, new ContentInfo(CmsObjectIdentifiers.Data,
                new DerOctetString(byteRangeStream.ToArray())), signedData.Certificates, signedData.CRLs, signedData.SignerInfos);
            
            // The SignedData is wrapped in an outer ContentInfo so FromByteArray receives a
            // complete CMS message.
            ContentInfo contentInfo = new ContentInfo(CmsObjectIdentifiers.SignedData, signatureToVerify);

            return SignedDocument.FromByteArray(contentInfo.GetEncoded());
            
            
        }
	}
}
