/*
 * Tests a BEncode codec through its three Decode inputs (path, stream, byte array) and its Encode
 * and EncodeToFile outputs, checking both values and the exception type for each kind of bad
 * input. The tests expect decoded dictionaries as Hashtable, lists as ArrayList, integers as long,
 * and byte strings as strings with one character per byte. Each file-based test works in its own
 * fresh temporary directory.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace BEncode.Tests
{
  public class BEncodeTests
  {
    /// <summary>
    /// Holds foo→"bar", list→[1, -2] and num→42, with keys already in sorted order.
    /// </summary>
    private const string Sample = "d3:foo3:bar4:listli1ei-2ee3:numi42ee";

    private static string TempDir()
    {
      return Directory.CreateTempSubdirectory("bencode").FullName;
    }

    private static void AssertSample(Hashtable parDecoded)
    {
      Assert.Equal("bar", parDecoded["foo"]);
      // Integers decode as long, so the expectation must use 1L, not 1, for the element-wise
      // comparison to match.
      Assert.Equal(new ArrayList { 1L, -2L }, (ArrayList)parDecoded["list"]);
      Assert.Equal(42L, parDecoded["num"]);
    }

    [Fact]
    public void DecodeFileReadsNestedValues()
    {
      string path = Path.Combine(TempDir(), "a.torrent");
      File.WriteAllBytes(path, Encoding.Latin1.GetBytes("d4:infod6:lengthi-7e5:filesl1:a1:bee4:hash2:\u00ff\u0080e"));

      Hashtable decoded = BEncode.Decode(path);

      var info = (Hashtable)decoded["info"];
      Assert.Equal(-7L, info["length"]);
      Assert.Equal(new ArrayList { "a", "b" }, (ArrayList)info["files"]);
      Assert.Equal("\u00ff\u0080", decoded["hash"]);
    }

    [Fact]
    public void DecodeStreamRewindsSeekableAndReadsNonSeekable()
    {
      var seekable = new MemoryStream(Encoding.Latin1.GetBytes(Sample));
      // Leaving the stream at its end shows that Decode must rewind a seekable stream before
      // reading.
      seekable.Seek(0, SeekOrigin.End);
      AssertSample(BEncode.Decode(seekable));

      var zipped = new MemoryStream();
      // Passing true keeps zipped open after the gzip writer is disposed, and disposing it flushes
      // the compressed data.
      using (var zip = new GZipStream(zipped, CompressionMode.Compress, true))
      {
        zip.Write(Encoding.Latin1.GetBytes(Sample));
      }

      zipped.Position = 0;
      var unzip = new GZipStream(zipped, CompressionMode.Decompress);
      Assert.False(unzip.CanSeek);
      AssertSample(BEncode.Decode(unzip));
    }

    [Fact]
    public void DecodeBytesMapsTypes()
    {
      AssertSample(BEncode.Decode(Encoding.Latin1.GetBytes(Sample)));
    }

    [Fact]
    public void EncodeRoundTrips()
    {
      // This culture's minus sign is not '-', which bencode needs.
      CultureInfo.CurrentCulture = new CultureInfo("fa-IR");
      var table = new Hashtable
      {
        { "list", new ArrayList { 1L, "x" } },
        { "num", -5L },
        { "str", "caf\u00e9" },
        { "bin", new byte[] { 0, 200 } }
      };

      Hashtable decoded = BEncode.Decode(BEncode.Encode(table));

      Assert.Equal(new ArrayList { 1L, "x" }, (ArrayList)decoded["list"]);
      Assert.Equal(-5L, decoded["num"]);
      Assert.Equal("caf\u00e9", decoded["str"]);
      // The bytes 0 and 200 come back as chars U+0000 and U+00C8, one char per byte.
      Assert.Equal("\u0000\u00c8", decoded["bin"]);
      var unsorted = new Hashtable { { "\u00e9", 5L }, { "zz", 4L }, { "z", 3L }, { "a", -2L }, { "B", 1L } };
      // Keys are expected in character-code order: 'B' (66) before 'a' (97), "z" before its longer
      // "zz", and 'é' (233) last.
      Assert.Equal("d1:Bi1e1:ai-2e1:zi3e2:zzi4e1:\u00e9i5ee", Encoding.Latin1.GetString(BEncode.Encode(unsorted)));
    }

    [Fact]
    public void EncodeToFileKeepsNumberedBackups()
    {
      string path = Path.Combine(TempDir(), "a.torrent");
      File.WriteAllText(path, "first");

      BEncode.EncodeToFile(new Hashtable { { "n", 1L } }, path, true);
      BEncode.EncodeToFile(new Hashtable { { "n", 2L } }, path, true);

      // The expectations mean the first save moved "first" to .backup1, and the second save used
      // the next free number, .backup2.
      Assert.Equal("d1:ni2ee", File.ReadAllText(path));
      Assert.Equal("first", File.ReadAllText(path + ".backup1"));
      Assert.Equal("d1:ni1ee", File.ReadAllText(path + ".backup2"));
    }

    [Fact]
    public void EncodeToFileWithoutBackupOnlyWrites()
    {
      string path = Path.Combine(TempDir(), "a.torrent");
      File.WriteAllText(path, "first");

      BEncode.EncodeToFile(new Hashtable(), path, false);

      Assert.Equal("de", File.ReadAllText(path));
      // A single file shows that no backup was made.
      Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
    }

    [Fact]
    public void NullOrEmptyInputThrowsArgumentNull()
    {
      Assert.Throws<ArgumentNullException>(() => BEncode.Decode((string)null));
      Assert.Throws<ArgumentNullException>(() => BEncode.Decode(""));
      Assert.Throws<ArgumentNullException>(() => BEncode.Decode((byte[])null));
      Assert.Throws<ArgumentNullException>(() => BEncode.Decode(new byte[0]));
      Assert.Throws<ArgumentNullException>(() => BEncode.Decode((Stream)null));
      // Stream.Null yields no bytes, so it counts as empty input.
      Assert.Throws<ArgumentNullException>(() => BEncode.Decode(Stream.Null));
      Assert.Throws<ArgumentNullException>(() => BEncode.EncodeToFile(null, "a.torrent", false));
      Assert.Throws<ArgumentNullException>(() => BEncode.EncodeToFile(new Hashtable(), "", false));
    }

    [Fact]
    public void MissingFileThrowsFileNotFound()
    {
      Assert.Throws<FileNotFoundException>(() => BEncode.Decode(Path.Combine(TempDir(), "missing")));
    }

    /// <summary>
    /// Cases in order are an unknown type marker, a string length past the end of the data, an
    /// integer with no digits, and a dictionary missing its closing 'e'.
    /// </summary>
    [Theory]
    [InlineData("x1:ae")]
    [InlineData("d1:a9:abce")]
    [InlineData("d1:aiee")]
    [InlineData("d1:ai1e")]
    public void CorruptDataThrowsFormat(string parData)
    {
      byte[] data = Encoding.Latin1.GetBytes(parData);
      string path = Path.Combine(TempDir(), "a.torrent");
      File.WriteAllBytes(path, data);

      // The same bytes must fail the same way through all three Decode overloads.
      Assert.Throws<FormatException>(() => BEncode.Decode(data));
      Assert.Throws<FormatException>(() => BEncode.Decode(new MemoryStream(data)));
      Assert.Throws<FormatException>(() => BEncode.Decode(path));
    }

    [Fact]
    public void NonDictionaryTopLevelDecodesToNull()
    {
      // A valid but non-dictionary top level gives null rather than an exception.
      Assert.Null(BEncode.Decode(Encoding.Latin1.GetBytes("li1ee")));
    }

    [Fact]
    public void EncodeOfUnhandledTypeIsEmpty()
    {
      // A plain int is not a long, so it is an unhandled type here.
      Assert.Empty(BEncode.Encode(42));
    }
  }
}
