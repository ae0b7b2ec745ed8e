using System.Collections.Generic;

namespace DalsaVio.Core.Packs;

/// <summary>
/// Manifest schema for standalone character packs: everything a pack configures for one character.
/// </summary>
public class StandaloneManifest
{
    public string CharacterName { get; set; } = "DesktopCharacter";
    public string PublisherName { get; set; } = "Creator Studio";
    public string PublisherUrl { get; set; } = "";

    public MovementMode MovementMode { get; set; } = MovementMode.BounceLeftAndRight;
    /// <summary>
    /// Speed at which the character walks or flies.
    /// </summary>
    public double WalkingSpeed { get; set; } = 3.5;
    /// <summary>
    /// The default 280 differs from the 220 that SanitizeManifest puts in place of an invalid
    /// height.
    /// </summary>
    public double CharacterHeight { get; set; } = 280;
    public AuraEffectType AuraType { get; set; } = AuraEffectType.None;
    /// <summary>Automatically hide the character while a fullscreen app is active.</summary>
    public bool AutoPauseFullscreen { get; set; } = true;

    /// <summary>Where on screen the character moves.</summary>
    public CharacterAltitude Altitude { get; set; } = CharacterAltitude.TaskbarGround;
    /// <summary>Seconds the character remains active when AppearanceIntervalMinutes is non-zero.</summary>
    public int ActiveDurationSeconds { get; set; } = 30;
    /// <summary>
    /// Desktop assistant appearance rhythm. 0 keeps the character visible. Zero unless the pack
    /// sets it; SanitizeManifest does not range-check it or ActiveDurationSeconds.
    /// </summary>
    public int AppearanceIntervalMinutes { get; set; }
    /// <summary>When true, walk only on activation and return to idle after walking.</summary>
    public bool WalkOnceAndRest { get; set; }

    /// <summary>State transition configuration for autonomous behavior.</summary>
    public StateTransitionConfig StateTransitions { get; set; } = new();
    /// <summary>
    /// Each clip is listed separately; SequenceOrder holds the ordering value, so position in this
    /// list need not match play order. Deserialized JSON can set this to null; SanitizeManifest
    /// allows for that and skips clip checks.
    /// </summary>
    public List<StandaloneClipItem> Clips { get; set; } = new();
}

/// <summary>One sequence folder inside a pack (frames directory + behavior tuning).</summary>
public class StandaloneClipItem
{
    public string FileName { get; set; } = string.Empty;
    public int SequenceOrder { get; set; }
    public ClipMovement Movement { get; set; } = ClipMovement.WalkAcrossScreen;
    public ClipBehaviorState BehaviorState { get; set; } = ClipBehaviorState.Auto;
    /// <summary>
    /// Time per frame is 1/Fps, so at the default 24 each frame lasts about 42 ms and a 48-frame
    /// clip runs 2 seconds.
    /// </summary>
    public double Fps { get; set; } = 24;
    public int FrameCount { get; set; }
    public bool FlipHorizontal { get; set; }
    /// <summary>
    /// Relative path under the pack folder; SanitizeManifest clears it when it fails
    /// IsSafeEntryPath.
    /// </summary>
    public string FramesSubdir { get; set; } = string.Empty;
    /// <summary>Optional per-clip audio cue to play when this clip starts (e.g. "sfx.wav"). Null or empty = no audio.</summary>
    public string? AudioFile { get; set; }
}

/// <summary>Where a character's poses are drawn: on the floor or up in the air.</summary>
public enum CharacterAltitude
{
    /// <summary>On the floor, just above the taskbar.</summary>
    TaskbarGround,
    /// <summary>Standing on top of the active window.</summary>
    WindowTop,
    /// <summary>Floating in the middle of the screen.</summary>
    MidScreen,
    /// <summary>Up in the sky, near the top of the screen.</summary>
    HighSky
}

/// <summary>
/// Stored values are checked with Enum.IsDefined, so reordering or renumbering members changes
/// how existing manifests are read.
/// </summary>
public enum AuraEffectType
{
    None,
    DivineGold,
    FieryAmber,
    CosmicCyan,
    SpiritualLotus
}

public enum MovementMode
{
    BounceLeftAndRight,
    LoopLeftToRight,
    LoopRightToLeft,
    SkyFlyingGlide,
    LevitatingFloat,
    FreeRoam,
    WalkOnActiveWindow
}

public enum ClipMovement
{
    WalkAcrossScreen,
    FlyAcrossSky,
    HoverInPlace,
    StayInPlace
}

/// <summary>
/// Which visual state a clip belongs to. <see cref="Auto"/> lets it be chosen
/// automatically; an explicit value overrides that.
/// </summary>
public enum ClipBehaviorState
{
    Auto,
    Walk,
    Idle,
    Reaction,
    Sleep
}

/// <summary>
/// How visual states flow into one another over time.
/// </summary>
public class StateTransitionConfig
{
    public double WalkDurationSeconds { get; set; } = 10;
    public double IdleDurationSeconds { get; set; } = 4;
    public bool ReturnToWalkAfterReaction { get; set; } = true;
    /// <summary>
    /// Zero by default; no sanitizing step clamps these values.
    /// </summary>
    public int AutoSleepAfterMinutes { get; set; }
}
