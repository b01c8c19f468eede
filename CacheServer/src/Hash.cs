/*
 * Holds a digest as raw bytes, built from a hex string or from a slice of a byte array, and gives
 * it value equality. Both paths derive HashCode from the same uppercase hex text, so a hash parsed
 * from text and the same hash taken from bytes compare equal and hash alike. Lengths are limited
 * to common digest sizes; bad text throws HashParseException, while a bad byte slice makes
 * ParseHash return null.
 */
using System;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using log4net;

namespace CacheServer
{
  public class Hash
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private const string HexDigits = "0123456789ABCDEF";

    /// <summary>
    /// Indexed by a character minus '0': digits map to 0-9, the seven ASCII characters between '9'
    /// and 'A' are fillers, and 'A'-'F' map to 10-15, so only uppercase input fits.
    /// </summary>
    private static readonly int[] HexValues =
      new[]
        {
          // 0-9
          0x0,  0x1,  0x2,  0x3,  0x4,  0x5,  0x6,  0x7,  0x8,  0x9,
          // Fillers
          0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
          // A-F
          0xA,  0xB,  0xC,  0xD,  0xE,  0xF
        };

    private static readonly Regex NotHexPattern = new Regex("[^a-fA-F0-9]");

    public readonly int HashCode;
    public readonly byte[] Bytes;

    public Hash(string hash)
    {
      ValidateHash(hash);
      // Uppercasing is needed because lowercase letters would index past the end of HexValues.
      hash = hash.ToUpper();
      HashCode = hash.GetHashCode();
      // Two characters per byte
      Bytes = new byte[hash.Length / 2];


      int count = 0;
      for (int i = 0; i < hash.Length; i += 2)
      {
        // Each pair of characters becomes one byte, high nibble first; for "3F", 3 << 4 | 15 gives
        // 0x3F.
        Bytes[count] = (byte)((HexValues[hash[i] - '0'] << 4) | HexValues[hash[i + 1] - '0']);
        count++;
      }
    }

    private Hash(byte[] array, int start, int length)
    {
      Bytes = new byte[length];
      Array.Copy(array, start, Bytes, 0, length);
      // ToString yields uppercase hex, matching the string constructor, so HashCode agrees across
      // both ways of building a Hash.
      HashCode = ToString().GetHashCode();
    }

    public static Hash ParseHash(byte[] array, int start, int length)
    {
      if (!IsLegalLength(length, true) || start + length > array.Length)
      {
        return null;
      }

      return new Hash(array, start, length);
    }

    public override string ToString()
    {
      var result = new StringBuilder();

      foreach (var b in Bytes)
      {
        result.Append(HexDigits[b >> 4]);
        result.Append(HexDigits[b & 0xF]);
      }

      return result.ToString();
    }

    public override bool Equals(object obj)
    {
      // Requires the exact same runtime type, so instances of different types never compare equal.
      return obj != null && GetType() == obj.GetType() && (this == (Hash)obj);
    }

    public override int GetHashCode()
    {
      return HashCode;
    }

    #region Operators
    public static bool operator ==(Hash left, Hash right)
    {
      if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
        return ReferenceEquals(left, right);

      // HashCode is compared first as a cheap reject before the byte-by-byte check.
      if (left.HashCode != right.HashCode || left.Bytes.Length != right.Bytes.Length)
        return false;

      for (int i = 0; i < left.Bytes.Length; i++)
      {
        if (left.Bytes[i] != right.Bytes[i])
          return false;
      }

      return true;
    }

    public static bool operator !=(Hash left, Hash right)
    {
      return !(left == right);
    }
    #endregion

    private static void ValidateHash(string hash)
    {
      if ((!IsLegalLength(hash.Length, false)) || NotHexPattern.IsMatch(hash))
      {
        var reason = string.Format("The hash \"{0}\" is invalid.", hash);
        Log.Warn(reason);
        throw new HashParseException(reason);
      }
    }

    /// <summary>
    /// The bytes flag picks which set to check: byte counts, or hex character counts that are twice
    /// as large.
    /// </summary>
    private static bool IsLegalLength(int length, bool bytes)
    {
      // Look for all hash types, and check length
      if (bytes)
      {
        if (length == 16         // MD2, MD5
         || length == 20         // SHA1
         || length == 28         // SHA224
         || length == 32         // SHA256
         || length == 48         // SHA384
         || length == 64)        // SHA512
        {
          return true;
        }
        return false;
      }

      if (length == 32         // MD2, MD5
       || length == 40         // SHA1
       || length == 56         // SHA224
       || length == 64         // SHA256
       || length == 96         // SHA384
       || length == 128)       // SHA512
      {
        return true;
      }

      return false;
    }

  }
}
