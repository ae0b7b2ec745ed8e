/*
 * Tests the pack-reading chain in Core: decrypting the container, validating archive entries,
 * verifying the ECDSA signature against pinned keys, and reading and sanitizing the manifest. The
 * first test runs those steps in the hub's order on a signed, encrypted pack. The others each
 * check one rule on archives built by PackTestData, including how edited packs and duplicate
 * signature entries are classed. TrustOnly pins just the test's own fresh P-256 key.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using DalsaVio.Core;
using DalsaVio.Core.Packs;

namespace DalsaVio.Tests;

public class PackLoadingTests
{
    [Fact]
    public void SignedEncryptedPack_LoadsTheWayTheHubReadsIt()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The pack is signed first and encrypted second: the signature is an entry inside the zip,
        // so it can be checked only after decryption.
        var signed = HeroPackSignature.SignZipBytes(
            PackTestData.Zip(("manifest.json", PackTestData.TwoClipManifest), ("walk/frame_0001.png", "png")), key);
        var trusted = TrustOnly(key);
        using var file = new MemoryStream(AssetEncryptionService.EncryptToBytes(signed));

        // The order DesktopHeroHub.TryLoadPackFromFile follows.
        Assert.True(AssetEncryptionService.IsEncryptedContainer(file));
        using var zip = new ZipArchive(AssetEncryptionService.DecryptToMemoryStream(file), ZipArchiveMode.Read);
        // Entries are validated before anything is read, and the signature is checked before the
        // manifest is parsed.
        HeroPackSecurity.ValidateArchive(zip);
        Assert.Equal(PackSignatureStatus.Verified, HeroPackSignature.Verify(zip, trusted).Status);
        var manifest = HeroPackManifest.Deserialize(
            HeroPackSecurity.ReadEntryBounded(zip.GetEntry("manifest.json")!, HeroPackSecurity.MaxManifestBytes));
        HeroPackSecurity.SanitizeManifest(manifest!);

        // The manifest's raw numeric enums come through as these members after SanitizeManifest,
        // so values it accepts are left unchanged.
        Assert.Equal("Ember", manifest!.CharacterName);
        Assert.Equal(MovementMode.SkyFlyingGlide, manifest.MovementMode);
        Assert.Equal(AuraEffectType.FieryAmber, manifest.AuraType);
        Assert.Equal(CharacterAltitude.HighSky, manifest.Altitude);
        Assert.Equal(7, manifest.StateTransitions.WalkDurationSeconds);
        Assert.Equal(5, manifest.StateTransitions.AutoSleepAfterMinutes);
        Assert.Collection(manifest.Clips,
            walk => Assert.Equal((ClipMovement.WalkAcrossScreen, ClipBehaviorState.Walk, 30.0, "walk"), (walk.Movement, walk.BehaviorState, walk.Fps, walk.FramesSubdir)),
            rest => Assert.Equal((ClipMovement.StayInPlace, ClipBehaviorState.Idle, "rest.wav"), (rest.Movement, rest.BehaviorState, rest.AudioFile)));
    }

    /// <summary>
    /// A parent step, a rooted path and a drive-relative name must each make ValidateArchive throw,
    /// since each would point outside the pack's folder.
    /// </summary>
    [Theory]
    [InlineData("../x")]
    [InlineData("/x")]
    [InlineData("C:x")]
    public void ValidateArchive_RefusesEntriesThatEscapeThePackFolder(string entryName)
    {
        using var zip = PackTestData.Open(PackTestData.Zip(("manifest.json", "{}"), (entryName, "x")));

        Assert.Throws<InvalidDataException>(() => HeroPackSecurity.ValidateArchive(zip));
    }

    [Fact]
    public void ReadEntryBounded_RefusesAnEntryOverItsLimit()
    {
        using var zip = PackTestData.Open(PackTestData.Zip(("manifest.json", new string('a', 2048))));

        // The 2048-byte entry is twice the 1024-byte limit, and the read must throw rather than
        // return a cut-off manifest.
        Assert.Throws<InvalidDataException>(() => HeroPackSecurity.ReadEntryBounded(zip.Entries[0], 1024));
    }

    [Fact]
    public void SanitizeManifest_ReplacesHostileValuesWithFallbacks()
    {
        var manifest = new StandaloneManifest
        {
            CharacterHeight = double.NaN,
            WalkingSpeed = -3,
            MovementMode = (MovementMode)99,
            AuraType = (AuraEffectType)(-1),
            Altitude = (CharacterAltitude)42,
            StateTransitions = null!,
            Clips = { new StandaloneClipItem { Movement = (ClipMovement)9, BehaviorState = (ClipBehaviorState)9, Fps = double.PositiveInfinity, FramesSubdir = "../../outside" } }
        };

        HeroPackSecurity.SanitizeManifest(manifest);

        // NaN height becomes 220 and negative speed becomes 3.2. Out-of-range enums fall back to
        // BounceLeftAndRight, None and TaskbarGround, and a null StateTransitions is replaced. The
        // clip's bad enums, infinite fps and escaping folder become WalkAcrossScreen, Auto, 24 and
        // an empty subfolder.
        Assert.Equal((220.0, 3.2), (manifest.CharacterHeight, manifest.WalkingSpeed));
        Assert.Equal((MovementMode.BounceLeftAndRight, AuraEffectType.None, CharacterAltitude.TaskbarGround),
            (manifest.MovementMode, manifest.AuraType, manifest.Altitude));
        Assert.NotNull(manifest.StateTransitions);
        var clip = manifest.Clips[0];
        Assert.Equal((ClipMovement.WalkAcrossScreen, ClipBehaviorState.Auto, 24.0, ""), (clip.Movement, clip.BehaviorState, clip.Fps, clip.FramesSubdir));
    }

    [Fact]
    public void Verify_SignedPackFromAnUnpinnedKey_IsUnknownSigner()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var zip = PackTestData.Open(HeroPackSignature.SignZipBytes(PackTestData.Zip(("manifest.json", "{}")), key));

        // Verify is called without the test key pinned, so a correctly signed pack is only
        // UnknownSigner, yet it stays loadable like an unsigned one.
        var result = HeroPackSignature.Verify(zip);

        Assert.Equal(PackSignatureStatus.UnknownSigner, result.Status);
        Assert.True(result.IsLoadable);
    }

    [Fact]
    public void Verify_EntryChangedAfterSigning_IsInvalid()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signed = HeroPackSignature.SignZipBytes(PackTestData.Zip(("manifest.json", "{}")), key);
        // Replacing manifest.json after signing keeps the old signature entry, whose listing no
        // longer matches the new content.
        var tampered = PackTestData.Edit(signed, zip =>
        {
            zip.GetEntry("manifest.json")!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
            writer.Write("""{ "CharacterName": "Other" }""");
        });

        using var reopened = PackTestData.Open(tampered);
        var result = HeroPackSignature.Verify(reopened, TrustOnly(key));

        Assert.Equal(PackSignatureStatus.Invalid, result.Status);
        // Unlike UnknownSigner and Unsigned, Invalid stops the pack from loading.
        Assert.False(result.IsLoadable);
    }

    [Fact]
    public void SignZipBytes_RefusesAFileNameWithALineBreak()
    {
        // Paths and hashes are lines of the signed listing, so such a name could stand for others.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.Throws<InvalidDataException>(() => HeroPackSignature.SignZipBytes(
            PackTestData.Zip(("manifest.json", "{}"), ("walk\nframe_0001.png", "png")), key));
    }

    [Fact]
    public void Verify_UnsignedPack_IsUnsignedAndStillLoadable()
    {
        using var zip = PackTestData.Open(PackTestData.Zip(("manifest.json", "{}")));

        var result = HeroPackSignature.Verify(zip);

        Assert.Equal(PackSignatureStatus.Unsigned, result.Status);
        Assert.True(result.IsLoadable);
    }

    [Fact]
    public void Verify_TwoSignatureEntries_IsInvalid()
    {
        // A really signed pack with a second copy of its own signature under another casing: each
        // copy alone would verify, so only the duplicate rule makes it Invalid.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signed = HeroPackSignature.SignZipBytes(PackTestData.Zip(("manifest.json", "{}")), key);
        // Copies the signature entry under an upper-cased name, so the archive holds two signature
        // entries that differ only by case.
        var doubled = PackTestData.Edit(signed, zip =>
        {
            using var original = zip.GetEntry(HeroPackSignature.SignatureEntryName)!.Open();
            using var copy = zip.CreateEntry(HeroPackSignature.SignatureEntryName.ToUpperInvariant()).Open();
            original.CopyTo(copy);
        });

        using var reopened = PackTestData.Open(doubled);
        Assert.Equal(PackSignatureStatus.Invalid, HeroPackSignature.Verify(reopened, TrustOnly(key)).Status);
    }

    /// <summary>
    /// Builds a map from key id to base64 SubjectPublicKeyInfo holding only this key, the form
    /// Verify takes for pinned signers.
    /// </summary>
    private static Dictionary<string, string> TrustOnly(ECDsa key)
    {
        var spki = key.ExportSubjectPublicKeyInfo();
        return new Dictionary<string, string> { [HeroPackSignature.ComputeKeyId(spki)] = Convert.ToBase64String(spki) };
    }
}
