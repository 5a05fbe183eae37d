/*
 * Keeps string properties in a Hashtable and moves them to and from a line-based text format. Load
 * reads key-value lines, skipping blank and comment lines. It joins lines that end in an odd
 * number of backslashes and passes key and value through loadConvert to undo escapes. Store writes
 * a header and a timestamp as comment lines, then one key=value line per entry, with key and
 * value escaped by saveConvert. Build is a separate reader that stores each nonempty line under its
 * running number.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Jaldelio.Util;


namespace Jaldelio.Util {
    
    /// <summary>
    /// A <c>NProperties</c> represents a persistent set of C# 
    /// properties. The <code>NProperties</code> can be saved to a file, or
    /// loaded from the a file.
    /// </summary>
    /// <remarks>  
    /// Properties file specification is based on C# and HTTP RFC
    /// specifications. 
    /// When one needs the persistence to save the 
    /// informations as a properties file format, please, consider to use this
    /// class library. This class library offers ubiquitous properties file 
    /// processing.
    /// </remarks>
    public class NProperties : System.Collections.Hashtable  
    {
		#region protected field
		/// <summary>
		/// A table of default values.
		/// </summary>
		protected NProperties defaults;

		#endregion
    
		private static char[] hexDigit = {
			'0', '1', '2', '3', '4', '5', '6', '7', '8', '9',
			'A', 'B', 'C', 'D', 'E', 'F'
		};

		#region Functions
		/// <summary>
		/// Creates an empty properties list with the default values.
		/// </summary>
		public NProperties() {
		}	

		public NProperties(NProperties defaults) {
			this.defaults = defaults;
		}

		/// <summary>
		/// Adds new properties inputted
		/// </summary>
		public void SetProperty(string key, string value) {
			// Overwrites an existing key instead of calling Add, which on a Hashtable throws for a
			// key already present.
			if (this.ContainsKey(key)) 
				this[key] = value;
			else
				this.Add(key, value);
		}
		
		/// <summary>
		/// This function is used to load properties from the stream
		/// </summary>
		public void Load(Stream inStream) {
			// The StreamReader is created with byte-order-mark detection on, so a BOM at the start
			// of the stream selects the encoding.
			this.Load(new StreamReader(inStream, true));
		}

		/// <summary>
		/// This function is used to load properties from the TextReader
		/// </summary>
		public void Load(TextReader inr)
		{
			while(true) {
				String PropLine = inr.ReadLine();
				if(PropLine == null)		// reached EOF?
					break;				// yes
				// Empty lines are skipped before any scanning.
				if( PropLine.Length == 0 )
				{
					continue;
				}

				// Removes blank lines
				int PropLength = PropLine.Length;
				int pos;
				// Finds the first character that is not a space, tab or form feed; pos marks where
				// the key begins.
				for( pos = 0; pos < PropLength; pos++ )
				{
					if( " \t\f".IndexOf( PropLine[pos] ) == -1 )
					{
						break;
					}
				}

				// A line made only of blanks is skipped.
				if( pos == PropLength )
				{
					continue;
				}

				// Comment Cutting
				char ch = PropLine[pos];
				// A line whose first non-blank character is # or ! is a comment and is ignored
				// whole.
				if ((ch == '#') || (ch == '!')) 
				{
					continue;
				}

				// Merges logical blank and reads it continually
				{
					string tempLine, str;
					int tempPos;
		
					// While the line ends in an odd number of backslashes, the last backslash is
					// cut off and the next line is appended with its leading blanks removed; at
					// end of input an empty string is joined instead. So 'k one\' followed by '
					// two' becomes 'k onetwo'.
					while( this.isContinueLine( PropLine ) )
					{
						tempLine = inr.ReadLine();
						if( tempLine == null )
						{
							tempLine = String.Empty;
						}

						// Removes unnecessary \ character.
						str = PropLine.Substring( ( 0 ) , ( PropLength - 1 ) );
						
						tempPos = 0;
						for( ; tempPos < tempLine.Length; tempPos++ )
						{
							if( " \t\f".IndexOf( tempLine[ tempPos ] ) == -1 )
							{
								break;
							}
						}
						
						// Merges previous line with new line that has been read.
						tempLine = tempLine.Substring( tempPos , tempLine.Length - tempPos );						
						PropLine = str + tempLine;
						PropLength = PropLine.Length;
					}
                      
				}

                // <key, value> normal type
                // Extracts the location of a property key, value delimeter.
                int keyPos;
                // The key runs from pos to the first '=', ':', space, tab or form feed that is not
                // escaped; on a backslash the scan jumps over the next character, so an escaped
                // separator stays in the key.
                for ( keyPos = pos; keyPos < PropLength; keyPos++ ) 
				{
					char cch = PropLine[ keyPos ];	
					if( ( cch == '\\' ) )	
					{
						keyPos++ ;
						continue;
					}
						
					if( "=: \t\f".IndexOf( cch ) != -1 )
						break;
				}

                // extracting value
                int valStart;
                // Value start: skip blanks, then at most one '=' or ':', then blanks again. For
                // 'name : Bob' the key scan stops at index 4, the colon at 5 is passed, and the
                // value starts at 7, giving key 'name' and value 'Bob'.
                for( valStart = keyPos; valStart < PropLength; valStart++ )
                {
                    if( " \t\f".IndexOf( PropLine[ valStart ] ) == -1 )
                        break ;
                }

                if( ( valStart < PropLength ) && ( "=:".IndexOf( PropLine[ valStart ] ) != -1 ) )
                {
                    valStart ++;
                }

                for( ; valStart < PropLength; valStart++ )
                {
                    if( " \t\f".IndexOf( PropLine[ valStart ] ) == -1 )
                        break ;
                }

				// When the key reaches the end of the line, the value is empty.
				string key = PropLine.Substring( pos , keyPos - pos ),
					value = ( keyPos < PropLength )? PropLine.Substring( valStart , PropLength - valStart ) : String.Empty;

				key = loadConvert( key );				
				value = loadConvert( value );
				// A key already present is overwritten, so the last line for a key wins.
				this[ key ] = value;
			}
		}

		/// <summary>
		/// Loads the stream
		/// </summary>
		public void Build(Stream inStream)
		{
			StreamReader inr = new StreamReader(inStream);
			int index = 0;
			while(true) 
			{
				string PropLine = inr.ReadLine();
				if(PropLine == null)		// reached EOF?				
					break;				// yes
				if( PropLine.Length == 0 )
				{
					continue;
				}
				else
				{
					// Keys are the decimal count of nonempty lines read so far, starting at '0'.
					// Empty lines take no number, so lines 'a', '', 'b' are stored as 0=a and 1=b.
					// The whole line, including blanks and any leading #, becomes the value, with
					// only escapes undone.
					string key = String.Concat( 	index++ );
					string value = PropLine;				

					key = loadConvert( key );				
					value = loadConvert( value );
			
					this[ key ] = value;
				}

			}
		}

		/// <summary>
		/// Loads properties from the given string.
		/// </summary>
		public void Load( string props )
		{
			Load( new StringReader( props ) );
		}
		
		/// <summary>
		/// Determines logical next line(Successive Lines).
		/// The last character of successive lines should be \ character.
		/// </summary>
		/// <param name="line">Lines to determine</param>
		/// <returns>Continue Line : True, Exit : False</returns>
		private bool isContinueLine( string line ) 
		{
			// Counts backslashes at the end of the line; an odd count means the last one is not
			// itself escaped. 'x\' counts one and continues, while 'x\\' counts two and does not.
			int numberSlashes = 0;
			int pos = line.Length - 1 ;
			while( pos >= 0 && line[ pos-- ] == '\\' )
			{
				numberSlashes++;
			}
			
			return ( numberSlashes % 2 == 1 );
		}
        
		/// <summary>
		/// Removes escape sequence
		/// </summary>
		/// <param name="theString">character that needs to be escaped.</param>
		/// <returns>escaped string.</returns>
		protected String loadConvert( string theString )
		{
			
			char aChar;
			int len = theString.Length;
			
			// Decodes escapes one character at a time into a buffer sized to the input, since the
			// output is never longer than the input.
			StringBuilder outBuffer = new StringBuilder( len );
			
			int x = 0;
			while( x < len )
			{
				aChar = theString[ x++ ];
				
				if( aChar == '\\' && x < len )
				{
					aChar = theString[ x++ ];
					
					if( aChar == 'u' )
					{
						// If the character string is unicode,
						// the character string conversion
						int value = 0;
						
						for( int i = 0 ; i < 4 ; i ++ )
						{
							aChar = theString[ x++ ];
							switch ( aChar )
							{
								case '0': case '1': case '2': case '3': case '4':
								case '5': case '6': case '7': case '8': case '9':
									value = ( value << 4 ) + aChar - '0';
									break;
								case 'a': case 'b': case 'c':
								case 'd': case 'e': case 'f':
									value = ( value << 4 ) + 10 + aChar - 'a';
									break;
								case 'A': case 'B': case 'C':
								case 'D': case 'E': case 'F':
									value = ( value << 4 ) + 10 + aChar - 'A';
									break;
								default :
									throw( new Exception( "Malformed \\uxxxx encoding." ) );
							}
						}
						outBuffer.Append( (char)value );
					}
					else // If it is not unicode characters
					{
						// t, r, n and f map to their control characters; any other escaped
						// character is kept as itself, so '\=' becomes '=' and '\\' becomes a
						// single backslash.
						if( aChar == 't' )
						{
							aChar = '\t';
						}
						else if( aChar == 'r' )
						{
							aChar = '\r';
						}
						else if( aChar == 'n' ) 
						{
							aChar = '\n';
						}
						else if( aChar == 'f' )
						{
							aChar = '\f';
						}
						outBuffer.Append( aChar );
					} // circularize unicode characters / others
				}
				else
				{
					outBuffer.Append(aChar);
				}// end of 'if'
			} // end of while
			return outBuffer.ToString();
		}

		/// <summary>
		/// Adds escape sequences for some special characters (#, !, \, =, :, etc)
		/// </summary>
		/// <param name="theString"></param>
		/// <param name="escapeSpace"></param>
		/// <returns></returns>
		protected String saveConvert( string theString, bool escapeSpace )
		{	
			int len = theString.Length;
			// The buffer is sized for one escape character per input character.
			StringBuilder outBuffer = new StringBuilder( len * 2 );
			
			// If there is a specific character,
			// It determines to insert an escape sequence character ( forward '\' )
			for( int x = 0; x < len; x ++ )
			{
				char aChar = theString[ x ];
				// Used to convert a given characters
				switch( aChar )
				{
					case ' ':
						// A space in first position is always escaped, so a leading blank survives
						// the whitespace skipping in Load; elsewhere it is escaped only when
						// escapeSpace is set.
						if ( ( x == 0 ) || escapeSpace ) 
							outBuffer.Append( '\\' );
						outBuffer.Append(' ');
						break;
					case '\\':
						outBuffer.Append('\\'); 
						outBuffer.Append('\\');
						break;
					case '\t':
						outBuffer.Append('\\'); 
						outBuffer.Append('t');
						break;
					case '\n':
						outBuffer.Append('\\'); 
						outBuffer.Append('n');
						break;
					case '\r':
						outBuffer.Append('\\'); 
						outBuffer.Append('r');
						break;
					case '\f':
						outBuffer.Append('\\'); 
						outBuffer.Append('f');
						break;
					default:
						// In case of a special character, it will be converted to unicode,
						// otherwise, the character will be printed as it is.
						if ( ( aChar < 0x0020 ) || ( aChar > 0x007e ) ) 
						{
							outBuffer.Append('\\');
							outBuffer.Append('u');
							outBuffer.Append(toHex((aChar >> 12) & 0xF));
							outBuffer.Append(toHex((aChar >>  8) & 0xF));
							outBuffer.Append(toHex((aChar >>  4) & 0xF));
							outBuffer.Append(toHex( aChar        & 0xF));
						} 
						else 
						{
							// Within printable ASCII, =, :, # and ! get a backslash; loadConvert
							// drops it again and restores the character.
							if( "=: \t\r\n\f#!".IndexOf( aChar ) != -1 )
							{
								outBuffer.Append('\\');
							}
							outBuffer.Append(aChar);
						}
						break;
				}
			}
			return outBuffer.ToString();
		}
		/// <summary>
		/// Calls the <code>store(OutputStream out, String header)</code> method with
		/// <code>out</code> stream and parameter.
		/// </summary>
		public void Store( Stream outs, string header )
		{
			// StreamWriter in UTF-8, the encoding Load reads by default
			StreamWriter bufferedWriter = new StreamWriter( outs, new UTF8Encoding( false ) );

			// If a header is given, inserts it as a comment line
			if( header != null )
			{
				// A given header goes out as a comment line that Load skips; a null header writes
				// nothing.
				writeln( bufferedWriter , "#" + header );
			}
			
			// Adds the creation time currently
			writeln( bufferedWriter , "#" + DateTime.Now );
			
			// Inserts the information of hash table entries in a specified format.
			foreach( string key in this.Keys )
			{
				// Keys are escaped with spaces included, values without them. Entries come out in Hashtable enumeration order, which is not
				// insertion order, and a non-string key makes the foreach cast throw.
				string val = (string)this[ key ];
				string convertedKey = saveConvert( key, true );
				
				writeln( bufferedWriter, convertedKey + "=" + saveConvert( val, false ) );
			}

			// Flushes but does not close the writer, so the stream stays open and remains the
			// caller's to close.
			bufferedWriter.Flush();
		}
		private static void writeln( StreamWriter bufferedWriter, string str )
		{
			bufferedWriter.WriteLine( str );
		}
		/// <summary>
		/// Returns string value which is mapped from inputted key in a hash table
		/// </summary>
		public string GetProperty(string key) {
			// A key missing here is looked up in the defaults, if any; a stored non-string value
			// makes the cast throw.
			string val = (string)this[ key ];
			return ( val == null && defaults != null ) ? defaults.GetProperty( key ) : val;
		}

		/// <summary>
		/// Returns string value which is mapped from inputted key in a hash table
		/// </summary>
		public string GetProperty(string key, string defaultValue) {
			string val = this.GetProperty(key);
			// A key stored with a null value also yields defaultValue.
			return (val == null) ? defaultValue : val;
		}
		
		/// <summary>
		/// Converts Hexadecimals into character
		/// </summary>
		private static char toHex( int nibble )
		{
			// Only the low four bits are used, so any int maps to one of the 16 digits.
			return hexDigit[ ( nibble & 0xF ) ];
		}		
		#endregion
    }
    
}
