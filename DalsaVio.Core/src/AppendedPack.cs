using System;
using System.Buffers.Binary;
using System.IO;

namespace DalsaVio.Core;

/// <summary>
/// A character pack appended to the end of an exported runner executable. The file ends with the
/// pack bytes, their length as 8 bytes little-endian, then the 8-byte ASCII marker "DVPACK01".
/// </summary>
public static class AppendedPack
{
    private static readonly byte[] Marker = "DVPACK01"u8.ToArray();
    private const int TrailerSize = 16;

    /// <summary>
    /// Returns the appended pack, or null for a null or missing path, a file without the marker, or
    /// a length that does not fit the file.
    /// </summary>
    public static byte[]? TryRead(string? executablePath)
    {
        if (string.IsNullOrEmpty(executablePath) || !File.Exists(executablePath))
        {
            return null;
        }

        using var file = File.OpenRead(executablePath);
        if (file.Length < TrailerSize)
        {
            return null;
        }

        var trailer = new byte[TrailerSize];
        file.Position = file.Length - TrailerSize;
        file.ReadExactly(trailer);
        if (!trailer.AsSpan(8).SequenceEqual(Marker))
        {
            return null;
        }

        long length = BinaryPrimitives.ReadInt64LittleEndian(trailer);
        if (length <= 0 || length > file.Length - TrailerSize || length > Array.MaxLength)
        {
            return null;
        }

        var pack = new byte[length];
        file.Position = file.Length - TrailerSize - length;
        file.ReadExactly(pack);
        return pack;
    }
}
