using System;
using System.Text;
using Jaldelio.Crypt.SHA1;

namespace Jaldelio.RFC2289
{
	public class RFC2289
	{

		//return in array of 8 bytes similar to SKey

		public RFC2289()
		{
		}
		static SHA1 sha1 = new SHA1();		//SHA1 Class

		public static byte[] compute(int nSeqNumber,string strSeed,string strPIN)
		{
			//digest A from the seed and the passphrase.
			byte[] digestA = read_A(strSeed.ToLower(),strPIN);
            
			//copy digest A into a working buffer
			byte[] digestAandSeqNum = new byte[digestA.Length];
			Array.Copy(digestA,0,digestAandSeqNum,0,digestA.Length);

			//apply the one way function to the computed digest A <y> times.
			//the result is a new value of digest A
			for(int y=0;y<nSeqNumber;y++)
			{
				digestA = compute(digestAandSeqNum);
				Array.Copy(digestA,0,digestAandSeqNum,0,digestA.Length);
			}
			return digestA;
		}

		//auxilary function for compute()
		static private byte[] read_A(string strSeed,string pwd)
		{
			string s = strSeed + pwd; //the seed + pwd combined

			return compute(Encoding.ASCII.GetBytes(s));

		}

		//if an exception is thrown, it is thrown to the caller.
		//the bytes that result from the one-way function are returned as a byte array.
		//accept a string array of bytes of undefined length
		public static byte[] compute(byte[] toHash)
		{
			byte[] finalChallenge = new byte[8];

			byte[] processed = sha1.digest(toHash,0,toHash.Length); //perform SHA1 hashing
            processed[0]^= processed[8];
            processed[1] ^= processed[9];
            processed[2] ^= processed[10];
            processed[3] ^= processed[11];
            processed[4] ^= processed[12];
            processed[5] ^= processed[13];
            processed[6] ^= processed[14];
            processed[7] ^= processed[15];
            processed[0] ^= processed[16];
            processed[1] ^= processed[17];
            processed[2] ^= processed[18];
            processed[3] ^= processed[19];
            finalChallenge[0] = processed[3];
            finalChallenge[1] = processed[2];
            finalChallenge[2] = processed[1];
            finalChallenge[3] = processed[0];
            finalChallenge[4] = processed[7];
            finalChallenge[5] = processed[6];
            finalChallenge[6] = processed[5];
            finalChallenge[7] = processed[4];
            return finalChallenge;

		}

	}

}
