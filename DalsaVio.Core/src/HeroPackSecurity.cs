/*
 * Holds the size caps and the checks used when opening `.hero` zip archives and their manifests,
 * with no shared state beyond constants. ValidateArchive looks at the whole archive: entry count,
 * every entry name through IsSafeEntryPath, and a running sum of declared sizes. The declared
 * sizes in an archive can differ from the real data. ReadEntryBounded therefore also counts the
 * bytes it actually decompresses while reading one entry. SanitizeManifest runs after a manifest
 * is loaded: it replaces non-finite or non-positive numbers with defaults, clamps the rest, resets
 * enum values that name no member, and clears frame folders whose path fails the same check.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace DalsaVio.Core.Packs
{
    /// <summary>
    /// Hardening limits and validation helpers for loading .hero archives.
    /// Packs may come from untrusted sources; everything below exists so a malicious
    /// archive cannot escape the pack folder (zip slip), exhaust memory (zip bomb),
    /// or inject odd manifest values.
    /// </summary>
    public static class HeroPackSecurity
    {
        public const int MaxArchiveEntries = 10_000;
        /// <summary>
        /// Size literals are binary megabytes, so 512L * 1024 * 1024 is 536,870,912 bytes; the
        /// signature listing in HeroPackSignature also stops hashing past this total.
        /// </summary>
        public const long MaxTotalUncompressedBytes = 512L * 1024 * 1024; // 512 MB
        public const long MaxManifestBytes = 2L * 1024 * 1024; // 2 MB
        public const long MaxFrameBytes = 16L * 1024 * 1024; // 16 MB
        public const long MaxAudioBytes = 32L * 1024 * 1024; // 32 MB
        public const int MaxSequenceFrames = 3600;
        public const long MaxSequenceTotalFrameBytes = 256L * 1024 * 1024;

        public static bool IsSafeEntryPath(string entryPath)
        {
            if (string.IsNullOrWhiteSpace(entryPath))
            {
                return false;
            }

            if (entryPath.IndexOf('\0') >= 0)
            {
                return false;
            }

            // Backslashes become forward slashes so one set of rules covers both separator styles;
            // for example "..\\a" becomes "../a" and is caught by the segment check.
            var normalized = entryPath.Replace('\\', '/');
            if (normalized.StartsWith("/", StringComparison.Ordinal))
            {
                return false;
            }

            // Any colon is refused, which covers drive-qualified names such as "C:x" as well as
            // colons anywhere else in the name.
            if (normalized.Contains(':', StringComparison.Ordinal))
            {
                return false;
            }

            // Empty segments from doubled slashes are dropped, so "a//b" passes. Only segments
            // that are exactly "." or ".." fail, while a name like "..a" is accepted.
            foreach (var segment in normalized.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment is "." or "..")
                {
                    return false;
                }
            }

            return true;
        }

        public static void ValidateArchive(ZipArchive zip)
        {
            if (zip == null)
            {
                throw new ArgumentNullException(nameof(zip));
            }

            // The count is checked before any entry is visited, so an archive with too many
            // entries fails without walking them.
            if (zip.Entries.Count > MaxArchiveEntries)
            {
                throw new InvalidDataException(
                    $"Pack contains too many entries ({zip.Entries.Count} > {MaxArchiveEntries}).");
            }

            // Sums declared uncompressed lengths and throws at the first entry that pushes the sum
            // over the cap; for example, entries of 300 MB and then 250 MB fail on the second
            // entry at 550 MB.
            long total = 0;
            foreach (var entry in zip.Entries)
            {
                if (!IsSafeEntryPath(entry.FullName))
                {
                    throw new InvalidDataException($"Unsafe archive entry path detected: '{entry.FullName}'.");
                }

                if (entry.Length < 0)
                {
                    throw new InvalidDataException($"Invalid negative entry size in '{entry.FullName}'.");
                }

                total += entry.Length;
                if (total > MaxTotalUncompressedBytes)
                {
                    throw new InvalidDataException(
                        $"Pack uncompressed size exceeds limit ({MaxTotalUncompressedBytes / (1024 * 1024)} MB).");
                }
            }
        }

        /// <summary>
        /// Reads an entire archive entry into memory, enforcing both the declared and the
        /// actual decompressed size so a pack lying about its sizes cannot blow up memory.
        /// </summary>
        public static byte[] ReadEntryBounded(ZipArchiveEntry entry, long maxBytes)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }

            // The path is checked again here, so a caller reading a single entry gets the same
            // rule even without ValidateArchive.
            if (!IsSafeEntryPath(entry.FullName))
            {
                throw new InvalidDataException($"Unsafe archive entry path: '{entry.FullName}'.");
            }

            // The declared length is rejected up front, before any decompression starts.
            if (entry.Length > maxBytes)
            {
                throw new InvalidDataException(
                    $"Entry '{entry.FullName}' exceeds maximum allowed size ({maxBytes} bytes).");
            }

            using var stream = entry.Open();
            // The initial capacity is the declared length, kept between 1024 bytes and the smaller
            // of maxBytes and 4 MB. A declared length of 0 starts at 1024; a declared 10 MB with a
            // 16 MB limit starts at 4 MB. The stream then grows as needed.
            using var ms = new MemoryStream((int)Math.Clamp(entry.Length, 1024, Math.Min(maxBytes, 4L * 1024 * 1024)));
            var buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            // Counts real decompressed bytes, so an entry that declares a small size but inflates
            // larger still throws. The chunk that crosses the limit is never written to the
            // buffer.
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                if (total > maxBytes)
                {
                    throw new InvalidDataException(
                        $"Entry '{entry.FullName}' decompressed beyond maximum allowed size ({maxBytes} bytes).");
                }

                ms.Write(buffer, 0, read);
            }

            return ms.ToArray();
        }

        /// <summary>
        /// Clamps/defaults manifest values that a hostile manifest could set to absurd
        /// or invalid values.
        /// </summary>
        public static void SanitizeManifest(StandaloneManifest manifest)
        {
            // A null manifest is left alone rather than rejected.
            if (manifest == null)
            {
                return;
            }

            // A height that is NaN, infinite, or 0 or below becomes 220. Other heights are clamped
            // to 48..1200, so 5000 becomes 1200 and 10 becomes 48.
            if (double.IsNaN(manifest.CharacterHeight) || double.IsInfinity(manifest.CharacterHeight) || manifest.CharacterHeight <= 0)
            {
                manifest.CharacterHeight = 220;
            }
            else
            {
                manifest.CharacterHeight = Math.Clamp(manifest.CharacterHeight, 48, 1200);
            }

            // The same pattern applies to speed: bad values become 3.2, and the rest are clamped
            // to 0.2..25, so 0.05 becomes 0.2.
            if (double.IsNaN(manifest.WalkingSpeed) || double.IsInfinity(manifest.WalkingSpeed) || manifest.WalkingSpeed <= 0)
            {
                manifest.WalkingSpeed = 3.2;
            }
            else
            {
                manifest.WalkingSpeed = Math.Clamp(manifest.WalkingSpeed, 0.2, 25);
            }

            // Enum.IsDefined catches a number stored in the enum that matches no declared member.
            if (!Enum.IsDefined(manifest.MovementMode))
            {
                manifest.MovementMode = MovementMode.BounceLeftAndRight;
            }

            if (!Enum.IsDefined(manifest.AuraType))
            {
                manifest.AuraType = AuraEffectType.None;
            }

            if (!Enum.IsDefined(manifest.Altitude))
            {
                manifest.Altitude = CharacterAltitude.TaskbarGround;
            }

            manifest.StateTransitions ??= new StateTransitionConfig();

            // With no clip list the method ends here; every top-level field above has already been
            // fixed.
            if (manifest.Clips == null)
            {
                return;
            }

            foreach (var clip in manifest.Clips)
            {
                if (!Enum.IsDefined(clip.Movement))
                {
                    clip.Movement = ClipMovement.WalkAcrossScreen;
                }

                if (!Enum.IsDefined(clip.BehaviorState))
                {
                    clip.BehaviorState = ClipBehaviorState.Auto;
                }

                // A bad frame rate becomes 24; others are clamped to 1..120, so 240 becomes 120.
                if (double.IsNaN(clip.Fps) || double.IsInfinity(clip.Fps) || clip.Fps <= 0)
                {
                    clip.Fps = 24;
                }
                else
                {
                    clip.Fps = Math.Clamp(clip.Fps, 1, 120);
                }

                // FramesSubdir is resolved under the pack folder; an unsafe value would
                // escape it, so clear it.
                if (!string.IsNullOrWhiteSpace(clip.FramesSubdir) && !IsSafeEntryPath(clip.FramesSubdir.TrimEnd('/', '\\')))
                {
                    // Trailing separators are trimmed before the check, so "frames/" is judged
                    // like "frames". Whitespace-only values skip the check and are left as they
                    // are.
                    clip.FramesSubdir = string.Empty;
                }
            }
        }
    }
}
