using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Convert base 32 strings to byte arrays
/// </summary>
internal static class Base32Decoder
{
    /// <summary>
    /// Maps each base 32 character to its position in the alphabet: 'A' is 0, 'Z' is 25, '2' is 26
    /// and '7' is 31.
    /// </summary>
    private static readonly Dictionary<char, byte> CharMap = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"
        .Select((c, i) => new { Char = c, Value = (byte)i })
        .ToDictionary(o => o.Char, o => o.Value);
    /// <summary>
    /// Convert a base32 string to a byte array.
    /// </summary>
    public static byte[] DecodeBase32(string data)
    {
        // A null input gives null, not an empty array; an empty string gives an empty array.
        if (data == null) return null;
        var bytes = new byte[data.Length];
        // Each character becomes one byte: "AB" gives { 0, 1 }.
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Base32ToByte(data[i]);
        }
        return bytes;
    }

    private static byte Base32ToByte(char c)
    {
        // Lower-case letters are accepted. Any character outside the alphabet throws, even padding
        // such as '='.
        if (!CharMap.TryGetValue(char.ToUpper(c), out byte val)) throw new ArgumentException($"Invalid Base32 character: {c}", nameof(c));
        return val;
    }
}
