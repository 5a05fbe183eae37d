using System;
using System.IO;
using System.Data;
using System.Drawing;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Jaldelio.NDigitSign;

using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Collections.Generic;

using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.Cms;
using IAttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;


using System.Runtime.InteropServices;




namespace Jaldelio.NPDFDigitSign
{
	/// <summary>
	/// This interface lists the methods and properties of PDFDigitalSigner.
	/// This is a workaround to be able to apply the GUID attribute in Visual Studio .NET.
	/// The GUID is used to define the COM interface.
	/// </summary>
	[Guid("72B608B3-D787-47EA-A2FB-8A1DF9EC3E54")]
	interface IPDFDigitalSigner
	{	
		void SignPDFFile(string sourceFilename, ICertificateSelector selector, string destinationFilename);		
		
		DigitalSigner DigitalSigner { get; set; }
		bool AddCACertificate { get; set; }
		string SignatureMessage { get; set; }
		string SignatureReason { get; set; }
		string SignatureContact { get; set; }
		string SignatureLocation { get; set; }
		bool SignatureVisible { get; set; }
		int SignatureOnPage { get; set; }
        int SignaturePositionLowerLeftX { get; set; }
        int SignaturePositionLowerLeftY { get; set; }
        int SignaturePositionUpperRightX { get; set; }
        int SignaturePositionUpperRightY { get; set; }
		bool CAdES { get; set; }		
		TSAClient TsaClient { get; set; }
		System.Drawing.Image SignatureImg { get; set; }
		string OwnerPassword { get; set; }
		float FontSize { get; set; }
	}
		
	/// <summary>
	/// PDFDigitalSigner provides methods to digitally sign PDF Files.
	/// </summary>
	[
	Guid("7548C013-6C23-4304-BD02-AB631BD4E05E"),
	ClassInterface(ClassInterfaceType.AutoDual),
	ComVisible(true)
	]
	public class PDFDigitalSigner: IPDFDigitalSigner
	{   
		private DigitalSigner digitalSigner;
		private bool addCACertificate;							
		private string signatureMessage;
		private string signatureReason;
		private string signatureContact;
		private string signatureLocation;
		private bool signatureVisible;				
		private int signatureOnPage;
        private int signaturePositionLowerLeftX;
        private int signaturePositionLowerLeftY;
        private int signaturePositionUpperRightX;
        private int signaturePositionUpperRightY;
		private bool cades;
		private TSAClient tsaClient;		
		private float fontSize = 7f;
		private System.Drawing.Image signatureImg;

        private string ownerPassword;
		private const int SIGNATURESIZE = 9000; 
		

        /// <summary>
        /// Initializes a new instance of the <see cref="PDFDigitalSigner"/> class.
        /// </summary>
        public PDFDigitalSigner()
        {			
		}
				
        /// <summary>
        /// Initializes a new instance of the <see cref="PDFDigitalSigner"/> class.
        /// </summary>
        /// <param name="digitalSigner">The digital signer.</param>
		public PDFDigitalSigner(DigitalSigner digitalSigner)
		{			
			this.digitalSigner = digitalSigner;
		}
		
        //PROPERTIES
        #region Properties				
        /// <summary>
        /// Gets or sets the digital signer.
        /// </summary>
        /// <value>The digital signer.</value>
		public DigitalSigner DigitalSigner
		{
			get{return this.digitalSigner;}
			set{this.digitalSigner = value;}
		}
		
        /// <summary>
        /// Gets or sets a value indicating whether to add CA certificate.
        /// </summary>
        /// <value>
        ///     <c>true</c> if adding CA certificate; otherwise, <c>false</c>.
        /// </value>
        public bool AddCACertificate
        {
            get{ return this.addCACertificate;}
            set{this.addCACertificate = value;}
        }		
		
		
        /// <summary>
        /// Gets or sets the signature message.
        /// </summary>
        /// <value>The signature message.</value>
        public string SignatureMessage
        {
            get{ return this.signatureMessage;}
            set{this.signatureMessage = value;}
        }

        /// <summary>
        /// Gets or sets the signature reason.
        /// </summary>
        /// <value>The signature reason.</value>
        public string SignatureReason
        {
            get{ return this.signatureReason;}
            set{this.signatureReason = value;}
        }
        
        /// <summary>
        /// Gets or sets the signature contact.
        /// </summary>
        /// <value>The signature contact.</value>
        public string SignatureContact
        {
            get{ return this.signatureContact;}
            set{this.signatureContact = value;}
        }
        
        /// <summary>
        /// Gets or sets the signature location.
        /// </summary>
        /// <value>The signature location.</value>
        public string SignatureLocation
        {
            get{ return this.signatureLocation;}
            set{this.signatureLocation = value;}
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether the signature appearance is visible.
        /// </summary>
        /// <value>
        ///     <c>true</c> if signature appearance is visible; otherwise, <c>false</c>.
        /// </value>
        public bool SignatureVisible
        {
            get{ return this.signatureVisible;}
            set{this.signatureVisible = value;}
        }
		

        /// <summary>
        /// Specifies on which page should be appeared the signature appearance.
        /// </summary>
        /// <value>The signature on page.</value>
        public int SignatureOnPage
        {
            get{ return this.signatureOnPage;}
            set{this.signatureOnPage = value;}
        }	
		
        public int SignaturePositionLowerLeftX
        {
            get { return this.signaturePositionLowerLeftX; }
            set { this.signaturePositionLowerLeftX = value; }
        }

        public int SignaturePositionLowerLeftY
        {
            get { return this.signaturePositionLowerLeftY; }
            set { this.signaturePositionLowerLeftY = value; }
        }

        public int SignaturePositionUpperRightX
        {
            get { return this.signaturePositionUpperRightX; }
            set { this.signaturePositionUpperRightX = value; }
        }

        public int SignaturePositionUpperRightY
        {
            get { return this.signaturePositionUpperRightY; }
            set { this.signaturePositionUpperRightY = value; }
        }
					
		
		/// <summary>
		/// Gets or sets a value indicating whether CAdES should be used.
		/// </summary>
		/// <value><c>true</c> if CAdES should be used; otherwise, <c>false</c>.</value>
		public bool CAdES
		{
			get{ return this.cades;}
			set{this.cades = value;}
		}
		

		
		/// <summary>
		/// TSAClient used to add a timestamp to the signature.
		/// </summary>
		/// <value>The TSA client.</value>
		public TSAClient TsaClient
		{
			get{return this.tsaClient;}
			set{this.tsaClient = value;}
		}
		
		/// <summary>
		/// Gets or sets the signature image.
		/// </summary>
		/// <value>The signature image.</value>
		public System.Drawing.Image SignatureImg
		{
			get{return this.signatureImg;}
			set{this.signatureImg = value;}
		}

        /// <summary>
        /// Gets or sets the owner password for encrypted PDF files.
        /// </summary>
        /// <value>The owner password.</value>
        public string OwnerPassword
        {
            get { return this.ownerPassword; }
            set { this.ownerPassword = value; }
        }
		
        /// <summary>
        /// The font size used for signature message.
        /// </summary>
        /// <value>The font size.</value>
		public float FontSize
		{
			get{return this.fontSize;}
			set{this.fontSize = value;}
		}

        #endregion

        #region Methods

        public const int LastPage = -1;
        public const int Auto = -1;

        /// <summary>
        /// Signs a PDF file.
        /// </summary>
        /// <param name="sourceFilename">The source filename.</param>
        /// <param name="selector">The selector.</param>
        /// <param name="destinationFilename">The destination filename.</param>
		public void SignPDFFile(string sourceFilename, ICertificateSelector selector, string destinationFilename)
		{
            PdfReader reader;

            if (ownerPassword == null || ownerPassword.Length == 0)
            {
                reader = new PdfReader(sourceFilename);
            }
            else
            {
                reader = new PdfReader(sourceFilename, System.Text.Encoding.ASCII.GetBytes(ownerPassword));
            }

            // create the stamper
            PdfStamper stamper;
            FileStream fs = null;
            try
            {
                stamper = PdfStamper.CreateSignature(reader, fs = new FileStream(destinationFilename, FileMode.Create, FileAccess.Write), '\0', null, true);
            }
            catch (DocumentException)
            {
                if (fs != null)
                {
                    fs.Close();
                    File.Delete(destinationFilename);                    
                }

                reader.Close();

                if (ownerPassword == null || ownerPassword.Length == 0)
                {
                    reader = new PdfReader(sourceFilename);
                }
                else
                {
                    reader = new PdfReader(sourceFilename, System.Text.Encoding.ASCII.GetBytes(ownerPassword));
                }

                stamper = PdfStamper.CreateSignature(reader, fs = new FileStream(destinationFilename, FileMode.Create, FileAccess.Write), '\0', null, false);
            }

            try
            {
                SignPDFFile(reader, stamper, selector);
            }
            catch (Exception)
            {
                fs.Close();
                File.Delete(destinationFilename);
                reader.Close();
                throw;
            }
		}

        /// <summary>
        /// Sign PDF file from one stream to another.
        /// </summary>
        public void SignPDFFile(Stream sourceStream, ICertificateSelector selector, Stream destinationStream)
        {
            PdfReader reader;

            if (ownerPassword == null || ownerPassword.Length == 0)
            {
                reader = new PdfReader(sourceStream);
            }
            else
            {
                reader = new PdfReader(sourceStream, System.Text.Encoding.ASCII.GetBytes(ownerPassword));
            }

            // create the stamper
            PdfStamper stamper;

            try
            {
                stamper = PdfStamper.CreateSignature(reader, destinationStream, '\0', null, true);
            }
            catch (DocumentException)
            {
                reader.Close();
                sourceStream.Seek(0, SeekOrigin.Begin);

                if (ownerPassword == null || ownerPassword.Length == 0)
                {
                    reader = new PdfReader(sourceStream);
                }
                else
                {
                    reader = new PdfReader(sourceStream, System.Text.Encoding.ASCII.GetBytes(ownerPassword));
                }

                stamper = PdfStamper.CreateSignature(reader, destinationStream, '\0', null, false);
            }

            SignPDFFile(reader, stamper, selector);
        }

        /// <summary>
        /// Signs the PDF file.
        /// </summary>
        /// <param name="reader">inputstream of the PDF file.</param>
        /// <param name="stamper">outpustream of the PDF file.</param>
        /// <param name="selector">A ICertificateSelector implementation to select a certificate from the session.</param>
        private void SignPDFFile(PdfReader reader, PdfStamper stamper, ICertificateSelector selector)
        {
            // select the certificate
            CertificateInfo certInfo = selector.Select(digitalSigner.Session);
            iTextSharp.text.Image img = null;

            if (signatureImg != null)
            {
                img = iTextSharp.text.Image.GetInstance(signatureImg, BaseColor.WHITE);
            }

            if (certInfo == null)
            {
                throw new DigitalSignatureException(-2147483544);
            }

            int fileLength = reader.FileLength;

            X509Certificate2 cert = new X509Certificate2(certInfo.rawValue);

            Org.BouncyCastle.X509.X509CertificateParser certParser = new Org.BouncyCastle.X509.X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { certParser.ReadCertificate(cert.RawData) };


            PdfSignatureAppearance signatureAppearance = stamper.SignatureAppearance;

            signatureAppearance.SignDate = DateTime.Now;
            signatureAppearance.Reason = signatureReason;
            signatureAppearance.Contact = signatureContact;
            signatureAppearance.Location = signatureLocation;
            signatureAppearance.CertificationLevel = PdfSignatureAppearance.NOT_CERTIFIED;            

            int signaturePagenumber = this.signatureOnPage;
            if (signaturePagenumber < 1)
            {
                signaturePagenumber = reader.NumberOfPages;
            }
            else if (signaturePagenumber > reader.NumberOfPages)
            {
                signaturePagenumber = reader.NumberOfPages;
            }           

            int lowerLeftX = this.signaturePositionLowerLeftX, lowerLeftY = this.signaturePositionLowerLeftY;
            int upperRightX = this.signaturePositionUpperRightX, upperRightY = this.signaturePositionUpperRightY;
            if (this.signaturePositionLowerLeftX == PDFDigitalSigner.Auto ||
                this.signaturePositionLowerLeftY == PDFDigitalSigner.Auto ||
                this.signaturePositionUpperRightX == PDFDigitalSigner.Auto ||
                this.signaturePositionUpperRightY == PDFDigitalSigner.Auto)
            {
                iTextSharp.text.Rectangle pagesize = reader.GetPageSize(signaturePagenumber);

                lowerLeftX = (int)(pagesize.Width / 2);
                lowerLeftY = 30;
                upperRightX = (int)(pagesize.Width - 30);
                upperRightY = 80;
            }          

            if (this.signatureVisible)
                signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(lowerLeftX, lowerLeftY, upperRightX, upperRightY), signaturePagenumber, null);

            signatureAppearance.SetCrypto(null, chain, null, null);
            signatureAppearance.Acro6Layers = true;


            signatureAppearance.Layer2Font = FontFactory.GetFont("Helvetica", this.fontSize);
            

            if (this.signatureMessage != null)
            {
                signatureAppearance.Layer2Text = this.signatureMessage;
            }

            if (img == null)
            {
                signatureAppearance.Render = PdfSignatureAppearance.SignatureRender.Description;
            }
            else
            {
                signatureAppearance.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                signatureAppearance.SignatureGraphic = img;
            }


            
            // Now the crypto dictionary
            PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS,                                              
                cades ? new PdfName("ETSI.CAdES.detached") : PdfName.ADBE_PKCS7_DETACHED);

            dic.Date = new PdfDate(signatureAppearance.SignDate);                        
            dic.Name = PdfPKCS7.GetSubjectFields(chain[0]).GetField("CN");            

            if (signatureAppearance.Reason != null)
                dic.Reason = signatureAppearance.Reason;
            if (signatureAppearance.Location != null)
                dic.Location = signatureAppearance.Location;
            if (signatureAppearance.Contact != null)
                dic.Contact = signatureAppearance.Contact;
            
            signatureAppearance.CryptoDictionary = dic;
                        

            // Set the size of the signature field
            Dictionary<PdfName, int> exclusionSizes = new Dictionary<PdfName, int>();
            exclusionSizes[PdfName.CONTENTS] = PDFDigitalSigner.SIGNATURESIZE * 2 + 2;
            signatureAppearance.PreClose(exclusionSizes);            

            // Configure Digital Signer
            digitalSigner.AddCACertificate = addCACertificate;
            digitalSigner.TsaClient = this.tsaClient;
            digitalSigner.CAdES = this.cades;
            digitalSigner.Multisignature = false;
            digitalSigner.Detached = true;
                        

            // Copy ByteRange-marked region to another stream
            MemoryStream byteRangeStream = new MemoryStream();

            byte[] buf = new byte[8192];
            Stream rangeStream = signatureAppearance.GetRangeStream();
            int bytesRead = 0;
            while ((bytesRead = rangeStream.Read(buf, 0, buf.Length)) > 0)
            {
                byteRangeStream.Write(buf, 0, bytesRead);
            }


            // Sign ByteRange
            byte[] signedBytes = digitalSigner.Sign(byteRangeStream.ToArray(), certInfo).ToByteArray();

            // Place normalized signature into PDF
            byte[] paddedSignature = new byte[PDFDigitalSigner.SIGNATURESIZE];

            PdfDictionary update = new PdfDictionary();

            Array.Copy(signedBytes, 0, paddedSignature, 0, signedBytes.Length);
            update.Put(PdfName.CONTENTS, new PdfString(paddedSignature).SetHexWriting(true));
            signatureAppearance.Close(update);
        }
        #endregion
    }	
}
