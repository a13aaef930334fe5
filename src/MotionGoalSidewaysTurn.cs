/*
 * Penalizes bone boneId when its turned x axis keeps a component along world x, pushing that axis
 * toward ±z in the horizontal plane. updateOutputs averages the squared x over the last frame or
 * over all frames, and updateTargets sets the target to 0.
 */
using RennoVex;
using UnityEngine;

public class MotionGoalSidewaysTurn : MotionGoal
{
  public int boneId;
  public bool onlyLastFrame = true;

  private void Awake()
  {
    nTargets = 1;
    targets = new float[nTargets];
    outputVariables = new float[nTargets];
    targetStdevs = new float[nTargets];
  }

  public override void updateOutputs(Rig rig, ResultFrame[] frames, int nFrames)
  {
    if (frames.Length == 0 || !active)
    {
      errorDisplayStdev = errorDisplay = outputVariables[0] = 0;
      return;
    }

    float err = 0;

    Vector3 targetOrientation = new Vector3(1, 0, 0);

    int firstIndex = onlyLastFrame ? nFrames - 1 : 0;

    for (int i = firstIndex; i < nFrames; i++)
    {
      ResultFrame resultFrame = frames[i];
      // Example: a 90-degree turn about y from the default rotation maps x to ±z and gives error
      // 0. The default rotation itself gives 1.
      Vector3 rotation = resultFrame.rotations[boneId] * Quaternion.Inverse(rig.bones[boneId].defaultRotation) * targetOrientation;
      rotation.y = 0;
      rotation.Normalize();

      float x = rotation.x;
      err += x * x;
    }
    errorDisplay = outputVariables[0] = err / (nFrames - firstIndex);
    errorDisplayStdev = targetStdevs[0];
  }

  

  public override void updateTargets(RennoVex.Rig rig)
  {
    targets[0] = 0;
    targetStdevs[0] = 1;
  }

}
