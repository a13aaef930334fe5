/// <summary>
/// Callback type with no parameters and no return value, for optimizer events.
/// </summary>
public delegate void MotionOptimizerBetweenFramesHandler();
