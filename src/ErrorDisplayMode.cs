/// <summary>
/// Three error display choices: none, pruned best, or current best.
/// </summary>
public enum ErrorDisplayMode
{
    NONE,
    PRUNED_BEST,
    CURRENT_BEST
}
