using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalsaVio.Core;

/// <summary>
/// The encrypted pack container: AES-256-CBC with PKCS7 padding, the key derived with
/// PBKDF2-SHA256 from an application constant and a random salt per file.
/// Layout: magic (8 bytes), salt (16), IV (16), ciphertext.
/// </summary>
public static class AssetEncryptionService
{
    private static readonly byte[] Magic = "DVHENC01"u8.ToArray();
    private static readonly byte[] Passphrase = Encoding.UTF8.GetBytes("DalsaVio.HeroPack.Container.v1");
    private const int SaltSize = 16;
    private const int IvSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 100_000;

    public static byte[] EncryptToBytes(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        using var aes = CreateAes(salt);
        aes.GenerateIV();
        var ciphertext = aes.EncryptCbc(plaintext, aes.IV, PaddingMode.PKCS7);

        var output = new byte[Magic.Length + SaltSize + IvSize + ciphertext.Length];
        Magic.CopyTo(output, 0);
        salt.CopyTo(output, Magic.Length);
        aes.IV.CopyTo(output, Magic.Length + SaltSize);
        ciphertext.CopyTo(output, Magic.Length + SaltSize + IvSize);
        return output;
    }

    /// <summary>
    /// Checks for the magic header at the stream's current position and puts the position back,
    /// so the caller can go on reading the same stream. The stream must be seekable.
    /// </summary>
    public static bool IsEncryptedContainer(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        long start = stream.Position;
        try
        {
            var header = new byte[Magic.Length];
            int read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
            return read == header.Length && header.AsSpan().SequenceEqual(Magic);
        }
        finally
        {
            stream.Position = start;
        }
    }

    /// <summary>
    /// Decrypts the container that starts at the stream's current position. A stream that is not
    /// a container throws <see cref="InvalidDataException"/>; a damaged one throws
    /// <see cref="CryptographicException"/> only when its length or padding breaks. There is no
    /// MAC, so a changed byte inside decrypts to wrong bytes without an error; the zip reading and
    /// the signature check that follow catch that.
    /// </summary>
    public static MemoryStream DecryptToMemoryStream(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var header = new byte[Magic.Length + SaltSize + IvSize];
        if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) != header.Length
            || !header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new InvalidDataException("The stream is not an encrypted hero pack.");
        }

        using var ciphertext = new MemoryStream();
        stream.CopyTo(ciphertext);

        using var aes = CreateAes(header.AsSpan(Magic.Length, SaltSize).ToArray());
        var plaintext = aes.DecryptCbc(ciphertext.GetBuffer().AsSpan(0, (int)ciphertext.Length),
            header.AsSpan(Magic.Length + SaltSize, IvSize), PaddingMode.PKCS7);
        return new MemoryStream(plaintext, writable: false);
    }

    private static Aes CreateAes(byte[] salt)
    {
        var aes = Aes.Create();
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(Passphrase, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        return aes;
    }
}
