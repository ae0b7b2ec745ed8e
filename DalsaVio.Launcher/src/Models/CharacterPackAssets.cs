namespace DalsaVio.Launcher.Models;

/// <summary>
/// How a clip's background is taken out: by its own alpha, a keyed colour or AI matting.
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
