/*
 * Builds zip archives as byte arrays from name and content pairs, reopens them for reading, and
 * edits a copy, so pack tests need no files on disk.
 */
using System.IO.Compression;
using System.Text;

namespace DalsaVio.Tests;

/// <summary>Builds small pack archives in memory for the tests.</summary>
internal static class PackTestData
{
    /// <summary>
    /// Manifest JSON with raw numeric enums and two clips, the second with an audio file;
    /// PackLoadingTests checks which members these numbers become.
    /// </summary>
    public const string TwoClipManifest = """
        {
          "CharacterName": "Ember",
          "PublisherName": "Forge",
          "MovementMode": 3,
          "WalkingSpeed": 4.5,
          "CharacterHeight": 300,
          "AuraType": 2,
          "Altitude": 3,
          "StateTransitions": { "WalkDurationSeconds": 7, "AutoSleepAfterMinutes": 5 },
          "Clips": [
            { "FileName": "walk.mp4", "SequenceOrder": 0, "Movement": 0, "BehaviorState": 1, "Fps": 30, "FramesSubdir": "walk" },
            { "FileName": "rest.mp4", "SequenceOrder": 1, "Movement": 3, "BehaviorState": 2, "Fps": 12, "FramesSubdir": "rest", "AudioFile": "rest.wav" }
          ]
        }
        """;

    public static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. The archive is finished only at
        // that dispose, so ToArray runs after the block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, content) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(Encoding.UTF8.GetBytes(content));
            }
        }
        return ms.ToArray();
    }

    public static ZipArchive Open(byte[] zipBytes) => new(new MemoryStream(zipBytes), ZipArchiveMode.Read);

    /// <summary>Edits a copy of the archive, as an attacker would edit a pack after signing.</summary>
    public static byte[] Edit(byte[] zipBytes, Action<ZipArchive> edit)
    {
        using var ms = new MemoryStream();
        ms.Write(zipBytes);
        // Update mode writes its changes into ms on dispose, so the edited bytes are taken only
        // after the using statement ends.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, leaveOpen: true)) edit(zip);
        return ms.ToArray();
    }
}
