using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BEncode
{
  public class BEncode
  {
    private const char DecodeDict = 'd';
    private const char DecodeListChar = 'l';
    private const char DecodeInt = 'i';
    private const char DecodeEnd = 'e';

    private const byte EncodeDictionary = (byte)'d';
    private const byte EncodeList = (byte)'l';
    private const byte EncodeInt = (byte)'i';
    private const byte EncodeEnd = (byte)'e';
    private const byte EncodeSep = (byte)':';

    /// <summary>
    ///   Decodes be encoded files into .Net objects
    /// </summary>
    /// <param name="parFilePath"> The bencoded file's path</param>
    /// <returns>bencoded object</returns>
    /// <exception cref="FileNotFoundException">thrown when the file pointed to does not exist</exception>
    /// <exception cref="FormatException">thrown when the file is invalid </exception>
    /// <exception cref="ArgumentNullException">thrown when the file path is null or empty</exception>
    public static Hashtable Decode(string parFilePath)
    {
      if (string.IsNullOrEmpty(parFilePath))
      {
        throw new ArgumentNullException("parFilePath", "filepath can not be null or empty.");
      }

      if (!File.Exists(parFilePath))
      {
        throw new FileNotFoundException("File do not exists.", parFilePath);
      }

      try
      {
        byte[] data = File.ReadAllBytes(parFilePath);
        return Decode(data);
      }
      catch (Exception ex)
      {
        // Any failure after the checks above, including I/O errors while reading, is reported as
        // FormatException.
        throw new FormatException("Failed to decode file: \"" + parFilePath + "\"", ex);
      }
    }

    /// <summary>
    ///   Decodes be encoded streams into .Net objects
    /// </summary>
    /// <param name="parStream">The stream containing bencoded data</param>
    /// <returns>The decoded dictionary</returns>
    /// <exception cref="ArgumentNullException">thrown when the stream is null</exception>
    /// <exception cref="FormatException">thrown when data in stream is corrupted</exception>
    public static Hashtable Decode(Stream parStream)
    {
      if (parStream == null || parStream == Stream.Null)
      {
        throw new ArgumentNullException("parStream", "stream can not be null.");
      }

      // The stream is rewound so the whole content is decoded whatever its current position. A
      // non-seekable stream is read from where it stands.
      if (parStream.CanSeek)
      {
        //Go to the start of the stream;
        parStream.Position = 0;
      }

      try
      {
        var data = new MemoryStream();
        parStream.CopyTo(data);

        return Decode(data.ToArray());
      }
      catch (Exception ex)
      {
        throw new FormatException(
          "Failed to decode stream.", ex);
      }
    }

    /// <summary>
    ///   Decodes byte array into .Net objects
    /// </summary>
    /// <param name="parData">bencoded byte array</param>
    /// <returns>The decoded dictionary</returns>
    /// <exception cref="ArgumentNullException">thrown when the byte array is null or empty</exception>
    /// <exception cref="FormatException">thrown when the array is corrupted</exception>
    public static Hashtable Decode(byte[] parData)
    {
      if (parData == null || parData.Length == 0)
      {
        throw new ArgumentNullException("parData", "Byte array can not be null or empty.");
      }

      try
      {
        var byteList = new List<byte>(parData);
        // A Stack built from a sequence pushes its items in order, leaving the last one on top.
        // Reversing first puts parData[0] on top, so Pop reads the bytes front to back.
        byteList.Reverse();

        //I want the first byte at top of stack so no list.Remove()
        var byteStack = new Stack<byte>(byteList);
        // Decode(Stack) returns whatever the top-level item is, so when the data does not start
        // with a dictionary this cast yields null rather than throwing.
        return Decode(byteStack) as Hashtable;
      }
      catch (Exception ex)
      {
        throw new FormatException("Failed to decode byte array.", ex);
      }
    }

    ///Generic method for decoding stream into next object in stream
    private static object Decode(Stack<byte> parByteStack)
    {
      // Each nested list or dictionary recurses here. Very deep nesting throws
      // InsufficientExecutionStackException, which the public overloads wrap as FormatException,
      // instead of overflowing the stack.
      RuntimeHelpers.EnsureSufficientExecutionStack();

      var ch = (char)parByteStack.Pop();

      switch (ch)
      {
        case DecodeDict:
          return DecodeDictionary(parByteStack);

        case DecodeListChar:
          return DecodeList(parByteStack);

        case DecodeInt:
          return DecodeInteger(parByteStack);

        default:
          //We Assume it is a string if no other type matches.
          if (long.TryParse(ch.ToString(), out _))
          {
            return DecodeString(parByteStack, ch);
          }

          throw new Exception("Invalid BitTorrent format.");
      }
    }

    /// <summary>
    /// Decodes a bencoded string from byteStack.
    /// </summary>
    private static string DecodeString(Stack<byte> parByteStack, char parCh)
    {
      var lenStr = new StringBuilder();

      //Until we reach ':' we are parsing the string's length
      for (; long.TryParse(parCh.ToString(), out _); parCh = (char)parByteStack.Pop())
      {
        lenStr.Append(parCh);
      }

      long length = long.Parse(lenStr.ToString());
      // This rejects lengths that exceed the remaining bytes, so the pop loop below cannot run out
      // of data.
      if (length > parByteStack.Count)
      {
        throw new Exception("Invalid BitTorrent format.");
      }

      var str = new StringBuilder((int)length);
      for (long i = 0; i < length; i++)
      {
        // Each byte becomes one char from 0 to 255, so binary values such as hashes survive.
        // Encode casts each char back to a byte.
        str.Append((char)parByteStack.Pop());
      }

      return str.ToString();
    }

    private static long DecodeInteger(Stack<byte> parByteStack)
    {
      var ch = (char)parByteStack.Pop();

      //Until we find 'e' we keep going
      var valStr = new StringBuilder();
      for (; ch != DecodeEnd; ch = (char)parByteStack.Pop())
      {
        valStr.Append(ch);
      }

      // The text between 'i' and 'e' is parsed as a long, so "i-42e" yields -42. Text that is not
      // a number, or is out of range, throws here.
      return long.Parse(valStr.ToString(), CultureInfo.InvariantCulture);
    }

    private static ArrayList DecodeList(Stack<byte> parByteStack)
    {
      var ch = (char)parByteStack.Pop();
      var list = new ArrayList();

      for (; ch != DecodeEnd; ch = (char)parByteStack.Pop())
      {
        //As decode() assumes we want to remove the first item before decoding next item
        parByteStack.Push((byte)ch);
        list.Add(Decode(parByteStack));
      }

      return list;
    }

    private static Hashtable DecodeDictionary(Stack<byte> parByteStack)
    {
      var ch = (char)parByteStack.Pop();
      var dictionary = new Hashtable();

      for (; ch != DecodeEnd; ch = (char)parByteStack.Pop())
      {
        //As decode() assumes we want to remove the first item before decoding next item
        parByteStack.Push((byte)ch);

        // The string is supposed to be the key while the next object is supposed to be the val
        object key = Decode(parByteStack);
        // A repeated key overwrites the earlier value, so the last occurrence wins.
        dictionary[key] = Decode(parByteStack);
      }

      return dictionary;
    }

    /// <summary>
    ///   Turns the .Net object into a be encoded byte array
    /// </summary>
    /// <param name="parObj">The object to encode</param>
    /// <returns>A byte array</returns>
    public static byte[] Encode(object parObj)
    {
      var encodedList = new List<byte>();

      //Dictionary
      if (parObj is Hashtable)
      {
        encodedList.Add(EncodeDictionary);

        var t = (Hashtable)parObj;
        // Keys are written sorted by their raw bytes, as bencode requires, so the output is the same
        // whatever the Hashtable's enumeration order.
        var keys = new ArrayList(t.Keys);
        keys.Sort(StringComparer.Ordinal);
        for (var i = 0; i < t.Count; i++)
        {
          encodedList.AddRange(Encode(keys[i]));
          encodedList.AddRange(Encode(t[keys[i]]));
        }

        encodedList.Add(EncodeEnd);
      }

      //List
      else if (parObj is ArrayList)
      {
        encodedList.Add(EncodeList);

        var l = (ArrayList)parObj;
        foreach (object item in l)
        {
          encodedList.AddRange(Encode(item));
        }

        encodedList.Add(EncodeEnd);
      }

      //Number
      else if (parObj is long)
      {
        encodedList.Add(EncodeInt);

        var v = (long)parObj;
        string numeric = v.ToString(CultureInfo.InvariantCulture);

        encodedList.AddRange(numeric.Select(parCh => (byte)parCh));

        encodedList.Add(EncodeEnd);
      }

      //String or bytes
      else if (parObj is byte[])
      {
        var b = (byte[])parObj;
        string len = b.LongLength.ToString();

        encodedList.AddRange(len.Select(parCh => (byte)parCh));

        encodedList.Add(EncodeSep);

        encodedList.AddRange(b);
      }
      else if (parObj is string)
      {
        var s = (string)parObj;
        // Each char is written as exactly one byte below, so the char count equals the byte count
        // of the payload.
        string len = s.Length.ToString();

        encodedList.AddRange(len.Select(parCh => (byte)parCh));

        encodedList.Add(EncodeSep);

        encodedList.AddRange(s.Select(parCh => (byte)parCh));
      }

      // An object of any other type, including null or int, adds nothing, so an empty array is
      // returned for it.
      return encodedList.ToArray();
    }

    public static void EncodeToFile(object parObj, string parFile, bool parDoBackup)
    {
      if (parObj == null)
      {
        throw new ArgumentNullException("parObj", "Object to encode can not be null.");
      }

      if (string.IsNullOrEmpty(parFile))
      {
        throw new ArgumentNullException("parFile", "file parameter can not be null or empty.");
      }

      try
      {
        // The backup is taken before the new data is written, so the previous contents are kept. A
        // failure here stops the method before the file is touched.
        if (parDoBackup && File.Exists(parFile))
        {
          CreateBackup(parFile);
        }
      }
      catch (Exception ex)
      {
        throw new Exception(
          "Failed to create backup file.", ex);
      }

      try
      {
        byte[] data = Encode(parObj);
        File.WriteAllBytes(parFile, data);
      }
      catch (Exception ex)
      {
        throw new Exception(
          "Failed to write encoded data to file: " + parFile, ex);
      }
    }

    /// <summary>
    ///   Makes a backup of the file to parFile.backup#
    /// </summary>
    internal static void CreateBackup(string parFile)
    {
      string backup = parFile + ".backup";
      int backupNumber = 1;
      // The first unused number is taken. If "a.torrent.backup1" exists, the copy goes to
      // "a.torrent.backup2", and older backups are never overwritten.
      while (File.Exists(backup + backupNumber))
      {
        backupNumber++;
      }

      File.Copy(parFile, backup + backupNumber);
    }
  }
}
