namespace DalsaVio.Launcher.Models;

/// <summary>
/// This file sits under Core/Packs but declares the Launcher.Models namespace; anything using these
/// enums must import that namespace.
/// </summary>
public enum BackgroundMode
{
    AutoDetect,
    TransparentAlpha,
    WhiteStudio,
    GreenScreen,
    BlackStudio,
    CustomColor,
    AiMatting
}

public enum WalkDirection
{
    LeftToRight,
    RightToLeft
}

public enum ReactionAudioStyle
{
    HeroicFanfare,
    PleasantChime,
    CartoonBoing,
    SciFiSpark,
    BattleTaiko
}
