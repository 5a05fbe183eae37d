/*
 * Maps integer ids to strings kept in an embedded resource and caches each one. The lookup runs
 * under a lock on the cache because all calls share one reader and reposition it. The first miss
 * opens the resource, reads a header that sets either one key for every entry or a key-size rule,
 * and notes the assembly's public key token. Each entry's payload goes through
 * ByteTransform.TransformBytes, may be XORed with the token and decompressed, and then becomes
 * text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

internal static class StringResources
{
	private static readonly Dictionary<int, string> cache = new Dictionary<int, string>(113);

	private static BinaryReader reader;

	private static byte[] fixedKey;

	private static short keyLength;

	private static int checkState;

	private static byte[] publicKeyToken;

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static string ResolveString(int id)
	{
		lock (cache)
		{
			string value;
			int length;
			byte[] key;
			while (true)
			{
				if (cache.TryGetValue(id, out value))
				{
					return value;
				}
				if (reader == null)
				{
					Assembly assembly = Assembly.GetExecutingAssembly();
					checkState = 1610370;
					Stream stream = assembly.GetManifestResourceStream("\u200B\u2004\u2003\u2006\u2000\u2004\u2004\u2006\u2002\u2001\u2009\u2008\u2005\u2008");
					int depth = 1;
					StackTrace trace = new StackTrace(depth, false);
					checkState ^= 6470 | depth;
					depth--;
					StackFrame frame = trace.GetFrame(depth);
					MethodBase method = frame == null ? null : frame.GetMethod();
					checkState ^= depth + 128;
					Type callerType = (object)method == null ? null : method.DeclaringType;
					if (frame == null)
					{
						checkState ^= 219315;
					}
					bool unexpectedCaller = (object)callerType == (object)typeof(RuntimeMethodHandle);
					checkState ^= 160;
					if (!unexpectedCaller)
					{
						unexpectedCaller = (object)callerType == null;
						if (unexpectedCaller)
						{
							checkState ^= 219283;
						}
					}
					if (unexpectedCaller == (trace != null))
					{
						checkState ^= 32;
					}
					checkState ^= 6502 | depth + 1;
					reader = new BinaryReader(stream);
					short header = (short)(reader.ReadInt16() ^ unchecked((short)-~~-~-~-~-27345));
					if (header == 0)
					{
						keyLength = (short)(reader.ReadInt16() ^ unchecked((short)(-~-~-~~-~-~428667530 ^ -428647778)));
					}
					else
					{
						fixedKey = reader.ReadBytes(header);
					}
					AssemblyName assemblyName;
					try
					{
						assemblyName = assembly.GetName();
					}
					catch
					{
						assemblyName = new AssemblyName(assembly.FullName);
					}
					publicKeyToken = assemblyName.GetPublicKeyToken();
					if (publicKeyToken != null && publicKeyToken.Length == 0)
					{
						publicKeyToken = null;
					}
					checkState = checkState & 268435314 ^ 6788;
				}
				// XOR with a constant turns the id into the entry's byte offset in the resource.
				int offset = id ^ -473714989;
				reader.BaseStream.Position = offset;
				if (fixedKey != null)
				{
					key = fixedKey;
				}
				else
				{
					short size;
					// When there is no shared key, keyLength -1 means each entry stores its own
					// key size first. Any other value applies to all entries, and a size of 0
					// reads no key.
					if (keyLength == -1)
					{
						size = (short)(reader.ReadInt16() ^ 25409 ^ offset);
					}
					else
					{
						size = keyLength;
					}
					if (size == 0)
					{
						key = null;
					}
					else
					{
						key = reader.ReadBytes(size);
					}
				}
				length = reader.ReadInt32() ^ offset ^ (unchecked(-~~-(-~-~~-~-1336693330)) ^ -2060274871);
				// A length of -2 marks a redirect: four more bytes give another id, and the loop
				// repeats the cache check and read for it.
				if (length != -2)
				{
					break;
				}
				byte[] redirect = reader.ReadBytes(4);
				id = (redirect[2] | redirect[3] << 16 | redirect[0] << 8 | redirect[1] << 24) ^ 895557349;
			}
			// The top bit means one byte per char, the next bit means compressed, and the low 30
			// bits give the stored byte count.
			bool isAnsi = (length & int.MinValue) != 0;
			bool isCompressed = (length & 1073741824) != 0;
			length &= 1073741823;
			byte[] data = ByteTransform.TransformBytes(key, reader.ReadBytes(length));
			if ((publicKeyToken != null) != (checkState != 1607814))
			{
				for (int index = 0; index < length; index++)
				{
					byte mask = publicKeyToken[index & 7];
					mask = (byte)(mask << 3 | mask >> 5);
					data[index] = (byte)(data[index] ^ mask);
				}
			}
			int state = checkState - 12;
			byte[] decoded;
			int decodedLength;
			if (!isCompressed)
			{
				decoded = data;
				decodedLength = length;
			}
			else
			{
				// The first four payload bytes, in a shuffled order, give the decompressed size,
				// and the compressed data follows at index 4.
				decodedLength = data[2] | data[0] << 16 | data[3] << 8 | data[1] << 24;
				decoded = new byte[decodedLength];
				Decompress(data, 4, decoded);
			}
			if (isAnsi && state == 1607802)
			{
				char[] chars = new char[decodedLength];
				for (int index = 0; index < decodedLength; index++)
				{
					chars[index] = (char)decoded[index];
				}
				value = new string(chars);
			}
			else
			{
				value = Encoding.Unicode.GetString(decoded, 0, decoded.Length);
			}
			state += 127 + (state & 3) << 5;
			if (state != 1611930)
			{
				value = ((id + length) ^ 936568 ^ (state & 1293)).ToString("X");
			}
			value = string.Intern(value);
			// Strings are cached under the id reached after any redirect, so a redirecting id
			// still rereads its redirect entry on later calls.
			cache.Add(id, value);
			if (cache.Count == 113)
			{
				// After 113 strings are cached, the reader and key material are dropped, and a
				// later miss reopens the resource.
				reader.Close();
				reader = null;
				publicKeyToken = null;
				fixedKey = null;
			}
			return value;
		}
	}

	/// <summary>
	/// Expands an LZ-style stream until target is full. Each flag byte governs the next eight
	/// items, lowest bit first. A clear bit copies one literal byte; a set bit reads a two-byte
	/// back-reference whose count is the top 6 bits plus 3 and whose distance is the low 10 bits.
	/// For example, 0x0C 0x05 copies 6 bytes from 5 back. Copying byte by byte lets a reference
	/// overlap its own output. Returns -1 if a reference reaches before the start.
	/// </summary>
	private static int Decompress(byte[] source, int position, byte[] target)
	{
		int written = 0;
		int flags = 0;
		int bit = 128;
		int total = target.Length;
		while (written < total)
		{
			if ((bit = bit << 1) == 256)
			{
				bit = 1;
				flags = source[position++];
			}
			if ((flags & bit) != 0)
			{
				int count = (source[position] >> 2) + 3;
				int distance = ((source[position] << 8 | source[position + 1]) & 1023);
				position += 2;
				int from = written - distance;
				if (from < 0)
				{
					return -1;
				}
				while ((count = count - 1) >= 0 && written < total)
				{
					target[written++] = target[from++];
				}
			}
			else
			{
				target[written++] = source[position++];
			}
		}
		return 0;
	}
}
