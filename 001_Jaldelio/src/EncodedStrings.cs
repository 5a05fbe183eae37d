/// <summary>
/// Holds only static fields: a reader, raw bytes, a seed, an offset, a key, and an int-to-string
/// dictionary created with capacity 86. Its string table is not part of the source, so Get
/// returns a stand-in made from the number.
/// </summary>
internal static class EncodedStrings
{
    private static System.IO.BinaryReader reader;
    private static byte[] rawData;
    private static short seed;
    private static int offset;
    private static byte[] key;
    private static readonly System.Collections.Generic.Dictionary<int, string> cache = new System.Collections.Generic.Dictionary<int, string>(86);

    internal static string Get(int id)
    {
        return "#" + id;
    }
}
