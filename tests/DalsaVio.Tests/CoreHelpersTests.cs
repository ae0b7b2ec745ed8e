/*
 * Tests the small Core helpers in isolation: the asset container's encrypt and decrypt round trip
 * and its detection check, reading a pack appended behind an executable, and BestEffort's
 * reporting of a swallowed failure. Each test builds its input in memory or in a temp file that a
 * finally block deletes. The only shared state is the static BestEffort.Failed event, which the
 * last test subscribes to and always unsubscribes from.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DalsaVio.Core;

namespace DalsaVio.Tests;

public class CoreHelpersTests
{
    [Fact]
    public void Encryption_RoundTripRestoresEveryByte()
    {
        var plaintext = RandomNumberGenerator.GetBytes(5000);

        using var encrypted = new MemoryStream(AssetEncryptionService.EncryptToBytes(plaintext));
        using var decrypted = AssetEncryptionService.DecryptToMemoryStream(encrypted);

        // The decrypted stream must come back rewound to 0, so it can go straight to a ZipArchive
        // the way ReadManifest passes it.
        Assert.Equal(0, decrypted.Position);
        Assert.Equal(plaintext, decrypted.ToArray());
    }

    [Fact]
    public void IsEncryptedContainer_TellsContainersFromPlainZipsAndKeepsThePosition()
    {
        var zip = PackTestData.Zip(("manifest.json", "{}"));
        using var plain = new MemoryStream(zip);
        using var encrypted = new MemoryStream(AssetEncryptionService.EncryptToBytes(zip));

        Assert.False(AssetEncryptionService.IsEncryptedContainer(plain));
        Assert.True(AssetEncryptionService.IsEncryptedContainer(encrypted));
        // Detection must only peek. Both streams are still at 0, so the caller can hand the same
        // stream on to ZipArchive or DecryptToMemoryStream.
        Assert.Equal((0L, 0L), (plain.Position, encrypted.Position));
    }

    [Fact]
    public void Decrypt_RefusesAPlainZipAndADamagedContainer()
    {
        // [..^1] drops the container's last byte, so decryption must fail with a cryptographic
        // error rather than the plain-zip InvalidDataException.
        var encrypted = AssetEncryptionService.EncryptToBytes(new byte[100])[..^1];

        Assert.Throws<InvalidDataException>(() => AssetEncryptionService.DecryptToMemoryStream(new MemoryStream(PackTestData.Zip(("a", "b")))));
        Assert.ThrowsAny<CryptographicException>(() => AssetEncryptionService.DecryptToMemoryStream(new MemoryStream(encrypted)));
    }

    [Fact]
    public void AppendedPack_ReadsThePackBehindTheExecutable()
    {
        var pack = PackTestData.Zip(("manifest.json", "{}"));
        var path = Path.GetTempFileName();
        try
        {
            var length = new byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(length, pack.Length);
            // The file is laid out as 300 filler bytes standing for the executable, then the pack,
            // then its length as 8 little-endian bytes, then the 8-byte ASCII marker at the very
            // end.
            File.WriteAllBytes(path, [.. new byte[300], .. pack, .. length, .. Encoding.ASCII.GetBytes("DVPACK01")]);

            Assert.Equal(pack, AppendedPack.TryRead(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void AppendedPack_IsNullWithoutTrailerOrWithALengthPastTheFile()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, new byte[64]);
            Assert.Null(AppendedPack.TryRead(path));

            var length = new byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(length, 1000);
            // Here the trailer is well formed but claims 1000 bytes while only 10 precede it, so
            // TryRead must give null instead of reading before the file's start.
            File.WriteAllBytes(path, [.. new byte[10], .. length, .. Encoding.ASCII.GetBytes("DVPACK01")]);
            Assert.Null(AppendedPack.TryRead(path));
            Assert.Null(AppendedPack.TryRead(null));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void BestEffortRun_ReportsTheFailureInsteadOfThrowing()
    {
        var reported = new List<(string Message, Exception Error)>();
        void Handler(string message, Exception error)
        {
            // Filtering on the message keeps failures reported by other code during the test out
            // of the list.
            if (message.Contains("close the test pack")) reported.Add((message, error));
        }

        BestEffort.Failed += Handler;
        try
        {
            BestEffort.Run(() => throw new IOException("locked"), "close the test pack");
        }
        finally
        {
            BestEffort.Failed -= Handler;
        }

        var (message, error) = Assert.Single(reported);
        Assert.Equal("Could not close the test pack", message);
        Assert.IsType<IOException>(error);
    }
}
