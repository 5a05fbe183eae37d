/*
 * Splits a string into tokens on a set of delimiter characters, walking it with index fields
 * instead of building a list. hasMoreTokens skips delimiters and caches the resulting start in
 * newPosition, which the following nextToken reuses. nextToken then scans to the next delimiter
 * and returns the slice. With returnDelims set, delimiters are not skipped, and each one comes
 * back as a one-character token.
 */
using System;

namespace Jaldelio.Util
{

	/// <summary>
	/// The string tokenizer class allows an application to break a 
	/// string into tokens. The tokenization method is much simpler than
	/// the one used by the <code>StreamTokenizer</code> class. The 
	/// <code>StringTokenizer</code> methods do not distinguish among 
	/// identifiers, numbers, and quoted strings, nor do they recognize 
	/// and skip comments. 
	///
	/// A delimiter is a character that separates tokens.
	/// </summary>
	public class StringTokenizer 
	{
		/// <summary>
		/// Current position in the string
		/// </summary>
		private int currentPosition;

		/// <summary>
		/// The position of the next delimiter in the string
		///</summary>
		private int newPosition;

		/// <summary>
		/// The total length of the string
		/// </summary>
		private int maxPosition;

		/// <summary>
		/// The string to be parsed
		/// </summary>
		private string mStr;

		/// <summary>
		/// The delimiter string
		/// </summary>
		private string delimiters;

		/// <summary>
		/// Is 'returnDelims' returned?
		/// </summary>
		private bool retDelims;

		/// <summary>
		/// Set when the delimiters have been changed by <code>nextToken(string)</code>.
		/// </summary>
		private bool delimiterFlag;

		/// <summary>
		/// The delimiter of the high value
		/// </summary>
		private char maxDelimCodePoint;

		/// <summary>
		/// Constructs a string tokenizer
		/// </summary>
		/// <param name="str">String to be parsed</param>
		/// <param name="delim">Separator</param>
		public StringTokenizer( string str, string delim, bool returnDelims ) 
		{
			currentPosition = 0;
			// -1 means no start position is cached from hasMoreTokens.
			newPosition = -1;
			delimiterFlag = false;
			mStr = str;
			maxPosition = str.Length;
			delimiters = delim;
			retDelims = returnDelims;
			// Must run after delimiters is set, and again whenever they change, so the quick bound
			// check in the scans stays valid.
			setMaxDelimCodePoint();
		}

		/// <summary>
		/// Constructs a string tokenizer
		/// </summary>
		/// <param name="str">String to be parsed</param>
		/// <param name="delim">Separator</param>
		public StringTokenizer( string str, string delim )
			: this( str, delim, false ) 
		{
		}

		/// <summary>
		/// Constructs a string tokenizer
		/// </summary>
		/// <param name="str">String to be parsed</param>
		public StringTokenizer( string str )
			: this( str, " \t\n\r\f", false ) 
		{
		}

		/// <summary>
		/// Sets maxDelimCodePoint
		/// </summary>
		private void setMaxDelimCodePoint() 
		{
			if ( delimiters == null ) 
			{
				// With null delimiters the bound is zero, and skipDelimiters then throws
				// ArgumentNullException.
				maxDelimCodePoint = (char)0;
				return;
			}

			// Highest delimiter character; any character above it cannot be a delimiter, which
			// lets the scans skip the IndexOf lookup. For ' \t\n\r\f' it is the space, 0x20.
			char m = (char)0;
			for ( int i = 0; i < delimiters.Length; i++ ) 
			{
				char c = delimiters[ i ];
				if ( m < c )
					m = c;
			}
			maxDelimCodePoint = m;
		}

		/// <summary>
		/// Skips delimiters.
		/// </summary>
		/// <returns></returns>
		private int skipDelimiters( int startPos ) 
		{
			if ( delimiters == null )
				throw new System.ArgumentNullException();

			int position = startPos;
			// In returnDelims mode nothing is skipped, because delimiters are tokens themselves.
			while ( !retDelims && position < maxPosition ) 
			{
				char c = mStr[ position ];
				if ( ( c > maxDelimCodePoint ) || ( delimiters.IndexOf( c ) < 0) )
					break;
				position++;
			}
			return position;
		}

		/// <summary>
		/// Scan token
		/// </summary>
		/// <returns></returns>
		private int scanToken( int startPos ) 
		{
			int position = startPos;
			while( position < maxPosition ) 
			{
				char c = mStr[ position ];
				if ( ( c <= maxDelimCodePoint) && ( delimiters.IndexOf( c ) >= 0) )
					break;
				position++;
			}

			// If the scan stopped at once on a delimiter and delimiters are returned, that single
			// delimiter is the token, so position moves one past it.
			if ( retDelims && ( startPos == position ) ) 
			{
				char c = mStr[ position ];
				if ( ( c <= maxDelimCodePoint ) && ( delimiters.IndexOf( c ) >= 0) )
					position ++;
			}
			return position;
		}

		/// <summary>
		/// Tests if there are more tokens available from this tokienzer's string. 
		/// </summary>
		/// <returns></returns>
		public bool hasMoreTokens() 
		{
			// Stores the skip result so the next nextToken need not repeat it.
			newPosition = skipDelimiters( currentPosition );
			return ( newPosition < maxPosition );
		}

		/// <summary>
		/// Returns the next token from this string tokenizer.
		/// </summary>
		/// <returns></returns>
		public string nextToken() 
		{
			// The cached position is reused only when it is set and the delimiters have not
			// changed since; otherwise the skip is redone from currentPosition.
			currentPosition = ( newPosition >= 0 && !delimiterFlag) ? newPosition : skipDelimiters( currentPosition );
			delimiterFlag = false;
			newPosition = -1;
			// Calling past the last token throws ArgumentOutOfRangeException.
			if ( currentPosition >= maxPosition )
				throw new System.ArgumentOutOfRangeException();

			int start = currentPosition;
			currentPosition = scanToken( currentPosition );
			return mStr.Substring( start, currentPosition - start );
		}

		/// <summary>
		/// Returns the next token from this string tokenizer.
		/// </summary>
		/// <returns></returns>
		public string nextToken( string delim ) 
		{
			// The new delimiters stay in effect for later calls; delimiterFlag makes this call
			// ignore a position cached under the old set.
			delimiters = delim;
			delimiterFlag = true;
			setMaxDelimCodePoint();
			return nextToken();
		}

		/// <summary>
		/// Returns the same value as the <code>hasMoreTokens</code> 
		/// method.
		/// </summary>
		/// <returns></returns>
		public bool hasMoreElements() 
		{
			return hasMoreTokens();
		}

		/// <summary>
		/// Calculates the number of times that this tokenizer's 
		/// <code>nextToken</code> method can be called before it generates an 
		/// exception. The current position is not advanced. 
		/// </summary>
		/// <returns></returns>
		public int countTokens() 
		{
				int count = 0;
			int currpos = currentPosition;
			// Repeats the skip-and-scan steps of nextToken on a local copy of the position. For
			// 'a,,b' with ',' it counts 2; with returnDelims it counts 4: a, ',', ',' and b.
			while ( currpos < maxPosition ) 
			{
				currpos = skipDelimiters( currpos );
				if ( currpos >= maxPosition )
					break;
				currpos = scanToken( currpos );
				count++;
			}
			return count;
		}
	}
}
