/*
 * Checks launcher services that need no window or network. It confirms that generated sounds are
 * well-formed PCM WAV bytes and that the hero library copies the install folder once and
 * afterwards only adds new starters. It also confirms that update manifests and installer
 * signatures pass only under the tested rules, and that a new temp session clears stale stages
 * without removing a running one. The library and temp tests work on real folders under the system
 * temp path and remove what they create.
 */
using System.Buffers.Binary;
using System.Text;
using DalsaVio.Launcher.Models;
using DalsaVio.Launcher.Services;

namespace DalsaVio.Tests;

public class LauncherServiceTests
{
    /// <summary>
    /// Four named effects, plus one poke voice per listed ReactionAudioStyle; the default switch
    /// arm parses those style names back with Enum.Parse.
    /// </summary>
    public static TheoryData<string> Sounds() => new()
    {
        "footstep", "celebration", "landing", "whoosh",
        nameof(ReactionAudioStyle.HeroicFanfare), nameof(ReactionAudioStyle.PleasantChime),
        nameof(ReactionAudioStyle.CartoonBoing), nameof(ReactionAudioStyle.SciFiSpark), nameof(ReactionAudioStyle.BattleTaiko)
    };

    [Theory]
    [MemberData(nameof(Sounds))]
    public void EverySound_IsAPcmWaveWhoseHeaderMatchesItsData(string sound)
    {
        var wav = sound switch
        {
            "footstep" => PcmWavGenerator.GenerateFootstepWav(),
            "celebration" => PcmWavGenerator.GenerateCelebrationFanfareWav(0.5),
            "landing" => PcmWavGenerator.GenerateDropLandingWav(),
            "whoosh" => PcmWavGenerator.GenerateWhooshWav(),
            _ => PcmWavGenerator.GeneratePokeVoiceWav(0.7, Enum.Parse<ReactionAudioStyle>(sound))
        };

        // These are fixed offsets of a 44-byte header. The RIFF size at 4 is the length minus 8,
        // the format tag at 20 is 1 for PCM, and the data size at 40 must cover the rest of the
        // file exactly.
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal(wav.Length - 8, BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(4)));
        Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
        Assert.Equal(1, BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(20)));
        Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
        int dataLength = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(40));
        Assert.True(dataLength > 0);
        Assert.Equal(wav.Length - 44, dataLength);
    }

    [Fact]
    public void ResolveLibrary_CopiesTheInstallFolderOnceAndNeverBringsBackADeletedStarter()
    {
        var root = Directory.CreateTempSubdirectory("dalsavio-library-").FullName;
        // Points AppLog at a file inside the temp root, so the finally block removes the log
        // together with the test folders.
        AppLog.UseLogFile(Path.Combine(root, "test.log"));
        try
        {
            var appDir = Path.Combine(root, "app");
            var install = Directory.CreateDirectory(Path.Combine(appDir, "Characters")).FullName;
            File.WriteAllText(Path.Combine(install, "starter.hero"), "starter");
            File.WriteAllText(Path.Combine(install, "notes.txt"), "personal");
            var library = Path.Combine(root, "user");

            // The first Resolve copies every file of appDir/Characters, not only .hero packs, and
            // leaves the migrated marker in the library.
            Assert.Equal(library, HeroLibraryLocation.Resolve(appDir, library));
            Assert.True(File.Exists(Path.Combine(library, HeroLibraryLocation.MigratedMarkerFile)));
            Assert.True(File.Exists(Path.Combine(library, "starter.hero")));
            Assert.True(File.Exists(Path.Combine(library, "notes.txt")));

            // The user deletes both; the copy is not repeated and the starter stays gone.
            File.Delete(Path.Combine(library, "starter.hero"));
            File.Delete(Path.Combine(library, "notes.txt"));
            HeroLibraryLocation.Resolve(appDir, library);
            Assert.False(File.Exists(Path.Combine(library, "starter.hero")));
            Assert.False(File.Exists(Path.Combine(library, "notes.txt")));

            // A starter new to this build is added once.
            File.WriteAllText(Path.Combine(install, "second.hero"), "second");
            // Only the starter that was absent at the earlier copy arrives, so later calls do not
            // simply copy the whole install folder again.
            HeroLibraryLocation.Resolve(appDir, library);
            Assert.True(File.Exists(Path.Combine(library, "second.hero")));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Theory]
    [InlineData("", "https://studio.example/setup.exe", "Update manifest is missing required SHA-256 checksum.")]
    [InlineData("ab12", "http://studio.example/setup.exe", "Remote update downloads must use HTTPS.")]
    [InlineData("ab12", "http://localhost:5000/api/launcher/download", null)]
    public void ValidateUpdateManifest_NeedsAChecksumAndHttpsOffLoopback(string sha256, string url, string? expectedError)
    {
        // Only Sha256 is filled. An empty checksum fails, plain HTTP to a remote host fails, and a
        // loopback URL may use HTTP.
        var (ok, error) = AutoUpdateService.ValidateUpdateManifest(new LauncherVersionInfo { Sha256 = sha256 }, url);

        Assert.Equal(expectedError is null, ok);
        Assert.Equal(expectedError, error);
    }

    [Fact]
    public void EvaluateInstallerTrust_FailsClosedAndLetsUnsignedLocalThroughOnlyOnLoopback()
    {
        var unsigned = AuthenticodeResult.Fail("The file is not signed.");
        var signed = new AuthenticodeResult(true, "CN=DalsaVio", "DalsaVio", null, null);

        // In order: a signed file checked against the built-in TrustedUpdatePublishers is refused.
        // An unsigned file passes only with the last flag set and a loopback URI. A listed
        // publisher cannot vouch for an unsigned file. A signature matching a listed publisher's
        // name passes.
        Assert.False(AutoUpdateService.EvaluateInstallerTrust(signed, AutoUpdateService.TrustedUpdatePublishers, new Uri("https://studio.example/setup.exe"), false).Ok);
        Assert.True(AutoUpdateService.EvaluateInstallerTrust(unsigned, [], new Uri("http://127.0.0.1:5000/setup.exe"), true).Ok);
        Assert.False(AutoUpdateService.EvaluateInstallerTrust(unsigned, [], new Uri("https://studio.example/setup.exe"), true).Ok);
        Assert.False(AutoUpdateService.EvaluateInstallerTrust(unsigned, [new TrustedPublisher("DalsaVio", null)], new Uri("https://studio.example/setup.exe"), false).Ok);
        Assert.True(AutoUpdateService.EvaluateInstallerTrust(signed, [new TrustedPublisher("DalsaVio", null)], new Uri("https://studio.example/setup.exe"), false).Ok);
    }

    [Fact]
    public void NewSession_LeavesTheFolderOfARunningSessionAlone()
    {
        // A stale export stage is removed last, so once it is gone a session's cleanup is done.
        string StaleStage()
        {
            // The stage is named like an export stage in the shared DalsaVio temp folder and dated
            // two days back, so a new manager treats it as stale.
            var stage = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DalsaVio", $"export_stage_{Guid.NewGuid():N}")).FullName;
            Directory.SetLastWriteTimeUtc(stage, DateTime.UtcNow.AddDays(-2));
            return stage;
        }

        var first = StaleStage();
        using var running = new TempDirectoryManager();
        // Cleanup is not finished when the constructor returns, so the test polls for up to ten
        // seconds.
        Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(first), TimeSpan.FromSeconds(10)));
        // Running for two days without writing straight into its folder.
        Directory.SetLastWriteTimeUtc(running.SessionRoot, DateTime.UtcNow.AddDays(-2));

        var second = StaleStage();
        using var next = new TempDirectoryManager();
        Assert.True(SpinWait.SpinUntil(() => !Directory.Exists(second), TimeSpan.FromSeconds(10)));

        // The running session's root looks two days old, yet the second manager's finished cleanup
        // left it in place, so age alone does not get a session folder removed.
        Assert.True(Directory.Exists(running.SessionRoot));
    }
}
