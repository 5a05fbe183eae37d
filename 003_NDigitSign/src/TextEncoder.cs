/*
 * Decodes Base64 text taken from offset for length characters.
 */
using System;

internal static class TextEncoder {
  public static byte[] ao(string text, int offset, int length) {
    return Convert.FromBase64String(text.Substring(offset, length));
  }
}
