/// <summary>
/// Pose target choices numbered 1 to 7 with none zero, so a default-initialised value matches no
/// member.
/// </summary>
public enum PoseTargetMode
{
    End = 1,
    EndCopyStart = 2,
    MidPassingPosition = 3,
    FirstQuarterPassingPosition = 7,
    MirroredEnd = 4,
    LastQuarterPassingPosition = 5,
    LoopMid = 6
}
