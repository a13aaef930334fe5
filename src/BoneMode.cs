/// <summary>
/// Three bone selection choices: all, legs, or legs and grouped.
/// </summary>
public enum BoneMode
{
    All,
    Legs,
    LegsAndGrouped
}
