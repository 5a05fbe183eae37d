/*
 * Reads tokens from a StreamReader one token ahead. The constructor already fetches the first
 * token into current, nextToken hands it out and fetches the next, and hasMoreTokens reports
 * whether current is nonempty. Any character in the separator string ends a token.
 */
using System;
using System.IO;

namespace Jaldelio.Util
{
	/// <summary>
	/// Splits the text read from a stream into tokens.
	/// </summary>
	public class SimpleStreamTokenizer
	{
		private StreamReader mIn;
		private string mSEPs;
		private string current;
		private bool pushBackToken = false;

		/// <summary>
		/// Creates a stream tokenizer.
		/// </summary>
		/// <param name="ins"></param>
		/// <param name="separators"></param>
		public SimpleStreamTokenizer( StreamReader ins, string separators )
		{
			mIn = ins;
			mSEPs = separators;
			getNext();
		}

		/// <summary>
		/// Returns a token string and get next token.
		/// </summary>
		/// <returns></returns>
		public string nextToken()
		{
			string tmpToken = current;
			getNext();
			return tmpToken;
		}

		/// <summary>
		/// Returns true if and only if there is another token in the string 
		/// </summary>
		/// <returns></returns>
		public bool hasMoreTokens()
		{
			return !( current.Length == 0 );
		}

		/// <summary>
		/// Get the next token
		/// </summary>
		private void getNext() 
		{
			current = String.Empty;
			int ch;
			
			// An IOException is swallowed, and whatever was read so far stays as the token.
			try
			{
				while ( ( ( ch = mIn.Read() ) != -1 ) && ( mSEPs.IndexOf((char) ch) == -1 ) )
				{
					current += (char) ch;
				}
				
				// Avoid that a specific character is added at the token character string.
				// If the token character string is empty, and a specific character is returned,
				// Calls the same function one more time with recursive calling.
				if( ( ch != -1 ) && ( current.Length == 0) )
				{
					// Runs of separators yield no empty tokens: a separator that arrives before
					// any character makes getNext call itself and read on. At end of stream
					// current stays empty, which hasMoreTokens reads as the end.
					getNext();
				}
			}
			catch( IOException ) 
			{
			}	
		}
	}	
}
