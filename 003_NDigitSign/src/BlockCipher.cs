/*
 * Exposes triple-DES block processing under the name ak: one overload keys the engine, the other
 * transforms one block.
 */
using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

internal class BlockCipher : DesEdeEngine {
  public void ak(bool forEncryption, byte[] key) {
    Init(forEncryption, new KeyParameter(key));
  }

  public int ak(byte[] input, int inOff, byte[] output, int outOff) {
    return ProcessBlock(input, inOff, output, outOff);
  }
}
