/*
 * Checks the Jaldelio ASN.1 classes, utility classes and RFC 2289 one-time-password code against
 * exact expected bytes and strings. The ASN.1 tests parse, build and re-encode objects, tracing
 * length forms and error cases. The utility tests cover the properties format, two tokenizers and
 * the dated log. The RFC 2289 tests compute known vectors and round-trip them through the six-word
 * encoding.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Jaldelio.ASN1;
using Jaldelio.RFC2289;
using Jaldelio.Util;
using Xunit;

public class JaldelioAsn1Tests
{
    /// <summary>
    /// Takes ints so values above 0x7F need no casts; each is cut to its low byte.
    /// </summary>
    static byte[] Bytes(params int[] b) { return b.Select(x => (byte)x).ToArray(); }

    [Fact]
    public void ParsesAndWritesBackShortLongAndIndefiniteLengths()
    {
        // INTEGER 5 in three bytes followed by a stray 0xFF, which parsing must leave out, as the
        // serialized length of 3 shows.
        byte[] small = Bytes(0x02, 0x01, 0x05, 0xFF);
        ASN1Object obj = new ASN1Object(small);
        Assert.Equal(Bytes(0x02, 0x01, 0x05), obj.toByteArray());
        Assert.Equal(3, obj.getSerializedLength());

        byte[] big = new byte[304];
        // Long form: 0x82 says two length bytes follow, and 0x012C is 300, so 4 header bytes plus
        // 300 give 304; the 0x7E at the end proves all content was read.
        big[0] = 0x04; big[1] = 0x82; big[2] = 0x01; big[3] = 0x2C; big[303] = 0x7E;
        BinaryReader reader = new BinaryReader(new MemoryStream(big.Concat(small).ToArray()));
        ASN1OctetString octets = new ASN1OctetString(reader);
        Assert.Equal(300, octets.getLength());
        Assert.Equal(304, octets.getSerializedLength());
        Assert.Equal(big, octets.toByteArray());
        // The reader then stands exactly after the octet string, so the next object read is the
        // appended INTEGER with tag 2.
        Assert.Equal(2, new ASN1Integer(reader).getTag());

        MemoryStream written = new MemoryStream();
        octets.Write(new BinaryWriter(written));
        Assert.Equal(big, written.ToArray());

        // Indefinite length 0x80 ends at the 00 00 marker; writing back uses definite length 3.
        ASN1Sequence indefinite = new ASN1Sequence(Bytes(0x30, 0x80, 0x02, 0x01, 0x05, 0x00, 0x00), 0, 7);
        Assert.Equal(Bytes(0x30, 0x03, 0x02, 0x01, 0x05), indefinite.toByteArray());
        Assert.Equal(Bytes(0x04, 0x03, 0x00, 0x01, 0x02), new ASN1Object(Bytes(0x04, 0x80, 0x00, 0x01, 0x02, 0x00, 0x00)).toByteArray());
    }

    [Fact]
    public void BadInputThrowsTheMatchingException()
    {
        Assert.Throws<ASN1ObjectNotFoundException>(() => new ASN1Integer(new ASN1Null()));
        Assert.Throws<ASN1ObjectNotFoundException>(() => new ASN1Sequence(Bytes(0x02, 0x01, 0x05), 0, 3));
        Assert.Throws<ASN1EOFException>(() => new ASN1Object(Bytes(0x04, 0x05, 0x01, 0x02)));
        Assert.Throws<ASN1EOFException>(() => new ASN1Object(Bytes(0x04, 0x82, 0x01)));
        Assert.Throws<ASN1EOFException>(() => new ASN1Object(new BinaryReader(new MemoryStream(Bytes(0x30, 0x80, 0x01)))));
        // Four length bytes of 0xFF declare a length that cannot be used, which is a parsing error
        // rather than an end-of-data one.
        Assert.Throws<ASN1ParsingException>(() => new ASN1Object(Bytes(0x04, 0x84, 0xFF, 0xFF, 0xFF, 0xFF, 0x00)));
    }

    [Fact]
    public void SequencesAndSetsAreBuiltAndEdited()
    {
        ASN1Sequence seq = new ASN1Sequence();
        seq.addElement(new ASN1Integer(5));
        seq.addElement(new ASN1Null());
        Assert.Equal(Bytes(0x30, 0x05, 0x02, 0x01, 0x05, 0x05, 0x00), seq.toByteArray());
        // Traced: [5, null] becomes [5, true, null], then [0, 5, true, null], then [0, 5, true,
        // null, 1], since inserting at Size appends.
        seq.addElementAt(new ASN1bool(true), 1);
        seq.addElementAt(new ASN1Integer(0), 0);
        seq.addElementAt(new ASN1Integer(1), seq.Size);
        Assert.Equal(5, seq.Size);
        Assert.True(new ASN1bool(seq.elementAt(2)).getboolValue());
        Assert.Equal(1, new ASN1Integer(seq.elementAt(4)).intValue());
        // After removing index 2 and replacing index 0 the sequence is [false, 5, null, 1]. Only
        // indexes 0 to 3 are present, and inserting at 5 when Size is 4 throws.
        seq.removeElementAt(2);
        seq.setElementAt(new ASN1bool(false), 0);
        Assert.False(new ASN1bool(seq.elementAt(0)).getboolValue());
        Assert.Equal(5, new ASN1Integer(seq.elementAt(1)).intValue());
        Assert.Equal(ASN1Null.TAG, seq.elementAt(2).getTag());
        Assert.True(seq.isPresent(3));
        Assert.False(seq.isPresent(4));
        Assert.Throws<ArgumentException>(() => seq.isPresent(-1));
        Assert.Throws<ArgumentException>(() => seq.addElementAt(new ASN1Null(), 5));
        seq.removeAll();
        Assert.Equal(0, seq.Size);

        ASN1SetOf set = new ASN1SetOf();
        set.addElement(new ASN1Integer(7));
        ASN1SetOf read = new ASN1SetOf(set.toByteArray());
        Assert.Equal(7, new ASN1Integer(read.elementAt(0)).intValue());
    }

    [Fact]
    public void ContextTagsAndEncapsulatedBitString()
    {
        ASN1OptionalField field = new ASN1OptionalField(new ASN1Integer(5), 1);
        byte[] der = field.toByteArray();
        // Context tag 1 wraps the INTEGER as 0xA0 plus 1, followed by the inner three bytes.
        Assert.Equal(Bytes(0xA1, 0x03, 0x02, 0x01, 0x05), der);
        Assert.True(ASN1OptionalField.isOptionaField(1, der, 0));
        Assert.False(ASN1OptionalField.isOptionaField(0, der, 0));
        Assert.Equal(5, new ASN1Integer(new ASN1OptionalField(new ASN1Object(der)).getObject()).intValue());
        Assert.Equal(der, new ASN1OptionalField(new ASN1Object(der)).toByteArray());
        byte[] a3 = Bytes(0xA3, 0x02, 0x05, 0x00);
        Assert.Equal(a3, new ASN1OptSequence(new ASN1Object(a3)).toByteArray());

        ASN1OptSequence opt = new ASN1OptSequence(2);
        opt.addElement(new ASN1Null());
        Assert.Equal(Bytes(0xA2, 0x02, 0x05, 0x00), opt.toByteArray());

        ASN1BitString bits = new ASN1BitString(0, Bytes(0x05), true);
        // The content is the 00 byte then five bytes 30 03 02 01 05, hence length 6.
        Assert.Equal(Bytes(0x03, 0x06, 0x00, 0x30, 0x03, 0x02, 0x01, 0x05), bits.toByteArray());
        Assert.Equal(Bytes(0x01, 0x01, 0x01), new ASN1bool(true).toByteArray());
        // Any nonzero content byte, here 0xFF, reads as true.
        Assert.True(new ASN1bool(Bytes(0x01, 0x01, 0xFF), 0, 3).getboolValue());
        Assert.Equal(Bytes(0x05, 0x00), new ASN1Null().toByteArray());
    }

    [Fact]
    public void IntegersReadBackAndPrintAsHex()
    {
        ASN1Integer big = new ASN1Integer(300L);
        Assert.Equal(Bytes(0x02, 0x02, 0x01, 0x2C), big.toByteArray());
        Assert.Equal(300, big.intValue());
        Assert.Equal("300", big.stringValue());
        Assert.Equal(Bytes(0x01, 0x2C), big.bigIntValue().toByteArray());
        // The four encoded bytes read as the hex number 0x0202012C, printed in lower case without
        // its leading zero.
        Assert.Equal("202012c", big.toString());

        ASN1Integer wide = new ASN1Integer(0x123456789AL);
        Assert.Equal(0x123456789AL, wide.longValue());
        // intValue keeps only the low 32 bits of 0x123456789A.
        Assert.Equal(0x3456789A, wide.intValue());
        Assert.Equal(Bytes(0x02, 0x01, 0x00), new ASN1Integer(0).toByteArray());
        Assert.Equal(Bytes(0x02, 0x01, 0x80), new ASN1Integer(-128).toByteArray());
        // 128 needs a leading 00 byte to stay positive, while -128 fits in the single byte 0x80.
        Assert.Equal(Bytes(0x02, 0x02, 0x00, 0x80), new ASN1Integer(128).toByteArray());
        Assert.Equal(-128, new ASN1Integer(new ASN1Integer(-128).toByteArray(), 0, 3).intValue());
    }

    [Fact]
    public void ObjectIdentifiersReadFromBytesCompareByContent()
    {
        byte[] sha1 = Bytes(0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A);
        ASN1ObjectIdentifier oid = new ASN1ObjectIdentifier(new BinaryReader(new MemoryStream(sha1)));
        Assert.True(oid.equals(new ASN1ObjectIdentifier(sha1, 0, sha1.Length)));
        // Equality compares the encoded content: a changed last byte or a shorter value both
        // differ.
        Assert.False(oid.equals(new ASN1ObjectIdentifier(Bytes(0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1B), 0, 7)));
        Assert.False(oid.equals(new ASN1ObjectIdentifier(Bytes(0x06, 0x01, 0x2B), 0, 3)));
        Assert.Equal(sha1, new ASN1ObjectIdentifier(oid).toByteArray());
    }
}

public class JaldelioUtilTests
{
    [Fact]
    public void PropertiesLoadStoreAndBuild()
    {
        NProperties props = new NProperties();
        // Covers comment lines with # or ! after blanks, the separators colon, equals and
        // whitespace, and a backslash continuation whose next line loses its leading blanks. It
        // also covers escapes in key and value and a key with no value, which gives an empty
        // string; there are six keys in all.
        props.Load("# comment\n  ! other\n\nname : Bob\nk=v\nplain value here\nmulti = one \\\n    two\nesc\\ key = a\\tb\\u0041\\\\\nempty\n");
        Assert.Equal("Bob", props.GetProperty("name"));
        Assert.Equal("v", props.GetProperty("k"));
        Assert.Equal("value here", props.GetProperty("plain"));
        Assert.Equal("one two", props.GetProperty("multi"));
        Assert.Equal("a\tbA\\", props.GetProperty("esc key"));
        Assert.Equal("", props.GetProperty("empty"));
        Assert.Equal(6, props.Count);
        Assert.Null(props.GetProperty("missing"));
        Assert.Equal("dflt", props.GetProperty("missing", "dflt"));
        // Loading again overwrites k and keeps the other keys.
        props.Load("k=again");
        Assert.Equal("again", props.GetProperty("k"));
        Assert.Equal("Bob", new NProperties(props).GetProperty("name"));
        props.SetProperty("k", "w");
        props.SetProperty("a:b", "c");
        props.SetProperty("esc key", "plain");
        props.SetProperty("path", "C:\\dir\nnext \u00e9");

        MemoryStream stored = new MemoryStream();
        props.Store(stored, "header");
        string text = Encoding.Default.GetString(stored.ToArray());
        Assert.StartsWith("#header", text);
        // Store escapes the colon in a key so it reads back as part of the key.
        Assert.Contains("a\\:b=c", text);
        NProperties back = new NProperties();
        back.Load(new MemoryStream(stored.ToArray()));
        Assert.Equal("w", back.GetProperty("k"));
        Assert.Equal("c", back.GetProperty("a:b"));
        Assert.Equal("Bob", back.GetProperty("name"));
        Assert.Equal("C:\\dir\nnext \u00e9", back.GetProperty("path"));

        NProperties lines = new NProperties();
        // Build keys each non-blank line by its zero-based index, keeps comment lines, turns \t
        // into a tab and leaves a trailing backslash as it is.
        lines.Build(new MemoryStream(Encoding.ASCII.GetBytes("# first\n\nsecond\\tx\nends\\\n")));
        Assert.Equal("# first", lines.GetProperty("0"));
        Assert.Equal("second\tx", lines.GetProperty("1"));
        Assert.Equal("ends\\", lines.GetProperty("2"));
    }

    [Fact]
    public void StringTokenizerSplitsWithAndWithoutDelimiters()
    {
        StringTokenizer st = new StringTokenizer("  a b\tc ");
        Assert.Equal(3, st.countTokens());
        Assert.Equal("a", st.nextToken());
        Assert.Equal("b", st.nextToken());
        Assert.True(st.hasMoreElements());
        Assert.Equal("c", st.nextToken());
        Assert.False(st.hasMoreTokens());
        // Reading past the last token throws ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => st.nextToken());

        StringTokenizer withDelims = new StringTokenizer("a,b;c", ",;", true);
        // With delimiters returned as tokens, a,b;c yields five tokens.
        Assert.Equal(5, withDelims.countTokens());
        Assert.Equal(new[] { "a", ",", "b", ";", "c" }, Enumerable.Range(0, 5).Select(i => withDelims.nextToken()).ToArray());

        StringTokenizer switching = new StringTokenizer("k=v w;x", "=");
        Assert.Equal("k", switching.nextToken());
        // Switching the delimiters to ; means = is now part of the token that starts right after
        // k.
        Assert.Equal("=v w", switching.nextToken(";"));
        Assert.Equal("x", switching.nextToken());
    }

    [Fact]
    public void StreamTokenizerReadsTokensFromAStream()
    {
        // Both comma and space are delimiters, and the empty token between the two commas is
        // skipped.
        SimpleStreamTokenizer st = new SimpleStreamTokenizer(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes("one, two,,three"))), ", ");
        string[] tokens = new string[3];
        for (int i = 0; i < 3; i++)
        {
            Assert.True(st.hasMoreTokens());
            tokens[i] = st.nextToken();
        }
        Assert.Equal(new[] { "one", "two", "three" }, tokens);
        Assert.False(st.hasMoreTokens());
    }

    [Fact]
    public void LogAppendsDatedLines()
    {
        string file = Path.GetTempFileName();
        ULog.init(file);
        ULog.log("first");
        ULog.log("second");
        string[] lines = File.ReadAllLines(file);
        // The file is deleted before the asserts so a failure does not leave it behind.
        File.Delete(file);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith(": first", lines[0]);
        // Each line ends with ": " and the message, and carries the current long date.
        Assert.Contains(DateTime.Now.ToLongDateString(), lines[1]);
    }
}

public class JaldelioRfc2289Tests
{
    [Theory]
    [InlineData(0, "BB9E6AE1979D8FF4", "MILT VARY MAST OK SEES WENT")]
    [InlineData(1, "63D936639734385B", "CART OTTO HIVE ODE VAT NUT")]
    [InlineData(99, "87FEC7768B73CCF9", "GAFF WAIT SKID GIG SKY EYED")]
    public void ComputesEncodesAndDecodesTheRfcVectors(int count, string hex, string words)
    {
        // Arguments are the count, the seed and the pass phrase; the result is 8 bytes, shown as
        // 16 hex digits.
        byte[] otp = RFC2289.compute(count, "TeSt", "This is a test.");
        Assert.Equal(hex, BitConverter.ToString(otp).Replace("-", ""));
        // encode puts a space after every word, including the last.
        Assert.Equal(words + " ", HRFEncoder.encode(otp));
        Assert.Equal(otp, new HRFEncoder(words.ToLower()).decode());
        Assert.Equal(otp, new HRFEncoder(HRFEncoder.encode(otp)).decode());
    }

    [Fact]
    public void EncodesTheFirstAndLastWordsAndRejectsUnknownWords()
    {
        Assert.Equal("A A A A A A ", HRFEncoder.encode(new byte[8]));
        // A one-byte input changes only the last word.
        Assert.Equal("A A A A A ADA ", HRFEncoder.encode(new byte[] { 1 }));
        Assert.Equal(new byte[8], new HRFEncoder("A A A A A A").decode());
        // A word not in the dictionary raises ArgumentException.
        Assert.Throws<ArgumentException>(() => new HRFEncoder("MILT VARY MAST OK SEES XYZZY").decode());
    }
}
