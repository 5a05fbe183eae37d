// Stand-in for the iTextSharp 5 members that NPDFDigitSign calls (namespace iTextSharp.text.pdf),
// each handed on to iTextSharp.LGPLv2.Core, a port of iTextSharp 4.1.6; no iTextSharp 5 is served.
// Certificates arrive as BouncyCastle 1.x objects and are handed on re-read as BouncyCastle 2.x ones.
extern alias BC1;
extern alias LGPL;

using System;
using System.Collections.Generic;
using System.IO;
using L = LGPL::iTextSharp.text.pdf;

namespace iTextSharp.text.pdf
{
	public class PdfObject
	{
		internal readonly L.PdfObject o;

		internal PdfObject(L.PdfObject o)
		{
			this.o = o;
		}

		internal static PdfObject Wrap(L.PdfObject o)
		{
			if (o == null)
				return null;
			if (o is L.PdfString)
				return new PdfString((L.PdfString)o);
			if (o is L.PdfName)
				return new PdfName((L.PdfName)o);
			if (o is L.PdfNumber)
				return new PdfNumber((L.PdfNumber)o);
			if (o is L.PdfArray)
				return new PdfArray((L.PdfArray)o);
			if (o is L.PdfDictionary)
				return new PdfDictionary((L.PdfDictionary)o);
			// Objects of other types, such as booleans or indirect references, come back here as a
			// plain PdfObject, unlike iText 5, where the stored object keeps its own class.
			return new PdfObject(o);
		}

		public override string ToString()
		{
			return o.ToString();
		}
	}

	public class PdfName : PdfObject
	{
		public static readonly PdfName ADOBE_PPKMS = new PdfName(L.PdfName.AdobePpkms);
		public static readonly PdfName ADBE_PKCS7_DETACHED = new PdfName(L.PdfName.AdbePkcs7Detached);
		public static readonly PdfName CONTENTS = new PdfName(L.PdfName.Contents);
		public static readonly PdfName SUBFILTER = new PdfName(L.PdfName.Subfilter);
		public static readonly PdfName BYTERANGE = new PdfName(L.PdfName.Byterange);

		internal PdfName(L.PdfName o) : base(o)
		{
		}

		public PdfName(string name) : base(new L.PdfName(name))
		{
		}

		internal L.PdfName N
		{
			get { return (L.PdfName)o; }
		}
	}

	public class PdfString : PdfObject
	{
		internal PdfString(L.PdfString o) : base(o)
		{
		}

		public PdfString(byte[] bytes) : base(new L.PdfString(bytes))
		{
		}

		public PdfString SetHexWriting(bool hexWriting)
		{
			((L.PdfString)o).SetHexWriting(hexWriting);
			return this;
		}

		public byte[] GetBytes()
		{
			return ((L.PdfString)o).GetBytes();
		}

		public byte[] GetOriginalBytes()
		{
			return ((L.PdfString)o).GetOriginalBytes();
		}
	}

	public class PdfDate : PdfString
	{
		public PdfDate(DateTime d) : base(new L.PdfDate(d))
		{
		}
	}

	public class PdfNumber : PdfObject
	{
		internal PdfNumber(L.PdfNumber o) : base(o)
		{
		}

		public long LongValue
		{
			get { return ((L.PdfNumber)o).LongValue; }
		}
	}

	public class PdfArray : PdfObject
	{
		internal PdfArray(L.PdfArray o) : base(o)
		{
		}

		public int Size
		{
			get { return ((L.PdfArray)o).Size; }
		}

		public PdfNumber GetAsNumber(int idx)
		{
			L.PdfNumber n = ((L.PdfArray)o).GetAsNumber(idx);
			return n == null ? null : new PdfNumber(n);
		}
	}

	public class PdfDictionary : PdfObject
	{
		internal PdfDictionary(L.PdfDictionary o) : base(o)
		{
		}

		public PdfDictionary() : base(new L.PdfDictionary())
		{
		}

		internal L.PdfDictionary D
		{
			get { return (L.PdfDictionary)o; }
		}

		public void Put(PdfName key, PdfObject value)
		{
			D.Put(key.N, value.o);
		}

		public PdfObject Get(PdfName key)
		{
			// Each call returns a new wrapper, so two reads of one key are never the same
			// instance, unlike iText 5, which returns the stored object itself.
			return Wrap(D.Get(key.N));
		}
	}

	public class PdfSignature : PdfDictionary
	{
		public PdfSignature(PdfName filter, PdfName subFilter) : base(new L.PdfSignature(filter.N, subFilter.N))
		{
		}

		L.PdfSignature S
		{
			get { return (L.PdfSignature)o; }
		}

		public PdfDate Date
		{
			set { S.Date = (L.PdfDate)value.o; }
		}

		public string Name
		{
			set { S.Name = value; }
		}

		public string Reason
		{
			set { S.Reason = value; }
		}

		public string Location
		{
			set { S.Location = value; }
		}

		public string Contact
		{
			set { S.Contact = value; }
		}
	}

	public class PdfPKCS7
	{
		public class X509Name
		{
			readonly L.PdfPkcs7.X509Name o;

			internal X509Name(L.PdfPkcs7.X509Name o)
			{
				this.o = o;
			}

			public string GetField(string name)
			{
				return o.GetField(name);
			}
		}

		internal static Org.BouncyCastle.X509.X509Certificate ReRead(BC1::Org.BouncyCastle.X509.X509Certificate cert)
		{
			return new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.GetEncoded());
		}

		public static X509Name GetSubjectFields(BC1::Org.BouncyCastle.X509.X509Certificate cert)
		{
			return new X509Name(L.PdfPkcs7.GetSubjectFields(ReRead(cert)));
		}
	}

	public class PdfReader
	{
		internal readonly L.PdfReader o;

		public PdfReader(string filename)
		{
			o = new L.PdfReader(filename);
		}

		public PdfReader(string filename, byte[] ownerPassword)
		{
			o = new L.PdfReader(filename, ownerPassword);
		}

		public PdfReader(Stream isp)
		{
			o = new L.PdfReader(isp);
		}

		public PdfReader(Stream isp, byte[] ownerPassword)
		{
			o = new L.PdfReader(isp, ownerPassword);
		}

		public PdfReader(byte[] pdfIn)
		{
			o = new L.PdfReader(pdfIn);
		}

		public int FileLength
		{
			get { return o.FileLength; }
		}

		public int NumberOfPages
		{
			get { return o.NumberOfPages; }
		}

		public AcroFields AcroFields
		{
			// Each read builds a new wrapper, whereas iText 5 creates one AcroFields per reader
			// and returns it again.
			get { return new AcroFields(o.AcroFields); }
		}

		public Rectangle GetPageSize(int index)
		{
			return new Rectangle(o.GetPageSize(index));
		}

		public void Close()
		{
			o.Close();
		}
	}

	public class AcroFields
	{
		readonly L.AcroFields o;

		internal AcroFields(L.AcroFields o)
		{
			this.o = o;
		}

		public List<string> GetSignatureNames()
		{
			return new List<string>(o.GetSignatureNames());
		}

		public PdfDictionary GetSignatureDictionary(string name)
		{
			L.PdfDictionary d = o.GetSignatureDictionary(name);
			return d == null ? null : new PdfDictionary(d);
		}
	}

	public class PdfStamper
	{
		readonly L.PdfStamper o;
		readonly PdfReader reader;
		readonly Stream os;

		PdfStamper(L.PdfStamper o, PdfReader reader, Stream os)
		{
			this.o = o;
			this.reader = reader;
			this.os = os;
		}

		public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
		{
			try
			{
				return new PdfStamper(L.PdfStamper.CreateSignature(reader.o, os, pdfVersion, tempFile, append), reader, os);
			}
			catch (LGPL::iTextSharp.text.DocumentException e)
			{
				throw new DocumentException(e.Message, e);
			}
		}

		public PdfSignatureAppearance SignatureAppearance
		{
			get { return new PdfSignatureAppearance(o.SignatureAppearance, reader, os); }
		}
	}

	public class PdfSignatureAppearance
	{
		public const int NOT_CERTIFIED = L.PdfSignatureAppearance.NOT_CERTIFIED;

		public enum SignatureRender
		{
			Description = L.PdfSignatureAppearance.SignatureRender.Description,
			GraphicAndDescription = L.PdfSignatureAppearance.SignatureRender.GraphicAndDescription
		}

		readonly L.PdfSignatureAppearance o;
		readonly PdfReader reader;
		readonly Stream os;

		internal PdfSignatureAppearance(L.PdfSignatureAppearance o, PdfReader reader, Stream os)
		{
			this.o = o;
			this.reader = reader;
			this.os = os;
		}

		public DateTime SignDate
		{
			get { return o.SignDate; }
			set { o.SignDate = value; }
		}

		public string Reason
		{
			get { return o.Reason; }
			set { o.Reason = value; }
		}

		public string Contact
		{
			get { return o.Contact; }
			set { o.Contact = value; }
		}

		public string Location
		{
			get { return o.Location; }
			set { o.Location = value; }
		}

		public int CertificationLevel
		{
			set { o.CertificationLevel = value; }
		}

		public bool Acro6Layers
		{
			set { o.Acro6Layers = value; }
		}

		public Font Layer2Font
		{
			set { o.Layer2Font = value.o; }
		}

		public string Layer2Text
		{
			set { o.Layer2Text = value; }
		}

		public SignatureRender Render
		{
			set { o.Render = (L.PdfSignatureAppearance.SignatureRender)value; }
		}

		public Image SignatureGraphic
		{
			set { o.SignatureGraphic = value.o; }
		}

		public PdfDictionary CryptoDictionary
		{
			set { o.CryptoDictionary = value.D; }
		}

		public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
		{
			o.SetVisibleSignature(pageRect.o, page, fieldName);
		}

		public void SetCrypto(BC1::Org.BouncyCastle.Crypto.ICipherParameters privKey, BC1::Org.BouncyCastle.X509.X509Certificate[] certChain, object[] crlList, PdfName filter)
		{
			Org.BouncyCastle.X509.X509Certificate[] chain = Array.ConvertAll(certChain, PdfPKCS7.ReRead);
			// The key is cast to AsymmetricKeyParameter, so any other ICipherParameters makes this
			// stub throw InvalidCastException, while iText 5 takes the key as given.
			Org.BouncyCastle.Crypto.ICipherParameters key = privKey == null ? null : Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(
				BC1::Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo((BC1::Org.BouncyCastle.Crypto.AsymmetricKeyParameter)privKey).GetEncoded());
			o.SetCrypto(key, chain, crlList, filter == null ? null : filter.N);
		}

		public void PreClose(Dictionary<PdfName, int> exclusionSizes)
		{
			LGPL::System.util.NullValueDictionary<L.PdfName, int> exc = new LGPL::System.util.NullValueDictionary<L.PdfName, int>();
			foreach (KeyValuePair<PdfName, int> e in exclusionSizes)
			{
				exc[e.Key.N] = e.Value;
			}
			o.PreClose(exc);
		}

		public Stream GetRangeStream()
		{
			return o.RangeStream;
		}

		/// <summary>Writes the signed file, then closes the reader and the output stream as iText 5 does.</summary>
		public void Close(PdfDictionary update)
		{
			o.Close(update.D);
			reader.Close();
			os.Close();
		}
	}
}
