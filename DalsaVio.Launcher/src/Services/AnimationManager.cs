namespace DalsaVio.Launcher.Services;

/// <summary>
/// The one sequence of a standalone character runner: App builds the character into it, and an
/// overlay that is not handed a sequence of its own plays it.
/// </summary>
public class AnimationManager : AnimationSequence
{
    public static AnimationManager Instance { get; } = new();
}
