using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalsaVio.Core.Packs
{
    public enum PackSignatureStatus
    {
        /// <summary>Valid signature from a publisher the app trusts.</summary>
        Verified,

        /// <summary>The pack carries no signature.</summary>
        Unsigned,

        /// <summary>Valid signature, but from a publisher the app doesn't know.</summary>
        UnknownSigner,

        /// <summary>Signature present but broken or doesn't match - content was altered.</summary>
        Invalid
    }

    /// <param name="Status">Whether the signature validated.</param>
    /// <param name="KeyId">Short fingerprint of the signing key, for showing a signer and pinning.</param>
    /// <param name="Reason">Why the pack is not verified; otherwise <c>null</c>.</param>
    public sealed record PackVerification(PackSignatureStatus Status, string? KeyId, string? Reason)
    {
        /// <summary>True only when the signer is one the app recognizes.</summary>
        public bool IsVerified => Status == PackSignatureStatus.Verified;

        /// <summary>
        /// False only when the signature is present and broken - the one case that means
        /// someone took a signed pack and changed it. An unsigned pack is still loadable.
        /// </summary>
        public bool IsLoadable => Status != PackSignatureStatus.Invalid;
    }

    /// <summary>
    /// ECDSA signature over a pack's content digests.
    ///
    /// Signing takes two steps:
    /// 1. Hash every file entry of the <c>.hero</c> (skipping the signature itself and
    ///    empty directory entries) into a canonical listing.
    /// 2. Sign the canonical listing bytes with the publisher's P-256 key and write the
    ///    result to <c>dalsavio-signature.json</c>.
    ///
    /// Verifying runs the same computation and checks the signature against keys the
    /// app already trusts, so whoever opens a pack can tell whether it was changed.
    /// </summary>
    public static class HeroPackSignature
    {
        /// <summary>
        /// Compared case-insensitively after slash folding; every match is skipped when hashing and
        /// counted as a signature.
        /// </summary>
        public const string SignatureEntryName = "dalsavio-signature.json";
        public const string Format = "dalsavio-pack-sig-v1";
        public const string Algorithm = "ECDSA-P256-SHA256";

        /// <summary>
        /// The signature JSON is read whole into memory, so it is held far below the general entry
        /// limits.
        /// </summary>
        private const int MaxSignatureFileBytes = 64 * 1024;

        /// <summary>
        /// The pinned publisher keys: key id to SPKI, base64.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> TrustedPublicKeys =
            new Dictionary<string, string>
            {
                ["a4b734b4ee41ecc6"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEKE3mVd2V+3jhtqL/X95ercUAP8+DWkJVOYZxoKf1HNlz2AukXRUcyrvTXGyECsnZTRAnAamKJZm3VEQdc4pLyw=="
            };

        /// <summary>First 16 hex characters of the SHA-256 of the public key.</summary>
        public static string ComputeKeyId(byte[] subjectPublicKeyInfo)
            => Convert.ToHexString(SHA256.HashData(subjectPublicKeyInfo)).Substring(0, 16).ToLowerInvariant();

        /// <summary>
        /// Works on a copy in memory; the returned bytes are the signed archive and the input array
        /// is left as it is.
        /// </summary>
        public static byte[] SignZipBytes(byte[] zipBytes, ECDsa privateKey)
        {
            using var ms = new MemoryStream();
            ms.Write(zipBytes);
            ms.Position = 0;
            SignZipStream(ms, privateKey);
            return ms.ToArray();
        }

        /// <summary>
        /// Rewrites the archive in place, so the file must be writable and seekable.
        /// </summary>
        public static void SignZipFile(string zipPath, ECDsa privateKey)
        {
            using var stream = new FileStream(zipPath, FileMode.Open, FileAccess.ReadWrite);
            SignZipStream(stream, privateKey);
        }

        /// <summary>
        /// Signs the content digests and writes the signature document at the archive root,
        /// replacing any signature already there.
        /// </summary>
        private static void SignZipStream(Stream seekableStream, ECDsa privateKey)
        {
            using var zip = new ZipArchive(seekableStream, ZipArchiveMode.Update, leaveOpen: true);

            // Old signatures are removed first so the listing cannot see them, and so Verify will
            // not find two signature entries.
            foreach (var existing in zip.Entries.Where(e => IsSignatureEntry(e.FullName)).ToList())
            {
                existing.Delete();
            }

            var listing = BuildCanonicalListing(zip, out var error);
            if (error != null)
            {
                throw new InvalidDataException("Cannot sign pack: " + error);
            }

            var publicKey = privateKey.ExportSubjectPublicKeyInfo();
            // The fixed 64-byte r||s form must match the format Verify passes to VerifyData.
            var signature = privateKey.SignData(listing, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

            var document = new SignatureDocument
            {
                Format = Format,
                Algorithm = Algorithm,
                KeyId = ComputeKeyId(publicKey),
                PublicKey = Convert.ToBase64String(publicKey),
                Signature = Convert.ToBase64String(signature)
            };

            using var stream = zip.CreateEntry(SignatureEntryName, CompressionLevel.Optimal).Open();
            document.WriteTo(stream);
        }

        /// <summary>
        /// The order matters: signature format, key decoding and signature math all run before
        /// trust, so a valid pack from an unknown key is reported as UnknownSigner and not as
        /// Invalid.
        /// </summary>
        public static PackVerification Verify(ZipArchive zip, IReadOnlyDictionary<string, string>? trustedKeys = null)
        {
            trustedKeys ??= TrustedPublicKeys;

            var signatureEntries = zip.Entries.Where(e => IsSignatureEntry(e.FullName)).ToList();
            if (signatureEntries.Count == 0)
            {
                return new PackVerification(PackSignatureStatus.Unsigned, null, "This pack is not signed.");
            }

            // More than one signature entry, including a different-case duplicate, is treated as
            // tampering and not resolved by choice.
            if (signatureEntries.Count > 1)
            {
                return Invalid(null, "The pack contains more than one signature.");
            }

            SignatureDocument? document;
            try
            {
                document = SignatureDocument.Parse(HeroPackSecurity.ReadEntryBounded(signatureEntries[0], MaxSignatureFileBytes));
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException)
            {
                return Invalid(null, "The signature file is unreadable.");
            }

            // Format and Algorithm must match exactly; Parse turns missing or non-string fields
            // into "", which fails this check.
            if (document == null
                || document.Format != Format
                || document.Algorithm != Algorithm
                || string.IsNullOrEmpty(document.PublicKey)
                || string.IsNullOrEmpty(document.Signature))
            {
                return Invalid(document?.KeyId, "The signature format is not supported.");
            }

            byte[] publicKey;
            byte[] signature;
            try
            {
                publicKey = Convert.FromBase64String(document.PublicKey);
                signature = Convert.FromBase64String(document.Signature);
            }
            catch (FormatException)
            {
                return Invalid(document.KeyId, "The signature is corrupt.");
            }

            // The key id is computed from the embedded key and the document's KeyId is not used,
            // so a forged KeyId cannot claim a pinned key.
            var keyId = ComputeKeyId(publicKey);
            var listing = BuildCanonicalListing(zip, out var error);
            if (error != null)
            {
                return Invalid(keyId, error);
            }

            bool valid;
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
                // Only 256-bit keys are accepted, which matches the P-256 algorithm named in the
                // document.
                if (ecdsa.KeySize != 256)
                {
                    return Invalid(keyId, "The signing key type is not supported.");
                }

                valid = ecdsa.VerifyData(listing, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            catch (CryptographicException)
            {
                return Invalid(keyId, "The signing key is corrupt.");
            }

            if (!valid)
            {
                return Invalid(keyId, "The pack was modified after it was signed.");
            }

            // A match on the id alone is not enough, because the id is a shortened hash; the full
            // SPKI bytes must also equal the pinned key.
            if (!trustedKeys.TryGetValue(keyId, out var trustedKey)
                || !CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(trustedKey), publicKey))
            {
                return new PackVerification(PackSignatureStatus.UnknownSigner, keyId, "Signed by a publisher this app does not recognize.");
            }

            return new PackVerification(PackSignatureStatus.Verified, keyId, null);
        }

        private static PackVerification Invalid(string? keyId, string reason)
            => new PackVerification(PackSignatureStatus.Invalid, keyId, reason);

        /// <summary>
        /// Callers give raw or already folded paths; folding here makes both forms compare the same
        /// way.
        /// </summary>
        private static bool IsSignatureEntry(string fullName)
            => string.Equals(fullName.Replace('\\', '/'), SignatureEntryName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the bytes that get signed: the format line, then path and hex SHA-256
        /// of every file entry, sorted by path.
        /// </summary>
        private static byte[] BuildCanonicalListing(ZipArchive zip, out string? error)
        {
            error = null;
            var digests = new List<(string Path, string Hash)>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;

            foreach (var entry in zip.Entries)
            {
                var path = entry.FullName.Replace('\\', '/');
                if (IsSignatureEntry(path))
                {
                    continue;
                }

                // Only empty directory markers are skipped; a name ending in '/' that holds data
                // is still hashed.
                if (path.EndsWith('/') && entry.Length == 0)
                {
                    continue;
                }

                // The listing separates paths and hashes with line breaks, so a path holding one
                // could stand for other entries' lines; such a name is refused.
                if (path.Contains('\n'))
                {
                    error = "The pack contains a file name with a line break.";
                    return Array.Empty<byte>();
                }

                // Duplicates are found case-insensitively so two entries that would extract to the
                // same file on a case-insensitive disk cannot differ in content.
                if (!seen.Add(path))
                {
                    error = $"The pack contains the file '{path}' more than once.";
                    return Array.Empty<byte>();
                }

                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                using (var stream = entry.Open())
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Counts actual decompressed bytes across all entries, so false declared
                        // sizes cannot make hashing run without end.
                        total += read;
                        if (total > HeroPackSecurity.MaxTotalUncompressedBytes)
                        {
                            error = "The pack is too large to verify.";
                            return Array.Empty<byte>();
                        }

                        hasher.AppendData(buffer, 0, read);
                    }
                }

                digests.Add((path, Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant()));
            }

            var builder = new StringBuilder(Format).Append('\n');
            // Ordinal sort makes the listing independent of the order entries appear in the
            // archive, so rewriting an archive keeps the signature valid.
            foreach (var (digestPath, digestHash) in digests.OrderBy(d => d.Path, StringComparer.Ordinal))
            {
                // Paths hold no '\n' (refused above), so each path and hash line stays in its place.
                builder.Append(digestPath).Append('\n').Append(digestHash).Append('\n');
            }

            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        /// <summary>
        /// The signature file stored at the archive root.
        /// </summary>
        private sealed class SignatureDocument
        {
            public string Format { get; set; } = string.Empty;
            public string Algorithm { get; set; } = string.Empty;
            public string KeyId { get; set; } = string.Empty;
            public string PublicKey { get; set; } = string.Empty;
            public string Signature { get; set; } = string.Empty;

            public void WriteTo(Stream stream)
            {
                using var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
                json.WriteStartObject();
                json.WriteString("Format", Format);
                json.WriteString("Algorithm", Algorithm);
                json.WriteString("KeyId", KeyId);
                json.WriteString("PublicKey", PublicKey);
                json.WriteString("Signature", Signature);
                json.WriteEndObject();
            }

            /// <summary>Parses the document, reading its string fields by name.</summary>
            public static SignatureDocument? Parse(byte[] utf8Json)
            {
                // Lookups use exact property names, matching those that WriteTo writes.
                using var doc = JsonDocument.Parse(utf8Json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                string Get(string name)
                    => doc.RootElement.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String
                        ? prop.GetString() ?? ""
                        : "";

                return new SignatureDocument
                {
                    Format = Get(nameof(Format)),
                    Algorithm = Get(nameof(Algorithm)),
                    KeyId = Get(nameof(KeyId)),
                    PublicKey = Get(nameof(PublicKey)),
                    Signature = Get(nameof(Signature))
                };
            }
        }
    }
}
