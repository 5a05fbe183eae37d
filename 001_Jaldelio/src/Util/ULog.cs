/*
 * Appends lines of the form 'time / date: message' to one log file whose path is held in a static
 * field shared by all callers.
 */
using System;
using System.IO;

namespace Jaldelio.Util
{


	/// <summary>
	/// Standard Log class.
	/// </summary>
	public class ULog
	{
		private static string file;

		/// <summary>
		/// init
		/// </summary>
		public ULog()
		{
		}
		/// <summary>
		/// Initialize an environment of log.
		/// </summary>
		/// <param name="file"></param>
		public static void init( string file )
		{
			ULog.file = file;
		}


		/// <summary>
		/// Register a message to log file which is specified
		/// by init().
		/// </summary>
		/// <param name="message"></param>
		public static void log( string message )
		{
			// init must have set the path first; each call opens the file, creating it if absent,
			// appends one line and closes it again.
			StreamWriter sw = File.AppendText( file );
			sw.Write( "{0} / {1}: ", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString() );
			sw.WriteLine( message );
			sw.Close();
		}
	}
}
