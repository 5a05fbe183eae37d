/*
 * Converts binary blocks to space-separated word phrases and back. The static encode pads its
 * input with leading zero bytes to a multiple of eight, then turns each 8-byte block into six
 * 11-bit word indexes holding 64 data bits plus a 2-bit checksum. Lookups in both directions go
 * through itos and stoi, which split the comma-separated string from HRFDictionary.GetWords on
 * every call and use zero-based positions. Decoding works on an instance: the constructor stores
 * the split words, and decode rebuilds eight bytes from each group of six.
 */
using System;
using System.IO; // This is the namespace that can be used to read/write to a file stream
using System.Text;
using Jaldelio.Util;

namespace Jaldelio.RFC2289 {

	/// <summary>
	/// For more information, please refer to RFC2289
	/// HRFEncoder is a helper class for encode Hexadecimal string OTP 
	/// into a set of six english words.
	/// </summary>
	public class HRFEncoder {
		
		#region Class Member

		/// <summary>
		/// Block length in bytes; each encode step works on one 8-byte block, and each block yields
		/// six words.
		/// </summary>
		private static int SIZE = 8;

		/// <summary>
		/// A path to a file containing the dictionary words.
		/// </summary>
		public static string DB_PATH;

		/// <summary>
		/// Words of a six-words phrase
		/// </summary>
		private string[] w;

		#endregion

		#region Methods

		/// <summary>
		/// Creates new instance of HRFEncoder
		/// </summary>
		/// <param name="str"></param>
		public HRFEncoder( string str ) {
			// Splits on spaces and drops empty entries, such as the one after encode's trailing
			// space, so decode later reads the words six at a time.
			w = str.Split( new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
		}

		/// <summary>
		/// Encoding a passed byte array and converting it into HRF string
		/// </summary>
		/// <param name="btBuffer"></param>
		/// <returns></returns>
		public static string encode( byte[] btBuffer ) {
			MemoryStream memStream = new MemoryStream();
			BinaryWriter bw = new BinaryWriter( memStream );
			// Writes zero bytes before the data until the total length is a multiple of SIZE; for
			// a 5-byte input three zeros go first, giving one 8-byte block with the data at its
			// end.
			while( ( btBuffer.Length + memStream.Length ) % SIZE != 0 ) {
				bw.Write( (byte)0 );
			}

			// If writing to the memory stream fails with IOException, the whole encode returns
			// null instead of a phrase.
			try {
				bw.Write( btBuffer );
			}
			catch ( IOException ) {
				return null;
			}

			btBuffer = memStream.ToArray();

			string encodedStr = string.Empty;
			// Each block's phrase ends with a space, so the blocks join directly and the result
			// carries one trailing space.
			for( int i = 0; i < btBuffer.Length; i += SIZE ) {
				encodedStr += encode( btBuffer, i );
			}

			return encodedStr;
		}

		public static string encode(byte[] btBuffer, int nOffset) {
			// Needs eight bytes from nOffset on; a shorter tail throws rather than being padded,
			// so callers with arbitrary lengths go through the padding overload.
			if( btBuffer.Length - nOffset < SIZE ) {
				throw new ArgumentException( "Expected input block size at least " + SIZE );
			}

			ushort[] buffer = new ushort[ SIZE ];
			for( int i = 0; i < SIZE; i++ ) {
				if( btBuffer[ i + nOffset ] < 0 ) {
					buffer[ i ] = (ushort) ( ( ( btBuffer[ i + nOffset ] >> 4 ) & 0xF ) * 0x10 + ( btBuffer[ i + nOffset ] & 0xF ) );
				} else {
					buffer[ i ] = btBuffer[ i + nOffset ];
				}
			}
			// Checksum: adds up the four 2-bit pairs of every byte, and only its low two bits are
			// used later; a byte 0xFF contributes 3+3+3+3 = 12.
			ushort p = 0;
			for( int i = 0; i < SIZE; i++ ) {
				p += (ushort)( ( buffer[ i ] & 0x03 ) + ( ( buffer[ i ] & 0x0C ) >> 2 ) + ( ( buffer[ i ] & 0x30 ) >> 4 ) + ( ( buffer[ i ] & 0xC0 ) >> 6 ) );
			}
			// Packs the 64 data bits plus the two checksum bits, 66 bits in all, into six 11-bit
			// values from the most significant bit down. Word 0 takes all of byte 0 and the top 3
			// bits of byte 1, so byte 0 = 0x01 and byte 1 = 0xE0 give (1 << 3) + 7 = 15.
			ushort[] buffer2 = new ushort[ 6 ];
			buffer2[ 0 ] = buffer[ 0 ];
			buffer2[ 0 ] = (ushort) ( ( buffer2[ 0 ] << 3 ) + ( ( buffer[ 1 ] & 0xE0 ) >> 5 ) );
			buffer2[ 1 ] = (ushort)( buffer[ 1 ] & 0x1F );
			buffer2[ 1 ] = (ushort)( ( buffer2[ 1 ] << 6 ) + ( ( buffer[ 2 ] & 0xFC ) >> 2 ) );
			buffer2[ 2 ] = (ushort)( buffer[ 2 ] & 0x03 );
			buffer2[ 2 ] = (ushort)( ( buffer2[ 2 ] << 9 ) + ( buffer[ 3 ] << 1 ) + ( ( buffer[ 4 ] & 0x80 ) >> 7 ) );
			buffer2[ 3 ] = (ushort)( buffer[ 4 ] & 0x7F );
			buffer2[ 3 ] = (ushort)( ( buffer2[ 3 ] << 4 ) + ( ( buffer[ 5 ] & 0xF0 ) >> 4 ) );
			buffer2[ 4 ] = (ushort)( buffer[ 5 ] & 0x0F );
			buffer2[ 4 ] = (ushort)( ( buffer2[ 4 ] << 7 ) + ( ( buffer[ 6 ] & 0xFE ) >> 1 ) );
			buffer2[ 5 ] = (ushort)( buffer[ 6 ] & 0x01 );
			// The last word holds the low bit of byte 6, all of byte 7, and the checksum's low two
			// bits at the bottom.
			buffer2[ 5 ] = (ushort)( ( buffer2[ 5 ] << 10 ) + ( buffer[ 7 ] << 2 ) + ( p & 0x03 ) );

			string res = string.Empty;
			foreach( ushort us in buffer2 ) {
				res += itos( us ) + " ";
			}

			return res;
		}

		/// <summary>
		/// Converts HRF to byte stream. (Decoding)
		/// </summary>
		/// <returns></returns>
		private byte[] decoding( string[] w_ ) {
			// Exactly six words are needed, because one group rebuilds exactly one 8-byte block.
			if( w_.Length != 6 ) {
				throw new ArgumentException( "Expected Array length 6 but " + w_.Length );
			}
			string o;
			int o_i;
			ushort[] buffer = new ushort[ 8 ];

			o = w_[ 0 ];
			o_i = stoi( o );
			// A word not found in the list makes stoi return -1, and decoding stops with an
			// ArgumentException.
			if( o_i == -1 ) {
				throw new ArgumentException( "Hmm....never reach here! " + o );
			}
			// Reverses the split in encode: each word's 11 bits are cut at the same boundaries and
			// added into the two or three bytes they came from.
			buffer[ 0 ] = (ushort)( ( o_i & 0x7FF ) >> 3 );
			buffer[ 1 ] = (ushort)( ( o_i & 0x7 ) << 5 );

			o = w_[ 1 ];
			o_i = stoi( o );
			if( o_i == -1 ) {
				throw new ArgumentException( "Hmm....never reach here! " + o );
			}
			buffer[ 1 ] += (ushort)( ( o_i & 0x7FF ) >> 6 );
			buffer[ 2 ] = (ushort)( ( o_i & 0x3F ) << 2 );

			o = w_[ 2 ];
			o_i = stoi( o );
			if( o_i == -1 ) {
				throw new ArgumentException( "Hmm....never reach here! " + o );
			}
			buffer[ 2 ] += (ushort)( ( o_i & 0x7FF ) >> 9 );
			buffer[ 3 ] = (ushort)( ( o_i & 0x1FF ) >> 1 );
			buffer[ 4 ] = (ushort)( ( o_i & 0x1 ) << 7 );

			o = w_[ 3 ];
			o_i = stoi( o );
			if( o_i == -1 ) {
				throw new ArgumentException( "Hmm....never reach here! " + o );
			}
			buffer[ 4 ] += (ushort)( ( o_i & 0x7FF ) >> 4 );
			buffer[ 5 ] = (ushort)( ( o_i & 0xF ) << 4 );

			o = w_[ 4 ];
			o_i = stoi( o );
			if( o_i == -1 ) {
				throw new ArgumentException( "Hmm....never reach here! " + o );
			}
			buffer[ 5 ] += (ushort)( ( o_i & 0x7FF ) >> 7 );
			buffer[ 6 ] = (ushort)( ( o_i & 0x7F ) << 1 );

			o = w_[ 5 ];
			o_i = stoi( o );
			if( o_i == -1 ) {
				throw new ArgumentException( "Hmm....never reach here! " + o );
			}
			buffer[ 6 ] += (ushort)( ( o_i & 0x7FF ) >> 10 );
			// The mask and shift keep eight bits for byte 7 and drop the low two bits of the last
			// word, which carry the checksum in encode.
			buffer[ 7 ] = (ushort)( ( o_i & 0x3FF ) >> 2 );

			// After the masks above every entry is at most 0xFF, so narrowing to byte keeps the
			// value.
			byte[] buffer2 = new byte[ 8 ];
			for( int j = 0; j < 8; j++ ) {
				buffer2[ j ] = (byte)buffer[ j ];
			}

			return buffer2;
		}

		/// <summary>
		/// Returns a byte array from a OTP.
		/// if the given OTP's HRF is already known, you may want to 
		/// construct an object of this class.
		/// </summary>
		/// <returns></returns>
		public byte[] decode() {
			// Each group of six entries in w becomes one 8-byte block written in order to the
			// memory stream, so the word count must be a multiple of six.
			string[] tempStr = new string[ 6 ];
			MemoryStream memStream = new MemoryStream();
			BinaryWriter bw = new BinaryWriter( memStream );
			for( int i = 0; i < w.Length; i += 6 ) {
				for( int j = 0; j < 6; j++ ) {
					tempStr[ j ] = w[ i + j ];
				}
				bw.Write( decoding( tempStr ) );
			}
			return memStream.ToArray();
		}
		
		/// <summary>
		/// A helper function for extracting bits from a byte array.
		/// </summary>
		/// <param name="src"></param>
		/// <param name="offset"></param>
		/// <param name="numBits"></param>
		/// <returns></returns>
		private static long read( byte[] src, int offset, int numBits ) {
			byte byte0 = src[ offset / 8 ];
			byte byte1 = src[ offset / 8 + 1 ];
			byte byte2 = src[ offset / 8 + 2 ];

			// result = (byte0 << 16 | byte1 << 8 | byte2) >> (24 - ( number.Length + (offset % 8) ) 
			//                                                        & 65535 (FFFF)  >> (16 - number.Length)
			long result = ( ( ( byte0 << 8 ) | byte1 ) << 8 ) | byte2;
			result >>= ( 24 - ( numBits  + ( offset % 8 ) ) );
			result &= 0xFFFF >> ( 16 - numBits );

			return result;
		}

		/// <summary>
		/// Maps a zero-based index to a word: the dictionary string is split on commas, and index n
		/// returns element n.
		/// </summary>
		private static string itos(int itos_index) {
			string lists = HRFDictionary.GetWords();
			string[] itosList = lists.Split(',');
			return itosList[ itos_index ];
		}

		/// <summary>
		/// Reverse lookup: scans the comma-split list comparing upper-cased forms, so matching
		/// ignores case, and returns the zero-based position, or -1 when nothing matches.
		/// </summary>
		private static int stoi(string word) {
			string lists = HRFDictionary.GetWords();
			string[] stoiList = lists.Split(',');
			int i = 0;
			for( ; ( i < stoiList.Length ) && ( !stoiList[ i ].ToUpper().Equals( word.ToUpper() ) )  ; i++ ) ;
			if( i < stoiList.Length )
				return i;
			else
				return -1;
		}

		#endregion
	}
}
