using System.Text.Json.Serialization;

namespace DalsaVio.Core.Packs;

/// <summary>
/// Manifest schema for standalone character packs.
/// </summary>
public sealed class StandaloneManifest
{
    /// <summary>
    /// Defaults to empty rather than null, so a freshly constructed manifest never holds null here;
    /// a JSON document that carries an explicit null can still set one.
    /// </summary>
    public string CharacterName { get; set; } = "";
    public string PublisherName { get; set; } = "";
    public string PublisherUrl { get; set; } = "";
    public double WalkingSpeed { get; set; } = 120.0;
    public double CharacterHeight { get; set; } = 100.0;
    public MovementMode MovementMode { get; set; } = MovementMode.Walk;
    public AuraEffectType AuraType { get; set; } = AuraEffectType.None;
    public CharacterAltitude Altitude { get; set; } = CharacterAltitude.Ground;

    /// <summary>Automatically hide the character while a fullscreen app is active.</summary>
    public bool AutoPauseFullscreen { get; set; } = true;

    /// <summary>Desktop assistant appearance rhythm. 0 keeps the character visible.</summary>
    public int AppearanceIntervalMinutes { get; set; } = 0;

    /// <summary>Seconds the character remains active when AppearanceIntervalMinutes is non-zero.</summary>
    public int ActiveDurationSeconds { get; set; } = 30;

    /// <summary>When true, walk only on activation and return to idle after walking.</summary>
    public bool WalkOnceAndRest { get; set; } = false;

    /// <summary>State transition configuration for autonomous behavior.</summary>
    public StateTransitionConfig StateTransitions { get; set; } = new();
    /// <summary>
    /// Each clip is listed separately; SequenceOrder holds the ordering value, so position in this
    /// list need not match play order.
    /// </summary>
    public List<StandaloneClipItem> Clips { get; set; } = [];
}

/// <summary>
/// One animation clip inside a pack, with its frames, timing and optional sound.
/// </summary>
public sealed class StandaloneClipItem
{
    public string FileName { get; set; } = "";
    public int SequenceOrder { get; set; } = 0;
    public ClipMovement Movement { get; set; } = ClipMovement.InPlace;
    public ClipBehaviorState BehaviorState { get; set; } = ClipBehaviorState.Short;
    /// <summary>
    /// Time per frame is 1/Fps, so at the default 25 each frame lasts 40 ms and a 50-frame clip
    /// runs 2 seconds.
    /// </summary>
    public double Fps { get; set; } = 25.0;
    public int FrameCount { get; set; } = 0;
    public string FramesSubdir { get; set; } = "";
    public bool FlipHorizontal { get; set; } = false;

    /// <summary>Audio file to play when this clip starts (e.g. "sfx.wav" or "clip_name.wav"). Empty = no audio.</summary>
    public string? AudioFile { get; set; } = "";
}
