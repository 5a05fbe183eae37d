/// <summary>
/// Transforms data in place and returns the same array. Each byte is XORed with key[1], with the
/// previous input byte plus 3, and with a stream byte. The stream comes from a 214013/2531011
/// linear congruential generator seeded from key[0], key[2] and the data length. One generator step
/// serves two bytes, low byte first, and key needs at least three bytes.
/// </summary>
internal static class ByteTransform
{
	public static byte[] TransformBytes(byte[] key, byte[] data)
	{
		byte keyByte = key[1];
		int length = data.Length;
		byte previous = (byte)(length + 11 ^ keyByte + 7);
		uint seed = (uint)(key[0] | (uint)key[2] << 8) + (uint)previous * 8u;
		ushort stream = 0;
		for (int index = 0; index < length; index++)
		{
			if ((index & 1) == 0)
			{
				seed = seed * 214013u + 2531011u;
				stream = (ushort)(seed >> 16);
			}
			byte streamByte = (byte)stream;
			stream >>= 8;
			byte current = data[index];
			data[index] = (byte)(current ^ keyByte ^ previous + 3 ^ streamByte);
			previous = current;
		}
		return data;
	}
}
