// Stand-in for the iTextSharp 5 members that NPDFDigitSign calls (namespace iTextSharp.text),
// each handed on to iTextSharp.LGPLv2.Core, a port of iTextSharp 4.1.6; no iTextSharp 5 is served.
extern alias LGPL;

using System;
using System.Drawing;
using L = LGPL::iTextSharp.text;

namespace iTextSharp.text
{
	public class DocumentException : Exception
	{
		public DocumentException(string message, Exception inner) : base(message, inner)
		{
		}
	}

	public class BaseColor
	{
		internal readonly L.BaseColor o;

		BaseColor(L.BaseColor o)
		{
			this.o = o;
		}

		public static readonly BaseColor WHITE = new BaseColor(L.BaseColor.White);
	}

	public class Rectangle
	{
		internal readonly L.Rectangle o;

		internal Rectangle(L.Rectangle o)
		{
			this.o = o;
		}

		public Rectangle(float llx, float lly, float urx, float ury) : this(new L.Rectangle(llx, lly, urx, ury))
		{
		}

		public float Width
		{
			get { return o.Width; }
		}
	}

	public class Image
	{
		internal readonly L.Image o;

		Image(L.Image o)
		{
			this.o = o;
		}

		/// <summary>RGB pixels of the image; pixels that are not opaque take the given color.</summary>
		public static Image GetInstance(System.Drawing.Image image, BaseColor color)
		{
			Bitmap bm = new Bitmap(image);
			byte[] rgb = new byte[bm.Width * bm.Height * 3];
			int i = 0;
			for (int y = 0; y < bm.Height; y++)
			{
				for (int x = 0; x < bm.Width; x++)
				{
					Color c = bm.GetPixel(x, y);
					if (c.A < 250 && color != null)
					{
						c = Color.FromArgb(color.o.R, color.o.G, color.o.B);
					}
					rgb[i++] = c.R;
					rgb[i++] = c.G;
					rgb[i++] = c.B;
				}
			}
			return new Image(L.Image.GetInstance(bm.Width, bm.Height, 3, 8, rgb));
		}
	}

	public class Font
	{
		internal readonly L.Font o;

		internal Font(L.Font o)
		{
			this.o = o;
		}
	}

	public static class FontFactory
	{
		public static Font GetFont(string fontname, float size)
		{
			return new Font(L.FontFactory.GetFont(fontname, size));
		}
	}
}
