/*
 * Scores simulated frames against a reference animation clip that ControlSplineFromAnimation has
 * precalculated, and reports only a fitness. Start fetches the clip and optimizer components from
 * the same object and caches the end-effector and root indices that the error terms read. Each
 * error term squares a difference between a simulated frame and a clip frame, and callers divide
 * it by a squared standard deviation. updateOutputs turns the averaged error over the planned
 * horizon, and the best single-frame error in its later part, into a fitness through
 * Gaussian-style exponentials. FixedUpdate runs the same terms on the live state each physics step
 * and writes their square roots to the display fields.
 */
using RennoVex;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MotionGoalReferenceAnimation : MotionGoal
{
  private ControlSplineFromAnimation csfa;
  private ReferenceMotionOptimizer motionOptimizer;
  private List<int> endEffectorIndices;
  private int rootIndex;

  #region inspector
  public bool visualizeHeights;

  /// <summary>
  /// Seconds into the horizon before frames count toward the best-frame search in updateOutputs. It
  /// is converted to frames with the optimizer time step.
  /// </summary>
  public float horizonMinTime = 0.5f;
  public bool endEffectorHeightOnly = true;
  /// <summary>
  /// Added to the simulated end-effector height before comparing, so the error is zero when the
  /// simulated point is this much below the reference. With 0.1, a reference at 0.2 matches a
  /// simulated 0.1.
  /// </summary>
  public float endEffectorBias = 0.1f;
  public bool heelAndToeHeights = true;


  // horizon error params
  public float jointAngleDiffSd = 0.2f;
  public float jointVelDiffSd = 0.1f;
  public float rootAngleDiffSd = 0.1f;
  public float rootVelDiffSd = 0.1f;
  public float endEffectorHeightSd = 0.05f;
  public float balanceErrorSd = 0.05f;
  public float balanceVelErrorSd = 0.2f;
  public float endEffectorContactErrorSd = 1000000; // by default, this is ignored
  // avarage error params
  public float averagePoseErrorSd = 0.2f;
  /// <summary>
  /// Each squared error is divided by its Sd squared, so these large defaults make their terms
  /// negligible. At 100000, an error near 100000 adds only 1.
  /// </summary>
  public float averageVelErrorSd = 100000;
  public float avgRootAngleDiffSd = 100000;
  public float avgRootVelDiffSd = 100000;

  public float headOrientationSd = 10000f; // default ignored
  public float targetVelocityErrorSd = 10000f; // default ignored
  public Vector3 velocityTarget = Vector3.zero; // default ignored

  /// <summary>
  /// A reference foot counts as down when its linear speed in the clip is below this.
  /// </summary>
  public float footContactVelThreshold = 1;


  public float totalFrameErrorDisplay;
  public float jointAngleDiffDisplay;
  public float jointVelocityDiffDisplay;
  public float rootAngleDiffDisplay;
  public float rootVelocityDiffDisplay;
  public float endEffectorDiffDisplay;
  public float balanceDiffDisplay;
  public float balanceVelDiffDisplay;
  public float endEffectorContactDiffDisplay;

  /// <summary>
  /// Set only while FixedUpdate computes display values, so heel and toe lines are drawn for the
  /// live state, not for every optimizer frame.
  /// </summary>
  private bool debugInfo;

  public bool footDownLeftDisplay;
  public bool actualFootDownLeftDisplay;

  public bool footDownRightDisplay;
  public bool actualFootDownRightDisplay;
  /// <summary>
  /// Toe and heel points sit 0.1 forward and back along the foot's local z axis.
  /// </summary>
  private Vector3 toeOffset = new Vector3(0, 0, 0.1f);
  private Vector3 heelOffset = new Vector3(0, 0, -0.1f);

  #endregion

  #region MonoBehaviour

  /// <summary>
  /// ControlSplineFromAnimation and ReferenceMotionOptimizer must sit on the same object.
  /// initialize runs before the rig is asked for indices.
  /// </summary>
  void Start()
  {
    csfa = GetComponent<ControlSplineFromAnimation>();
    motionOptimizer = GetComponent<ReferenceMotionOptimizer>();
    motionOptimizer.initialize();

    endEffectorIndices = motionOptimizer.rig.getEndEffectorIndices();
    rootIndex = motionOptimizer.rig.getRootIndex();
  }

  void FixedUpdate ()
	{
    if (csfa.singleTrajectory && motionOptimizer.savedBestSampleTimeElapsed <= 0)
    {
      // workaround: motion optimizer doesn't produce results in single trajectory mode if it could not find any matching results
      return;
    }

    // somehow cannot add animationclip to publicly set UI elements -> asset id issues
    if (csfa.clipTotalFrames == 0)
    {
      return;
    }
    int smoothnessFrames = motionOptimizer.smoothnessFrames;

    // In single trajectory mode, the live state is compared with the clip frame where the
    // optimizer's best sample ended, truncated to whole steps: 0.5 s at 0.02 s steps is frame 25.
    // Otherwise the clip offset is moved back by the smoothness frames and floored at 0.
    int referenceFrame;
    if (csfa.singleTrajectory)
    {
      referenceFrame = (int)(motionOptimizer.savedBestSampleTimeElapsed / motionOptimizer.timeStep);
    } else {
      referenceFrame = Math.Max(0, csfa.clipOffsetFrames - smoothnessFrames);
    }




    referenceFrame = csfa.clampIndex(referenceFrame);
    var resultFrame = motionOptimizer.constructEmptyResultFrame();
    motionOptimizer.readStateToResults(resultFrame);
    debugInfo = true;

    totalFrameErrorDisplay = totalFrameError(resultFrame, referenceFrame);
    jointAngleDiffDisplay = Mathf.Sqrt(jointAngleDiffSquared(resultFrame, referenceFrame));
    jointVelocityDiffDisplay = Mathf.Sqrt(jointVelocityDiffSquared(resultFrame, referenceFrame));
    rootAngleDiffDisplay = Mathf.Sqrt(rootDiffSquared(resultFrame, referenceFrame));
    rootVelocityDiffDisplay = Mathf.Sqrt(rootVelocityDiffSquared(resultFrame, referenceFrame));

    endEffectorDiffDisplay = Mathf.Sqrt(endEffectorHeightOnly ? endEffectorHeightDiffSquared(resultFrame, referenceFrame) : endEffectorDiffSquared(resultFrame, referenceFrame));

    balanceDiffDisplay = Mathf.Sqrt(balanceDiffSquared(resultFrame, referenceFrame));
    balanceVelDiffDisplay = Mathf.Sqrt(balanceVelDiffSquared(resultFrame, referenceFrame));
    endEffectorContactDiffDisplay = Mathf.Sqrt(endEffectorContactDiffSquared(resultFrame, referenceFrame));
    debugInfo = false;

    // Indices 5 and 8 are passed as the left and right feet, the same two indices
    // endEffectorContactDiffSquared checks.
    footDownLeftDisplay = referenceFootDown(referenceFrame, 5);
    actualFootDownLeftDisplay = actualFootDown(resultFrame, 5);

    footDownRightDisplay = referenceFootDown(referenceFrame, 8);
    actualFootDownRightDisplay = actualFootDown(resultFrame, 8);
  }

  private bool referenceFootDown(int frameIndex, int footIndex)
  {
    Vector3 velocity = csfa.preCalculated.linearVelocities[frameIndex][footIndex];
    return velocity.magnitude < footContactVelThreshold;
  }

  /// <summary>
  /// The foot is down if any contact touches, on either side of the pair, a body mapped to a bone
  /// whose index equals footIndex. Bodies missing from the map are skipped.
  /// </summary>
  private bool actualFootDown(MotionGoal.ResultFrame frame, int footIndex)
  {
    foreach (var contact in frame.contacts)
    {
      if (motionOptimizer.rig.odeBodyIdToBoneData.ContainsKey(contact.bodyId1))
      {
        var boneData = motionOptimizer.rig.odeBodyIdToBoneData[contact.bodyId1];
        if (boneData.index == footIndex)
        {
          return true;
        }
      }
      if (motionOptimizer.rig.odeBodyIdToBoneData.ContainsKey(contact.bodyId2))
      {
        var boneData = motionOptimizer.rig.odeBodyIdToBoneData[contact.bodyId2];
        if (boneData.index == footIndex)
        {
          return true;
        }
      }
    }
    return false;
  }

  #endregion

  #region fitness function def

  /// <summary>
  /// Counts the feet whose contact state differs from the reference, 0 to 2, and squares the count,
  /// giving 0, 1 or 4.
  /// </summary>
  private float endEffectorContactDiffSquared(MotionGoal.ResultFrame frame, int frameIndex)
  {
    var footIndices = new ArrayList { 5, 8};
    float diff = 0;

    foreach (int index in footIndices)
    {
      bool referenceDown = referenceFootDown(frameIndex, index);
      bool actualDown = actualFootDown(frame, index);

      diff += referenceDown != actualDown ? 1 : 0;

    }

    return diff * diff;

  }

  /// <summary>
  /// Squared distance of the centre-of-mass velocity from velocityTarget. The two-argument overload
  /// compares with the clip instead.
  /// </summary>
  private float balanceVelDiffSquared(MotionGoal.ResultFrame frame)
  {
    var comVel = frame.getCOMVelocity();

    float diff = (comVel - velocityTarget).sqrMagnitude;

    return diff;
  }

  public override void Init(RennoVex.Rig rig)
  {
    // Only the fitness is scored; the goal pushes no outputs.
    outputVariables = new float[0];
  }

  public override void updateOutputs(RennoVex.Rig rig, MotionGoal.ResultFrame[] frames, int nFrames)
  {
    int smoothnessFrames = motionOptimizer.smoothnessFrames;

    // The first smoothnessFrames frames are not scored, and the last one is not compared. With no
    // frames between them, the fitness is 0.
    if (nFrames <= smoothnessFrames + 1)
    { // sometimes motion optimizer can generate nFrames < values than smoothnessFrames?
      fitness = 0;
      return;
    }

    // Frames from smoothnessFrames up to nFrames - 2 are compared with the clip frames from
    // clipOffsetFrames onward.
    int horizonLength = nFrames - 1 - smoothnessFrames;

    // Example: nFrames 30 and smoothnessFrames 5 give a horizon of 24, frames 5 to 28.
    // horizonMinTime 0.5 at 0.02 s steps is 25 frames, capped to 24, so the best-frame loop below
    // runs no times. minError then stays float.MaxValue and the fitness comes out 0.
    int minFrameForHorizon = Math.Min(horizonLength, (int)(horizonMinTime / motionOptimizer.timeStep));
    float horizonFitness = 0;

    // accumulate error
    for (int i = 0; i != horizonLength; i++)
    {
      int referenceFrame = csfa.clampIndex(i + csfa.clipOffsetFrames);
      MotionGoal.ResultFrame resultFrame = frames[smoothnessFrames + i];

      horizonFitness += jointAngleDiffSquared(resultFrame, referenceFrame) / (averagePoseErrorSd * averagePoseErrorSd);
      horizonFitness += jointVelocityDiffSquared(resultFrame, referenceFrame) / (averageVelErrorSd * averageVelErrorSd);
      horizonFitness += rootDiffSquared(resultFrame, referenceFrame) / (avgRootAngleDiffSd * avgRootAngleDiffSd);
      horizonFitness += rootVelocityDiffSquared(resultFrame, referenceFrame) / (avgRootVelDiffSd * avgRootVelDiffSd);
      horizonFitness += headOrientationDiffSquared(resultFrame, referenceFrame) / (headOrientationSd * headOrientationSd);
      horizonFitness += chestOrientationDiffSquared(resultFrame, referenceFrame) / (headOrientationSd * headOrientationSd);
      horizonFitness += balanceVelDiffSquared(resultFrame) / (targetVelocityErrorSd * targetVelocityErrorSd);
    }

    horizonFitness /= horizonLength;

    float minError = float.MaxValue;

    // find best matching frame index of reference motion starting from some time moment
    for (int i = minFrameForHorizon; i != horizonLength; i++)
    {
      int referenceFrame = csfa.clampIndex(i + csfa.clipOffsetFrames);
      MotionGoal.ResultFrame resultFrame = frames[smoothnessFrames + i];

      float err = totalFrameError(resultFrame, referenceFrame);
      if (err < minError)
      {
        minError = err;
      }

    }

    // Both factors are 1 at zero error and fall toward 0 as errors grow. An averaged error of 2
    // with a best error of 0 gives about 0.37.
    fitness = Math.Exp(-0.5f * horizonFitness) * Math.Exp(-0.5f * minError);
  }

  /// <summary>
  /// Sums all eight terms, each divided by its Sd squared. endEffectorHeightOnly picks the
  /// height-only or the full-position end-effector form.
  /// </summary>
  private float totalFrameError(MotionGoal.ResultFrame resultFrame, int referenceFrame)
  {
    float jointAngleDiff = jointAngleDiffSquared(resultFrame, referenceFrame);
    float jointVelocityDiff = jointVelocityDiffSquared(resultFrame, referenceFrame);
    float rootAngleDiff = rootDiffSquared(resultFrame, referenceFrame);
    float rootVelocityDiff = rootVelocityDiffSquared(resultFrame, referenceFrame);
    float endEffectorDiff = endEffectorHeightOnly ? endEffectorHeightDiffSquared(resultFrame, referenceFrame) : endEffectorDiffSquared(resultFrame, referenceFrame);
    float balanceDiff = balanceDiffSquared(resultFrame, referenceFrame);
    float balanceVelDiff = balanceVelDiffSquared(resultFrame, referenceFrame);
    float endEffectorContactDiff = endEffectorContactDiffSquared(resultFrame, referenceFrame);


    float error = jointAngleDiff / (jointAngleDiffSd * jointAngleDiffSd)
        + jointVelocityDiff / (jointVelDiffSd * jointVelDiffSd)
        + rootAngleDiff / (rootAngleDiffSd * rootAngleDiffSd)
        + rootVelocityDiff / (rootVelDiffSd * rootVelDiffSd)
        + endEffectorDiff / (endEffectorHeightSd * endEffectorHeightSd)
        + balanceDiff / (balanceErrorSd * balanceErrorSd)
        + balanceVelDiff / (balanceVelErrorSd * balanceVelErrorSd)
        + endEffectorContactDiff / (endEffectorContactErrorSd * endEffectorContactErrorSd);

    return error;
  }

  private float rootDiffSquared(ResultFrame frame, int frameIndex)
  {

    Quaternion rot = frame.rotations[rootIndex];
    Quaternion referenceRot = csfa.preCalculated.rotations[frameIndex][rootIndex];

    // physicsToUnityRotation => addition frame index correction
    Quaternion convertedRot = frame.odeBodies[rootIndex].physicsToUnityRotation(rot);

    // The angle between two unit quaternions. The dot product is made absolute, so q and -q, which
    // are the same rotation, give 0, and capped at 1 against rounding.
    float angle = 2f * Mathf.Acos(Mathf.Min(1f, Mathf.Abs(Quaternion.Dot(convertedRot, referenceRot))));
    // Squared angle in radians; a 90-degree difference gives about 2.47.
    return angle * angle;
  }

  private float rootVelocityDiffSquared(ResultFrame frame, int frameIndex)
  {
    Vector3 referenceVel = csfa.preCalculated.angularVelocities[frameIndex][rootIndex];
    Vector3 vel = frame.angularVelocities[rootIndex];

    Vector3 ang = referenceVel - vel;

    // The angular velocity difference is treated as degrees and squared in radians.
    float angle = Mathf.Deg2Rad * ang.magnitude;

    return angle * angle;
  }

  private float jointAngleDiffSquared(ResultFrame frame, int frameIndex)
  {
    float totalDiff = 0;

    // Mean over motors of the squared angle difference, converted from degrees to radians. The
    // clip's angles are read with the same index i.
    for (int i = 0; i != frame.motorAngles.Length; i++)
    {
      float diff = csfa.preCalculated.angles[frameIndex][i] - frame.motorAngles[i];
      float angle = Mathf.Deg2Rad * diff;
      totalDiff += angle * angle;
    }

    totalDiff = totalDiff / frame.motorAngles.Length;

    return totalDiff;
  }

  private float jointVelocityDiffSquared(ResultFrame frame, int frameIndex)
  {
    float totalDiff = 0;

    // Mean squared angular velocity difference per body, converted from degrees to radians.
    for (int i = 0; i != frame.velocities.Length; i++)
    {
      Vector3 referenceVel = csfa.preCalculated.angularVelocities[frameIndex][i];
      Vector3 vel = frame.angularVelocities[i];

      Vector3 ang = referenceVel - vel;

      float angle = Mathf.Deg2Rad * ang.magnitude;
      totalDiff += angle * angle;
    }

    totalDiff = totalDiff / frame.velocities.Length;

    return totalDiff;

  }

  private float endEffectorHeightDiffSquared(ResultFrame frame, int frameIndex)
  {
    float totalDiff = 0;

    // Feet compare a toe point and a heel point, each at half weight, so a foot weighs the same as
    // a single-point effector. Other end effectors compare only the y of their position. The
    // result is the mean per effector.
    foreach (int index in endEffectorIndices)
    {
      bool allowToeAndHeel = motionOptimizer.rig.bones[index].mecanimBone == HumanBodyBones.LeftFoot || motionOptimizer.rig.bones[index].mecanimBone == HumanBodyBones.RightFoot;

      if (heelAndToeHeights && allowToeAndHeel)
      {
        // toe and heel differences
        Vector3 toePosition = frame.positions[index] + frame.rotations[index] * toeOffset;
        Vector3 heelPosition = frame.positions[index] + frame.rotations[index] * heelOffset;

        Vector3 referenceToePosition = csfa.preCalculated.positions[frameIndex][index] + csfa.preCalculated.rotations[frameIndex][index] * toeOffset;
        Vector3 referenceHeelPosition = csfa.preCalculated.positions[frameIndex][index] + csfa.preCalculated.rotations[frameIndex][index] * heelOffset;

        // Positive error means the simulated point is higher than the reference plus bias. The
        // debug line runs from the point down to the reference height minus the bias.
        float toeHeightError = toePosition.y - referenceToePosition.y + endEffectorBias;
        totalDiff += 0.5f * toeHeightError * toeHeightError;

        if (debugInfo && visualizeHeights) 
        {
          Debug.DrawLine(toePosition, toePosition + new Vector3(0, -toeHeightError, 0), Color.white, 0f, false);
        }

        float heelHeightError = heelPosition.y - referenceHeelPosition.y + endEffectorBias;
        totalDiff += 0.5f * heelHeightError * heelHeightError;
        if (debugInfo && visualizeHeights) 
        {
          Debug.DrawLine(heelPosition, heelPosition + new Vector3(0, -heelHeightError, 0), Color.white, 0f, false);
        }

      }
      else
      {
        float position = frame.positions[index].y;
        float referencePosition = csfa.preCalculated.positions[frameIndex][index].y;
        float heightError = position - referencePosition + endEffectorBias;

        totalDiff += heightError * heightError;
      }
    }

    return totalDiff / endEffectorIndices.Count;
  }

  /// <summary>
  /// Full 3D variant: the squared distance per effector, with the bias raising the simulated y,
  /// averaged over the effectors.
  /// </summary>
  private float endEffectorDiffSquared(ResultFrame frame, int frameIndex)
  {
    float totalDiff = 0;

    foreach (int index in endEffectorIndices)
    {
      Vector3 position = frame.positions[index];
      position.y += endEffectorBias;
      Vector3 referencePosition = csfa.preCalculated.positions[frameIndex][index];
      totalDiff += (position - referencePosition).sqrMagnitude;
    }
    return totalDiff / endEffectorIndices.Count;
  }

  /// <summary>
  /// Mass-weighted mean of body positions, reading each position at the same index as its body.
  /// </summary>
  private Vector3 getCOM(ResultFrame frame)
  {
    float totalMass = 0;
    Vector3 com = Vector3.zero;
    for (int i = 0; i != frame.odeBodies.Length; i++)
    {
      OdeBody body = frame.odeBodies[i];
      totalMass += body.mass;
      com += body.mass * frame.positions[i];
    }
    com = com * (1.0f / totalMass);
    return com;
  }

  /// <summary>
  /// For each end effector, compares the horizontal vector from it to the centre of mass with the
  /// same vector in the clip, so height and where the character stands do not count. The mean is
  /// divided once by character height.
  /// </summary>
  private float balanceDiffSquared(ResultFrame frame, int frameIndex)
  {
    float characterHeight = motionOptimizer.rig.getCharacterHeight();
    Vector3 position = getCOM(frame);
    Vector3 referencePosition = csfa.preCalculated.comPositions[frameIndex];

    float totalDiff = 0;

    foreach (int index in endEffectorIndices)
    {
      Vector3 diffVector = position - frame.positions[index];
      diffVector.y = 0;
      Vector3 diffReferenceVector = referencePosition - csfa.preCalculated.positions[frameIndex][index];
      diffReferenceVector.y = 0;

      totalDiff += (diffVector - diffReferenceVector).sqrMagnitude;
    }

    return totalDiff / endEffectorIndices.Count / characterHeight;
  }

  /// <summary>
  /// Same angle measure as rootDiffSquared, applied to the head bone.
  /// </summary>
  private float headOrientationDiffSquared(MotionGoal.ResultFrame frame, int frameIndex)
  {
    int index = motionOptimizer.rig.getHeadIndex();
    Quaternion rot = frame.rotations[index];
    Quaternion referenceRot = csfa.preCalculated.rotations[frameIndex][index];

    Quaternion convertedRot = frame.odeBodies[index].physicsToUnityRotation(rot);

    float angle = 2f * Mathf.Acos(Mathf.Min(1f, Mathf.Abs(Quaternion.Dot(convertedRot, referenceRot))));
    return angle * angle;
  }

  /// <summary>
  /// Same measure for the chest bone.
  /// </summary>
  private float chestOrientationDiffSquared(MotionGoal.ResultFrame frame, int frameIndex)
  {
    int index = motionOptimizer.rig.getChestIndex();
    Quaternion rot = frame.rotations[index];
    Quaternion referenceRot = csfa.preCalculated.rotations[frameIndex][index];

    Quaternion convertedRot = frame.odeBodies[index].physicsToUnityRotation(rot);

    float angle = 2f * Mathf.Acos(Mathf.Min(1f, Mathf.Abs(Quaternion.Dot(convertedRot, referenceRot))));
    
    return angle * angle;
  }

  /// <summary>
  /// Squared difference between the simulated and the reference centre-of-mass velocity, used by
  /// totalFrameError and the display.
  /// </summary>
  private float balanceVelDiffSquared(MotionGoal.ResultFrame frame, int frameIndex)
  {
    var comVel = frame.getCOMVelocity();
    var comLinearVelocity = csfa.preCalculated.comLinearVelocities[frameIndex];

    return (comVel - comLinearVelocity).sqrMagnitude;
  }
    #endregion
}
