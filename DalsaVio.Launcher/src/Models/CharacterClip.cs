/*
 * Holds one character video clip's bindable state for the launcher: source metadata, the
 * background-removal setup (mode, key colour, sensitivity, blend, feather, despill), framing and
 * timing edits (crop, trim, speed, flip, movement) and processing status. Nearly every notifying
 * setter goes through SetField, which raises PropertyChanged only when the stored value really
 * changes. Setters whose value feeds a computed property also raise that dependent's name, so
 * bound views refresh the derived text, badges and flags. Setting BackgroundMode also moves
 * Sensitivity and Blend to per-mode defaults, and numeric setters clamp their input before storing
 * it.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using DalsaVio.Core.Packs;

namespace DalsaVio.Launcher.Models;

public class CharacterClip : INotifyPropertyChanged
{
    private int _sequenceOrder;
    private BackgroundMode _backgroundMode;
    private ClipMovement _clipMovement;
    private bool _flipHorizontal;
    private bool _hasAlphaChannel;
    private bool _hasAudioTrack;
    private string _audioFilePath;
    private int _width;
    private int _height;

    /// <summary>
    /// Assigned once at construction with no setter, so each instance keeps the Guid it was created
    /// with.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>
    /// These auto-properties, unlike most members here, raise no change notification.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public TimeSpan Duration { get; set; }
    
    public int Width
    {
        get => _width;
        // FormattedResolution is built from both Width and Height, so it is re-announced whenever
        // either one actually changes.
        set { if (SetField(ref _width, value)) OnPropertyChanged(nameof(FormattedResolution)); }
    }

    public int Height
    {
        get => _height;
        set { if (SetField(ref _height, value)) OnPropertyChanged(nameof(FormattedResolution)); }
    }
    /// <summary>
    /// Has no change notification, yet FormattedResolution reads it.
    /// </summary>
    public double Fps { get; set; } = 24.0;
    public string FramesDirectory { get; set; }
    public bool HasAlphaChannel
    {
        get => _hasAlphaChannel;
        // IsNativeAlpha and NeedsChromaSliders both read this flag, so both are re-announced.
        set { if (SetField(ref _hasAlphaChannel, value)) { OnPropertyChanged(nameof(IsNativeAlpha)); OnPropertyChanged(nameof(NeedsChromaSliders)); } }
    }
    
    public bool HasAudioTrack
    {
        get => _hasAudioTrack;
        set => SetField(ref _hasAudioTrack, value);
    }

    public string AudioFilePath
    {
        get => _audioFilePath;
        set => SetField(ref _audioFilePath, value);
    }

    /// <summary>
    /// A source with its own alpha counts as native whatever BackgroundMode says.
    /// </summary>
    public bool IsNativeAlpha => HasAlphaChannel || BackgroundMode == BackgroundMode.TransparentAlpha;
    public bool IsAiMatting => BackgroundMode == BackgroundMode.AiMatting;
    /// <summary>
    /// True only for the colour-key modes on a source without its own alpha; for example,
    /// GreenScreen with HasAlphaChannel false gives true.
    /// </summary>
    public bool NeedsChromaSliders => !IsNativeAlpha && !IsAiMatting;

    public string CodecName { get => _codecName; set => SetField(ref _codecName, value); }
    public string PixelFormat { get => _pixelFormat; set => SetField(ref _pixelFormat, value); }
    
    public int SequenceOrder { get => _sequenceOrder; set => SetField(ref _sequenceOrder, value); }

    public ClipMovement ClipMovement
    {
        get => _clipMovement;
        // Both movement texts come from ClipMovement, so they are re-announced together.
        set { if (SetField(ref _clipMovement, value)) { OnPropertyChanged(nameof(MovementDescription)); OnPropertyChanged(nameof(MovementBadgeText)); } }
    }

    /// <summary>
    /// Any value not listed falls back to the walking text, matching WalkAcrossScreen.
    /// </summary>
    public string MovementDescription => ClipMovement switch
    {
        ClipMovement.WalkAcrossScreen => "🚶 Walks across screen",
        ClipMovement.FlyAcrossSky => "✨ Flying across sky",
        ClipMovement.HoverInPlace => "🌸 Levitating in-place",
        ClipMovement.StayInPlace => "🧍 Grounded in-place (Stationary)",
        _ => "🚶 Walks across screen"
    };

    public string MovementBadgeText => ClipMovement switch
    {
        ClipMovement.WalkAcrossScreen => "👣 Walk",
        ClipMovement.FlyAcrossSky => "🕊️ Fly",
        ClipMovement.HoverInPlace => "🧘 Hover",
        ClipMovement.StayInPlace => "🧍 Stay",
        _ => "👣 Walk"
    };

    public bool FlipHorizontal
    {
        get => _flipHorizontal;
        set { if (SetField(ref _flipHorizontal, value)) { OnPropertyChanged(nameof(PreviewScaleX)); OnPropertyChanged(nameof(FacingDescription)); } }
    }

    /// <summary>
    /// Used as a horizontal scale factor: -1 mirrors the preview and 1 leaves it unchanged.
    /// </summary>
    public double PreviewScaleX => FlipHorizontal ? -1.0 : 1.0;

    public string FacingDescription => FlipHorizontal
        ? "⬅️ Faces Left (Flipped to walk forward)"
        : "➡️ Faces Right (Default)";

    public BackgroundMode BackgroundMode
    {
        get => _backgroundMode;
        set
        {
            // The per-mode defaults apply only on a real change, so reassigning the current mode
            // keeps the user's tuned sliders.
            if (SetField(ref _backgroundMode, value))
            {
                if (value == BackgroundMode.GreenScreen)
                {
                    // Sensitivity outside 0.02–0.15 is reset to 0.05, so 0.20 left over from a
                    // studio mode becomes 0.05 while 0.10 is kept. Blend is always reset. Both go
                    // through their setters, so they raise notifications.
                    if (_sensitivity > 0.15 || _sensitivity < 0.02) Sensitivity = 0.05;
                    Blend = 0.03;
                }
                else if (value == BackgroundMode.WhiteStudio || value == BackgroundMode.BlackStudio)
                {
                    // Only raises a low threshold: 0.05 becomes 0.20, while 0.30 is left alone.
                    if (_sensitivity < 0.1) Sensitivity = 0.20;
                    Blend = 0.04;
                }
                // Every property derived from BackgroundMode is re-announced here, because
                // SetField only raised the mode's own name.
                OnPropertyChanged(nameof(EffectiveHexColor));
                OnPropertyChanged(nameof(IsCustomColor));
                OnPropertyChanged(nameof(IsNativeAlpha));
                OnPropertyChanged(nameof(IsAiMatting));
                OnPropertyChanged(nameof(NeedsChromaSliders));
                OnPropertyChanged(nameof(BackgroundBadgeText));
            }
        }
    }

    /// <summary>
    /// AutoDetect and any unlisted mode share the default badge.
    /// </summary>
    public string BackgroundBadgeText => BackgroundMode switch
    {
        BackgroundMode.AiMatting => "🧠 AI",
        BackgroundMode.TransparentAlpha => "💎 Alpha",
        BackgroundMode.GreenScreen => "🟢 Green",
        BackgroundMode.WhiteStudio => "⚪ White",
        BackgroundMode.BlackStudio => "⚫ Black",
        BackgroundMode.CustomColor => "🎨 Color",
        _ => "🪄 Auto"
    };

    private string _detectedHexColor = "#E7E7E7";
    public string DetectedHexColor { get => _detectedHexColor; set { if (SetField(ref _detectedHexColor, value)) OnPropertyChanged(nameof(EffectiveHexColor)); } }

    private string _customHexColor = "#EBEBEB";
    public string CustomHexColor { get => _customHexColor; set { if (SetField(ref _customHexColor, value)) OnPropertyChanged(nameof(EffectiveHexColor)); } }
    public bool IsCustomColor => BackgroundMode == BackgroundMode.CustomColor;
    
    /// <summary>
    /// Returns a hex colour for the keying modes and a text label for the alpha and AI modes. The
    /// fallbacks differ: a detected "#000000" gives "#00FF00" under AutoDetect but stays "#000000"
    /// under GreenScreen, which only requires a leading '#'.
    /// </summary>
    public string EffectiveHexColor => BackgroundMode switch
    {
        BackgroundMode.TransparentAlpha => "Transparent",
        BackgroundMode.AiMatting => "AI Neural Matting",
        BackgroundMode.AutoDetect => !string.IsNullOrEmpty(DetectedHexColor) && DetectedHexColor != "#000000" ? DetectedHexColor : "#00FF00",
        BackgroundMode.WhiteStudio => "#FFFFFF",
        BackgroundMode.GreenScreen => !string.IsNullOrEmpty(DetectedHexColor) && DetectedHexColor.StartsWith("#") ? DetectedHexColor : "#00FF00",
        BackgroundMode.BlackStudio => "#000000",
        BackgroundMode.CustomColor => CustomHexColor,
        _ => DetectedHexColor
    };

    private double _sensitivity = 0.05;
    public double Sensitivity { get => _sensitivity; set => SetField(ref _sensitivity, value); }

    private double _blend = 0.03;
    public double Blend { get => _blend; set => SetField(ref _blend, value); }

    private bool _enableEdgeDespill = true;
    public bool EnableEdgeDespill { get => _enableEdgeDespill; set => SetField(ref _enableEdgeDespill, value); }

    private double _alphaFeather = 1.0;
    /// <summary>
    /// The comparison in SetField uses the clamped value, so entering 5 stores 3 and later entries
    /// of 4 or more cause no change.
    /// </summary>
    public double AlphaFeather { get => _alphaFeather; set => SetField(ref _alphaFeather, Math.Clamp(value, 0.0, 3.0)); }

    private double _colorVibrance = 1.10;
    /// <summary>
    /// Stored value stays within 0.8–1.5, and ColorProfileName is re-announced because it reads
    /// this field.
    /// </summary>
    public double ColorVibrance { get => _colorVibrance; set { if (SetField(ref _colorVibrance, Math.Clamp(value, 0.8, 1.5))) OnPropertyChanged(nameof(ColorProfileName)); } }
    /// <summary>
    /// The named profiles cover bands rather than exact values. 1.05 falls between the first two
    /// bands and shows "1.05x Custom", and anything below 0.98 is also Custom.
    /// </summary>
    public string ColorProfileName => _colorVibrance switch { >= 0.98 and <= 1.02 => "Natural (1.0x)", >= 1.08 and <= 1.12 => "Studio Enhanced (1.1x)", >= 1.18 => "Ultra Vivid (1.2x+)", _ => $"{_colorVibrance:F2}x Custom" };

    private double _trimStartSeconds;
    /// <summary>
    /// Negative input is stored as 0, so a trim never starts before the clip's start.
    /// </summary>
    public double TrimStartSeconds { get => _trimStartSeconds; set => SetField(ref _trimStartSeconds, Math.Max(0, value)); }

    private double _trimDurationSeconds;
    public double TrimDurationSeconds { get => _trimDurationSeconds; set => SetField(ref _trimDurationSeconds, Math.Max(0, value)); }

    private double _cropBottomPercent;
    /// <summary>
    /// The bottom crop may reach 50%, while the top, left and right crops stop at 35%. Only bottom
    /// and top have display strings to re-announce.
    /// </summary>
    public double CropBottomPercent { get => _cropBottomPercent; set { if (SetField(ref _cropBottomPercent, Math.Clamp(value, 0.0, 0.50))) { OnPropertyChanged(nameof(HasCrop)); OnPropertyChanged(nameof(CropBottomDisplay)); } } }

    private double _cropTopPercent;
    public double CropTopPercent { get => _cropTopPercent; set { if (SetField(ref _cropTopPercent, Math.Clamp(value, 0.0, 0.35))) { OnPropertyChanged(nameof(HasCrop)); OnPropertyChanged(nameof(CropTopDisplay)); } } }

    private double _cropLeftPercent;
    public double CropLeftPercent { get => _cropLeftPercent; set { if (SetField(ref _cropLeftPercent, Math.Clamp(value, 0.0, 0.35))) OnPropertyChanged(nameof(HasCrop)); } }

    private double _cropRightPercent;
    public double CropRightPercent { get => _cropRightPercent; set { if (SetField(ref _cropRightPercent, Math.Clamp(value, 0.0, 0.35))) OnPropertyChanged(nameof(HasCrop)); } }

    /// <summary>
    /// Values at or below 0.001 count as no crop, so near-zero slider residue is ignored.
    /// </summary>
    public bool HasCrop => _cropBottomPercent > 0.001 || _cropTopPercent > 0.001 || _cropLeftPercent > 0.001 || _cropRightPercent > 0.001;
    /// <summary>
    /// Math.Round rounds halves to even, so 0.125 shows "12%" and 0.135 shows "14%".
    /// </summary>
    public string CropBottomDisplay => $"{Math.Round(_cropBottomPercent * 100)}%";
    public string CropTopDisplay => $"{Math.Round(_cropTopPercent * 100)}%";

    private double _speedMultiplier = 1.0;
    /// <summary>
    /// Kept within 0.25x–3x.
    /// </summary>
    public double SpeedMultiplier { get => _speedMultiplier; set => SetField(ref _speedMultiplier, Math.Clamp(value, 0.25, 3.0)); }

    private bool _isProcessing;
    public bool IsProcessing { get => _isProcessing; set => SetField(ref _isProcessing, value); }

    private int _processedFrameCount;
    public int ProcessedFrameCount { get => _processedFrameCount; set => SetField(ref _processedFrameCount, value); }

    private string _statusText = "Ready";
    public string StatusText { get => _statusText; set => SetField(ref _statusText, value); }

    private BitmapSource? _thumbnail;
    public BitmapSource? Thumbnail { get => _thumbnail; set => SetField(ref _thumbnail, value); }
    
    private BitmapSource? _cutoutPreview;
    public BitmapSource? CutoutPreview { get => _cutoutPreview; set => SetField(ref _cutoutPreview, value); }

    /// <summary>
    /// Shows the minutes and seconds components plus tenths; for example, 75.34 seconds shows
    /// "01:15.3".
    /// </summary>
    public string FormattedDuration => Duration.ToString(@"mm\:ss\.f");
    /// <summary>
    /// Falls back in order: probed Width×Height, then the thumbnail's pixel size, then the fps
    /// alone, then an empty string. For example, Width 0, a 640×360 thumbnail and 23.976 fps give
    /// "640x360 @ 24 fps".
    /// </summary>
    public string FormattedResolution => (Width > 0 && Height > 0)
        ? $"{Width}x{Height} @ {Math.Round(Fps, 1)} fps"
        : (Thumbnail != null ? $"{Thumbnail.PixelWidth}x{Thumbnail.PixelHeight} @ {Math.Round(Fps, 1)} fps" : (Fps > 0 ? $"{Math.Round(Fps, 1)} fps" : ""));

    private string _codecName = string.Empty;
    private string _pixelFormat = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses object.Equals, so strings and boxed values compare by value. Returning false lets
        // callers skip their dependent notifications.
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
