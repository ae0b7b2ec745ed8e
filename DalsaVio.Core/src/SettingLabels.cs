/*
 * Supplies the fixed text and ranges for the compact settings window: section titles, option
 * labels, slider bounds, preset lists, and two number formatters. Each For overload maps its
 * enum's values onto the label constants. Some labels are shared across enums: FlyAcross serves
 * both ClipMovement.FlyAcrossSky and MovementMode.SkyFlyingGlide, and FloatInPlace serves both
 * HoverInPlace and LevitatingFloat.
 */
using System.Collections.Generic;

namespace DalsaVio.Core.Packs
{
    /// <summary>
    /// Plain-language labels for the compact settings window.
    /// Each <c>For</c> mapping falls back to the raw enum text for values it doesn't know.
    /// </summary>
    public static class SettingLabels
    {
        public const string AltitudeSection = "Where it walks";
        public const string MovementSection = "How it moves";
        public const string AuraSection = "Aura";

        public const string TaskbarGround = "On the taskbar";
        public const string WindowTop = "On top of windows";
        public const string MidScreen = "Middle of screen";
        public const string HighSky = "Top of screen";

        public const string WalkAround = "Walk around";
        public const string FlyAcross = "Fly across the screen";
        public const string FloatInPlace = "Float in place";
        public const string StayInPlace = "Stay in place";

        public const string WalkBackAndForth = "Walk back and forth";
        public const string WalkLeftToRight = "Walk left to right";
        public const string WalkRightToLeft = "Walk right to left";
        public const string RoamAnywhere = "Roam anywhere";
        public const string WalkAlongWindows = "Walk along windows";

        public const string AuraNone = "None";
        public const string AuraDivineGold = "Divine gold";
        public const string AuraFieryAmber = "Fiery amber";
        public const string AuraCosmicCyan = "Cosmic cyan";
        public const string AuraSpiritualLotus = "Spiritual lotus";

        public const string Flip = "Flip the way it faces";
        public const string PinBehindWindows = "Pin behind windows";
        public const string ClickThrough = "Click-through";
        public const string PauseInFullscreen = "Pause in fullscreen apps";
        public const string MuteAllSounds = "Mute all sounds";

        /// <summary>
        /// These slider ranges are narrower than the ranges SanitizeManifest clamps to (height
        /// 48..1200, speed 0.2..25), so a loaded pack can hold values outside them.
        /// </summary>
        public const double HeightMin = 140;
        public const double HeightMax = 450;
        public const double SpeedMin = 0.5;
        public const double SpeedMax = 10.0;

        /// <summary>
        /// The "0" format rounds to a whole number, so 259.6 shows as "260 px". The "0.0" format
        /// keeps one decimal, so 3.27 shows as "3.3x", using the current culture's decimal
        /// separator.
        /// </summary>
        public static string Size(double pixels) => $"{pixels:0} px";
        public static string Speed(double speed) => $"{speed:0.0}x";

        /// <summary>
        /// A value with no case here falls back to ToString, which for a number that names no
        /// member gives its digits.
        /// </summary>
        public static string For(CharacterAltitude altitude) => altitude switch
        {
            CharacterAltitude.TaskbarGround => TaskbarGround,
            CharacterAltitude.WindowTop => WindowTop,
            CharacterAltitude.MidScreen => MidScreen,
            CharacterAltitude.HighSky => HighSky,
            _ => altitude.ToString()
        };

        public static string For(ClipMovement movement) => movement switch
        {
            ClipMovement.WalkAcrossScreen => WalkAround,
            ClipMovement.FlyAcrossSky => FlyAcross,
            ClipMovement.HoverInPlace => FloatInPlace,
            ClipMovement.StayInPlace => StayInPlace,
            _ => movement.ToString()
        };

        public static string For(MovementMode mode) => mode switch
        {
            MovementMode.BounceLeftAndRight => WalkBackAndForth,
            MovementMode.LoopLeftToRight => WalkLeftToRight,
            MovementMode.LoopRightToLeft => WalkRightToLeft,
            MovementMode.SkyFlyingGlide => FlyAcross,
            MovementMode.LevitatingFloat => FloatInPlace,
            MovementMode.FreeRoam => RoamAnywhere,
            MovementMode.WalkOnActiveWindow => WalkAlongWindows,
            _ => mode.ToString()
        };

        public static string For(AuraEffectType aura) => aura switch
        {
            AuraEffectType.None => AuraNone,
            AuraEffectType.DivineGold => AuraDivineGold,
            AuraEffectType.FieryAmber => AuraFieryAmber,
            AuraEffectType.CosmicCyan => AuraCosmicCyan,
            AuraEffectType.SpiritualLotus => AuraSpiritualLotus,
            _ => aura.ToString()
        };

        /// <summary>
        /// Every preset height lies inside HeightMin..HeightMax. The default height of 220 set by
        /// SanitizeManifest matches no preset.
        /// </summary>
        public static readonly IReadOnlyList<(string Label, double Height)> SizePresets =
        [
            ("Small", 180),
            ("Normal", 260),
            ("Large", 340),
            ("Extra large", 420)
        ];

        /// <summary>
        /// Every preset speed lies inside SpeedMin..SpeedMax. The default speed of 3.2 set by
        /// SanitizeManifest matches no preset.
        /// </summary>
        public static readonly IReadOnlyList<(string Label, double Speed)> SpeedPresets =
        [
            ("Slow", 1.5),
            ("Normal", 3.5),
            ("Fast", 6.0),
            ("Very fast", 9.0)
        ];
    }
}
