namespace Jaldelio.Crypt.SHA1
{
	/// <summary>
	/// SHA-1 digest of a byte range, computed by the framework.
	/// </summary>
	public class SHA1
	{
		public SHA1()
		{
		}

		public byte[] digest(byte[] data, int offset, int length)
		{
			using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
			{
				return sha1.ComputeHash(data, offset, length);
			}
		}
	}
}
