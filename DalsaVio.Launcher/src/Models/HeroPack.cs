/*
 * Bindable model for one installed character pack. It holds the pack's manifest together with
 * per-user overrides for altitude, motion, speed, height, flip and aura, plus schedule settings
 * and the signature result. Each Effective* value is the override when one is set and the manifest
 * value otherwise. Setters that change live behaviour also push the new value into ActiveOverlay
 * when an overlay is attached. Display strings are computed on every read, so each setter raises
 * PropertyChanged for every string that depends on its field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using DalsaVio.Core.Packs;

namespace DalsaVio.Launcher.Models;

/// <summary>
/// Drives the schedule strings below: AlwaysOn, VisitorInterval and ScheduledHours each get their
/// own text, and Disabled falls through to "MANUAL" and "Only when you start it".
/// </summary>
public enum HeroScheduleMode
{
    AlwaysOn,
    /// <summary>
    /// Uses IntervalMinutes and ActiveDurationSeconds, whereas ScheduledHours uses StartHour and
    /// EndHour.
    /// </summary>
    VisitorInterval,
    ScheduledHours,
    Disabled
}

/// <summary>
/// Computed properties have no backing field, so a binding refreshes them only when some setter
/// names them in OnPropertyChanged. A new derived property must be added to every setter it reads
/// from.
/// </summary>
public class HeroPack : INotifyPropertyChanged
{
    private bool _isActive = false;
    /// <summary>
    /// Set to a new 32-hex-digit GUID without hyphens ("N" format) on each construction. Plain
    /// auto-properties like this one raise no change notification.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Character";
    public string FilePath { get; set; } = string.Empty;
    public StandaloneManifest Manifest { get; set; } = new StandaloneManifest();
    public List<BitmapSource> PreviewFrames { get; set; } = new();
    
    public bool UserManuallyDismissed { get; set; } = false;

    public BitmapSource? Thumbnail { get; set; }

    /// <summary>
    /// Starts as Unsigned, so IsSignatureVerified stays false until a verification result is
    /// assigned.
    /// </summary>
    private PackVerification _signature = new PackVerification(PackSignatureStatus.Unsigned, null, "This pack is not signed.");

    /// <summary>
    /// Raises a notification for each of the four values derived from the signature, because none
    /// of them has its own setter.
    /// </summary>
    public PackVerification Signature
    {
        get => _signature;
        set
        {
            _signature = value;
            OnPropertyChanged(nameof(Signature));
            OnPropertyChanged(nameof(IsSignatureVerified));
            OnPropertyChanged(nameof(SignatureBadge));
            OnPropertyChanged(nameof(SignatureTooltip));
            OnPropertyChanged(nameof(SignatureNote));
        }
    }

    public bool IsSignatureVerified => _signature.IsVerified;

    public string SignatureBadge => _signature.IsVerified ? "Verified" : "Unknown maker";

    public string SignatureNote => _signature.IsVerified
        ? string.Empty
        : "DalsaVio can't confirm who made this hero. Keep it only if you trust where you got it.";

    /// <summary>
    /// The unverified text puts the verification Reason first and then adds the fixed sentence.
    /// </summary>
    public string SignatureTooltip => _signature.IsVerified
        ? "Signed by DalsaVio. Its files haven't changed since it was made."
        : $"{_signature.Reason} It can still be used, but DalsaVio can't confirm who made it.";

    public DateTime LastActiveTime { get; set; } = DateTime.MinValue;
    public DateTime NextScheduledTime { get; set; } = DateTime.MinValue;

    /// <summary>
    /// The equality guard means that setting the current value raises no notifications. A change
    /// also refreshes StatusDescription and ActionLabel.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive != value)
            {
                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
                OnPropertyChanged(nameof(StatusDescription));
                OnPropertyChanged(nameof(ActionLabel));
            }
        }
    }

    /// <summary>
    /// Null when no overlay is attached. Every setter below calls it through ?. or a null check, so
    /// settings can change with no overlay and only the stored value is updated.
    /// </summary>
    private DalsaVio.Launcher.Views.DesktopCharacterOverlay? _activeOverlay;
    public DalsaVio.Launcher.Views.DesktopCharacterOverlay? ActiveOverlay
    {
        get => _activeOverlay;
        set
        {
            _activeOverlay = value;
            OnPropertyChanged(nameof(ActiveOverlay));
        }
    }

    /// <summary>
    /// A new pack starts Disabled, which ScheduleBadge shows as "MANUAL".
    /// </summary>
    private HeroScheduleMode _scheduleMode = HeroScheduleMode.Disabled;
    public HeroScheduleMode ScheduleMode
    {
        get => _scheduleMode;
        set
        {
            if (_scheduleMode != value)
            {
                _scheduleMode = value;
                OnPropertyChanged(nameof(ScheduleMode));
                OnPropertyChanged(nameof(ScheduleDescription));
                OnPropertyChanged(nameof(ScheduleBadge));
                OnPropertyChanged(nameof(StatusDescription));
            }
        }
    }

    private int _intervalMinutes = 20;
    public int IntervalMinutes
    {
        get => _intervalMinutes;
        set
        {
            // Values below 1 are raised to 1, so 0 or -5 both store 1. There is no equality guard,
            // so every assignment raises notifications.
            _intervalMinutes = Math.Max(1, value);
            OnPropertyChanged(nameof(IntervalMinutes));
            OnPropertyChanged(nameof(ScheduleDescription));
            OnPropertyChanged(nameof(ScheduleBadge));
        }
    }

    private int _activeDurationSeconds = 45;
    public int ActiveDurationSeconds
    {
        get => _activeDurationSeconds;
        set
        {
            // Clamped to 10–600 seconds, so 5 stores 10 and 900 stores 600. The clamped value is
            // also sent to a live overlay.
            _activeDurationSeconds = Math.Clamp(value, 10, 600);
            ActiveOverlay?.SetActiveDurationSeconds(_activeDurationSeconds);
            OnPropertyChanged(nameof(ActiveDurationSeconds));
            OnPropertyChanged(nameof(ScheduleDescription));
        }
    }

    private int _startHour = 9;
    public int StartHour
    {
        get => _startHour;
        set
        {
            // Clamped to 0–23. Nothing orders StartHour against EndHour, so a start of 22 and an
            // end of 6 are both stored as given.
            _startHour = Math.Clamp(value, 0, 23);
            OnPropertyChanged(nameof(StartHour));
            OnPropertyChanged(nameof(ScheduleDescription));
            OnPropertyChanged(nameof(ScheduleBadge));
        }
    }

    private int _endHour = 17;
    public int EndHour
    {
        get => _endHour;
        set
        {
            _endHour = Math.Clamp(value, 0, 23);
            OnPropertyChanged(nameof(EndHour));
            OnPropertyChanged(nameof(ScheduleDescription));
            OnPropertyChanged(nameof(ScheduleBadge));
        }
    }

    /// <summary>
    /// Each falls back to the manifest when no override is set. Motion uses the first clip's
    /// Movement, or StayInPlace when the manifest has no clips.
    /// </summary>
    public CharacterAltitude EffectiveAltitude => _altitudeOverride ?? Manifest.Altitude;
    public double EffectiveSpeed => _speedOverride ?? Manifest.WalkingSpeed;
    public double EffectiveHeight => _heightOverride ?? Manifest.CharacterHeight;
    public ClipMovement EffectiveMotion => _motionOverride ?? (Manifest.Clips.Count > 0 ? Manifest.Clips[0].Movement : ClipMovement.StayInPlace);
    public AuraEffectType EffectiveAura => _auraOverride ?? Manifest.AuraType;

    private AuraEffectType? _auraOverride = null;
    public AuraEffectType? AuraOverride
    {
        get => _auraOverride;
        set
        {
            // Assigning null clears the override, and the overlay then gets the manifest's aura
            // again.
            _auraOverride = value;
            ActiveOverlay?.ApplyAuraEffect(EffectiveAura);
            OnPropertyChanged(nameof(AuraOverride));
            OnPropertyChanged(nameof(EffectiveAura));
        }
    }

    private bool _pinBehindWindows = false;
    public bool PinBehindWindows
    {
        get => _pinBehindWindows;
        set
        {
            if (_pinBehindWindows != value)
            {
                _pinBehindWindows = value;
                ActiveOverlay?.SetPinBehindWindows(value);
                OnPropertyChanged(nameof(PinBehindWindows));
            }
        }
    }

    /// <summary>
    /// The override is nullable, so until the first assignment the getter reflects
    /// Manifest.AutoPauseFullscreen. Any assignment, even one equal to the manifest value, stores
    /// an override, because null never equals a bool.
    /// </summary>
    private bool? _pauseInFullscreenOverride = null;
    public bool PauseInFullscreen
    {
        get => _pauseInFullscreenOverride ?? Manifest.AutoPauseFullscreen;
        set
        {
            if (_pauseInFullscreenOverride != value)
            {
                _pauseInFullscreenOverride = value;
                ActiveOverlay?.SetAutoPauseFullscreen(value);
                OnPropertyChanged(nameof(PauseInFullscreen));
            }
        }
    }

    private bool _clickThrough = false;
    public bool ClickThrough
    {
        get => _clickThrough;
        set
        {
            if (_clickThrough != value)
            {
                _clickThrough = value;
                ActiveOverlay?.SetClickThrough(value);
                OnPropertyChanged(nameof(ClickThrough));
            }
        }
    }

    /// <summary>
    /// Clears the fields directly instead of going through the setters. This avoids one overlay
    /// call per property, then applies everything once and notifies once. Pin and click-through go
    /// back to false, not to a manifest value.
    /// </summary>
    public void ResetOverridesToDefaults()
    {
        // altitude
        _altitudeOverride = null;
        // motion
        _motionOverride = null;
        // speed
        _speedOverride = null;
        // height
        _heightOverride = null;
        // flip
        _flipHorizontalOverride = null;
        // aura
        _auraOverride = null;
        // pin
        _pinBehindWindows = false;
        // click-through
        _clickThrough = false;
        // pause in fullscreen
        _pauseInFullscreenOverride = null;
        
        // apply against active overlay
        if (ActiveOverlay != null)
        {
            bool packNaturallyFlipsH = Manifest.Clips.Count > 0 && Manifest.Clips[0].FlipHorizontal;
            // After a reset, the effective flip equals the clip's own flip, so the XOR is false
            // and the overlay shows the clip's natural facing.
            ActiveOverlay.InvertFacing = EffectiveFlipHorizontal ^ packNaturallyFlipsH;
            ActiveOverlay.SetMovementArchetype(EffectiveMotion);
            ActiveOverlay.PositionAtAltitude(EffectiveAltitude);
            ActiveOverlay.SetSpeed(EffectiveSpeed);
            ActiveOverlay.SetCharacterHeight(EffectiveHeight);
            ActiveOverlay.ApplyAuraEffect(EffectiveAura);
            ActiveOverlay.SetPinBehindWindows(false);
            ActiveOverlay.SetClickThrough(false);
            // Now reads the manifest value, because the override was just cleared.
            ActiveOverlay.SetAutoPauseFullscreen(PauseInFullscreen);
        }

        // Includes the wrapper names CharacterHeight, WalkingSpeed and FlipHorizontal, since
        // bindings may target those instead of the override properties.
        OnPropertyChanged(nameof(AltitudeOverride));
        OnPropertyChanged(nameof(EffectiveAltitude));
        OnPropertyChanged(nameof(AltitudeBadge));
        
        OnPropertyChanged(nameof(MotionOverride));
        OnPropertyChanged(nameof(EffectiveMotion));
        OnPropertyChanged(nameof(EffectiveMovementMode));
        
        OnPropertyChanged(nameof(SpeedOverride));
        OnPropertyChanged(nameof(EffectiveSpeed));
        OnPropertyChanged(nameof(WalkingSpeed));
        
        OnPropertyChanged(nameof(HeightOverride));
        OnPropertyChanged(nameof(EffectiveHeight));
        OnPropertyChanged(nameof(CharacterHeight));
        
        OnPropertyChanged(nameof(FlipHorizontal));
        OnPropertyChanged(nameof(EffectiveFlipHorizontal));
        
        OnPropertyChanged(nameof(AuraOverride));
        OnPropertyChanged(nameof(EffectiveAura));
        
        OnPropertyChanged(nameof(PinBehindWindows));
        OnPropertyChanged(nameof(ClickThrough));
        OnPropertyChanged(nameof(PauseInFullscreen));
    }

    public MovementMode EffectiveMovementMode
    {
        get
        {
            // Walking motion always gives BounceLeftAndRight and flying motion gives
            // SkyFlyingGlide. For any other motion the manifest mode is used, but those two
            // travelling modes are replaced by LevitatingFloat. For example, StayInPlace with a
            // manifest mode of BounceLeftAndRight gives LevitatingFloat.
            return EffectiveMotion switch
            {
                ClipMovement.WalkAcrossScreen => MovementMode.BounceLeftAndRight,
                ClipMovement.FlyAcrossSky => MovementMode.SkyFlyingGlide,
                _ => Manifest.MovementMode is MovementMode.BounceLeftAndRight or MovementMode.SkyFlyingGlide ? MovementMode.LevitatingFloat : Manifest.MovementMode
            };
        }
    }

    private ClipMovement? _motionOverride = null;
    public ClipMovement? MotionOverride
    {
        get => _motionOverride;
        set
        {
            _motionOverride = value;
            // The overlay receives the motion, not EffectiveMovementMode, although the mode is
            // also announced for bindings.
            ActiveOverlay?.SetMovementArchetype(EffectiveMotion);
            OnPropertyChanged(nameof(MotionOverride));
            OnPropertyChanged(nameof(EffectiveMotion));
            OnPropertyChanged(nameof(EffectiveMovementMode));
        }
    }

    private bool? _flipHorizontalOverride = null;
    public bool EffectiveFlipHorizontal => _flipHorizontalOverride ?? (Manifest.Clips.Count > 0 && Manifest.Clips[0].FlipHorizontal);
    public bool FlipHorizontal
    {
        get => EffectiveFlipHorizontal;
        set
        {
            _flipHorizontalOverride = value;
            if (ActiveOverlay != null)
            {
                // XOR runtime flip flag directly against the clip baseline.
                bool packNaturallyFlipsH = Manifest.Clips.Count > 0 && Manifest.Clips[0].FlipHorizontal;
                // InvertFacing is true only when the requested flip differs from the clip's own.
                // For example, a clip flipped by default gives true when the user asks for false,
                // and false when the user asks for true.
                ActiveOverlay.InvertFacing = value ^ packNaturallyFlipsH;
            }
            OnPropertyChanged(nameof(FlipHorizontal));
            OnPropertyChanged(nameof(EffectiveFlipHorizontal));
        }
    }

    private CharacterAltitude? _altitudeOverride = null;
    public CharacterAltitude? AltitudeOverride
    {
        get => _altitudeOverride;
        set
        {
            _altitudeOverride = value;
            ActiveOverlay?.PositionAtAltitude(EffectiveAltitude);
            OnPropertyChanged(nameof(AltitudeOverride));
            OnPropertyChanged(nameof(EffectiveAltitude));
            OnPropertyChanged(nameof(AltitudeBadge));
        }
    }

    /// <summary>
    /// Unlike WalkingSpeed, this setter neither clamps the value nor calls the overlay, so the new
    /// value reaches a running overlay only through WalkingSpeed or a reset.
    /// </summary>
    private double? _speedOverride = null;
    public double? SpeedOverride
    {
        get => _speedOverride;
        set
        {
            _speedOverride = value;
            OnPropertyChanged(nameof(SpeedOverride));
            OnPropertyChanged(nameof(EffectiveSpeed));
            OnPropertyChanged(nameof(WalkingSpeed));
        }
    }

    private double? _heightOverride = null;
    public double? HeightOverride
    {
        get => _heightOverride;
        set
        {
            _heightOverride = value;
            OnPropertyChanged(nameof(HeightOverride));
            OnPropertyChanged(nameof(EffectiveHeight));
            OnPropertyChanged(nameof(CharacterHeight));
        }
    }

    /// <summary>
    /// Reading returns the effective height, so the manifest value shows until the first
    /// assignment. Any assignment is clamped to the SettingLabels height range, stored as an
    /// override and sent to the overlay.
    /// </summary>
    public double CharacterHeight
    {
        get => EffectiveHeight;
        set
        {
            var clamped = Math.Clamp(value, SettingLabels.HeightMin, SettingLabels.HeightMax);
            _heightOverride = clamped;
            ActiveOverlay?.SetCharacterHeight(clamped);
            OnPropertyChanged(nameof(CharacterHeight));
            OnPropertyChanged(nameof(HeightOverride));
            OnPropertyChanged(nameof(EffectiveHeight));
        }
    }

    /// <summary>
    /// Works the same way as CharacterHeight, but uses the SettingLabels speed range and calls
    /// SetSpeed.
    /// </summary>
    public double WalkingSpeed
    {
        get => EffectiveSpeed;
        set
        {
            var clamped = Math.Clamp(value, SettingLabels.SpeedMin, SettingLabels.SpeedMax);
            _speedOverride = clamped;
            ActiveOverlay?.SetSpeed(clamped);
            OnPropertyChanged(nameof(WalkingSpeed));
            OnPropertyChanged(nameof(SpeedOverride));
            OnPropertyChanged(nameof(EffectiveSpeed));
        }
    }

    /// <summary>
    /// D2 pads single-digit hours; for example, the defaults 9 and 17 give "Out daily from 09:00 to
    /// 17:00".
    /// </summary>
    public string ScheduleDescription => ScheduleMode switch
    {
        HeroScheduleMode.AlwaysOn => "Always on your desktop",
        HeroScheduleMode.VisitorInterval => $"Drops by every {IntervalMinutes} min for {ActiveDurationSeconds} s",
        HeroScheduleMode.ScheduledHours => $"Out daily from {StartHour:D2}:00 to {EndHour:D2}:00",
        _ => "Only when you start it"
    };

    public string StatusDescription
    {
        get
        {
            // An active hero reads "On your desktop" whatever its schedule. An inactive AlwaysOn
            // or Disabled hero reads "Off".
            if (IsActive)
                return "On your desktop";
            if (ScheduleMode == HeroScheduleMode.VisitorInterval)
                return "Resting between visits";
            if (ScheduleMode == HeroScheduleMode.ScheduledHours)
                return "Resting until its hours";
            return "Off";
        }
    }

    public string ActionLabel => IsActive ? "Put Away" : "Show Now";

    private bool _isSelected = false;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    /// <summary>
    /// Takes the first character, upper-cased with invariant culture, so a leading space gives a
    /// space. An empty or whitespace-only name falls back to the sword symbol.
    /// </summary>
    public string Initials => !string.IsNullOrWhiteSpace(Name) ? Name.Substring(0, 1).ToUpperInvariant() : "⚔";

    /// <summary>
    /// Any value outside the four listed falls back to "Floor".
    /// </summary>
    public string AltitudeBadge => EffectiveAltitude switch
    {
        CharacterAltitude.TaskbarGround => "Floor",
        CharacterAltitude.WindowTop => "Window",
        CharacterAltitude.MidScreen => "Float",
        CharacterAltitude.HighSky => "Sky",
        _ => "Floor"
    };

    /// <summary>
    /// With the defaults this gives "EVERY 20 MIN" or "09-17 DAILY".
    /// </summary>
    public string ScheduleBadge => ScheduleMode switch
    {
        HeroScheduleMode.AlwaysOn => "ALL DAY",
        HeroScheduleMode.VisitorInterval => $"EVERY {IntervalMinutes} MIN",
        HeroScheduleMode.ScheduledHours => $"{StartHour:D2}-{EndHour:D2} DAILY",
        _ => "MANUAL"
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Each call here passes nameof explicitly, because most notifications name a property other
    /// than the caller. CallerMemberName applies only when the name is omitted.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
