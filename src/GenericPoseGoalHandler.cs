/// <summary>
/// Callback type that takes a MotionGoalGenericPose goal and returns nothing.
/// </summary>
public delegate void GenericPoseGoalHandler(MotionGoalGenericPose poseGoal);
