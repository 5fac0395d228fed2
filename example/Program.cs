using System;
using System.Collections;

namespace BEncode.Example
{
  /// <summary>
  ///   Prints the keys and values of a bencoded file, and sets a string key in it when given one
  /// </summary>
  public static class Program
  {
    /// <summary>
    ///   Usage: FILE [KEY VALUE]
    /// </summary>
    /// <param name="parArgs">The file's path, then optionally the key and value to set</param>
    /// <returns>0 on success, 1 when the file can not be decoded or saved, 2 on wrong usage</returns>
    public static int Main(string[] parArgs)
    {
      if (parArgs.Length != 1 && parArgs.Length != 3)
      {
        Console.Error.WriteLine("usage: FILE [KEY VALUE]");
        return 2;
      }

      try
      {
        Hashtable dictionary = BEncode.Decode(parArgs[0]);
        if (parArgs.Length == 3)
        {
          dictionary[parArgs[1]] = parArgs[2];
          BEncode.EncodeToFile(dictionary, parArgs[0], true);
        }

        Print(parArgs[0], dictionary, "");
        return 0;
      }
      catch (Exception ex)
      {
        Console.Error.WriteLine(ex.Message);
        return 1;
      }
    }

    private static void Print(string parLabel, object parValue, string parIndent)
    {
      if (parValue is Hashtable)
      {
        Console.WriteLine(parIndent + parLabel);
        foreach (DictionaryEntry entry in (Hashtable)parValue)
        {
          Print(entry.Key + ":", entry.Value, parIndent + "  ");
        }
      }
      else if (parValue is ArrayList)
      {
        Console.WriteLine(parIndent + parLabel);
        foreach (object item in (ArrayList)parValue)
        {
          Print("-", item, parIndent + "  ");
        }
      }
      else
      {
        Console.WriteLine(parIndent + parLabel + " " + parValue);
      }
    }
  }
}
