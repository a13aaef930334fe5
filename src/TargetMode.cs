/// <summary>
/// Three target choices: angles, positions, or both angles and positions.
/// </summary>
public enum TargetMode
{
    Angles, 
    Positions,
    AnglesAndPositions
};
