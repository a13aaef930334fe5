/*
 * Scores how closely simulated frames match a stored target pose at one keyframe chosen by mode,
 * and seeds an optimizer's initial guess with that pose. updateTargets must run first: it sets
 * isTargets, and without it updateOutputs logs a warning and returns. getStartFrameIndex maps mode
 * and loop kind to a keyframe index that is shared by the scoring window in updateOutputs and by
 * the guess writers. setInitialGuess writes the pose angles at that keyframe.
 * interpolateRemaningGuesses then fills the frames before each target keyframe by blending toward
 * it, so it has to run after every goal's guess is written.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using RennoVex;


public class MotionGoalPoseNew : MotionGoal
{
	#region public members

	/// <summary>
	/// Half-width of the scoring window around the target frame. updateOutputs scores frames from
	/// startFrame - frameThreshold up to startFrame + frameThreshold - 1, clipped to the sequence.
	/// </summary>
	public int frameThreshold = 3;
	public Pose target;
	public Pose startingPose;
	public PoseTargetMode mode;
	public Vector3 targetRootPosition;
	public float legsImportanceMultiplier = 20;
	public float velocityErrorImportance;

	public float extremeWeight = 1.0f;
	public float nonExtremeWeight = 0.1f;

	public int displayTargetFrameIndex;

	[HideInInspector]
	public bool isHalfLoop;

	#endregion

	#region private members

	List<BonePriorityGroup> positionPriorities = new List<BonePriorityGroup>();
	bool isTargets;
	float[] prioritizedFitnesses;

	/// <summary>
	/// Index of the best-scoring frame from updateOutputs. It stays -1 until some frame scores
	/// above 0.
	/// </summary>
	public int selectedFrame = -1;

	#endregion

	/// <summary>
	/// True for the two modes that getStartFrameIndex accepts when isHalfLoop is set.
	/// </summary>
	public static bool isHalfLoopPose(PoseTargetMode mode)
	{
		if (mode == PoseTargetMode.MidPassingPosition || mode == PoseTargetMode.MirroredEnd)
		{
			return true;
		}
		else
		{
			return false;
		}
	}

	/// <summary>
	/// True for the full-loop modes listed here. getStartFrameIndex also accepts EndCopyStart in a
	/// full loop, but that mode is not listed here.
	/// </summary>
	public static bool isFullLoopPose(PoseTargetMode mode)
	{
		if (mode == PoseTargetMode.FirstQuarterPassingPosition || mode == PoseTargetMode.LoopMid || mode == PoseTargetMode.LastQuarterPassingPosition || mode == PoseTargetMode.End)
		{
			return true;
		}
		else
		{
			return false;
		}
	}

	public static bool isMirroredPose(PoseTargetMode mode)
	{
		if (mode == PoseTargetMode.LoopMid || mode == PoseTargetMode.MirroredEnd || mode == PoseTargetMode.LastQuarterPassingPosition)
		{
			return true;
		}
		else
		{
			return false;
		}
	}

	public static bool isEndPose(PoseTargetMode mode)
	{
		if (mode == PoseTargetMode.End || mode == PoseTargetMode.EndCopyStart || mode == PoseTargetMode.MirroredEnd)
		{
			return true;
		}
		else
		{
			return false;
		}
	}

	public static bool isPassingPositionPose(PoseTargetMode mode)
	{
		return mode == PoseTargetMode.MidPassingPosition || mode == PoseTargetMode.FirstQuarterPassingPosition || mode == PoseTargetMode.LastQuarterPassingPosition;
	}

	/// <summary>
	/// Sets up one output, whose target is filled by updateTargets. Also builds three bone groups,
	/// which become the first three buckets in updateOutputs in this order of priority.
	/// prioritizedFitnesses gets one more bucket for bones that are in no group.
	/// </summary>
	public void Awake()
	{

		nTargets = 1;
		targets = new float[nTargets];
		outputVariables = new float[nTargets];
		targetStdevs = new float[nTargets];

		BonePriorityGroup feet = new BonePriorityGroup();
		feet.indices = new int[] { 5, 8 };

		BonePriorityGroup wrists = new BonePriorityGroup();
		wrists.indices = new int[] { 2, 4, 7 };

		BonePriorityGroup elbows = new BonePriorityGroup();
		elbows.indices = new int[] { 10, 12 };

		positionPriorities.Add(feet);
		positionPriorities.Add(wrists);
		positionPriorities.Add(elbows);

		prioritizedFitnesses = new float[positionPriorities.Count + 1];
	}

	/// <summary>
	/// Maps mode to the keyframe where the pose should be reached, using integer division of the
	/// last index nFrames - 1. For nFrames = 9 the full-loop modes give 2, 4, 6 and 8. A mode the
	/// loop kind does not support returns -1, and callers treat that as failure.
	/// </summary>
	public int getStartFrameIndex(int nFrames, bool isHalfLoop)
	{
		if (isHalfLoop)
		{
			if (mode == PoseTargetMode.MirroredEnd)
			{
				return nFrames - 1;
			}
			else if (mode == PoseTargetMode.MidPassingPosition)
			{
				return (nFrames - 1) / 2;
			}
			else
			{
				Debug.LogError("Target not supported in half loop: " + mode);
				return -1;
			}
		}
		else
		{
			if (mode == PoseTargetMode.MirroredEnd)
			{
				Debug.LogError("Target not supported in full loop: " + mode);
				return -1;
			}
			else if (mode == PoseTargetMode.FirstQuarterPassingPosition)
			{
				return (nFrames - 1) / 4;
			}
			else if (mode == PoseTargetMode.LoopMid)
			{
				return (nFrames - 1) / 2;
			}
			else if (mode == PoseTargetMode.LastQuarterPassingPosition)
			{
				return 3 * (nFrames - 1) / 4;
			}
			else if (mode == PoseTargetMode.End)
			{
				return nFrames - 1;
			}
			else if (mode == PoseTargetMode.EndCopyStart)
			{
				return nFrames - 1;
			}
			else
			{
				return -1;
			}
		}

	}

	public override void updateOutputs(RennoVex.Rig rig, ResultFrame[] frames, int nFrames)
	{
		if (nFrames == 0)
		{
			Debug.LogWarning("Not enough frames");
			return;
		}
		if (target == null || !isTargets)
		{
			Debug.LogWarning("No target");
			return;
		}
		float fitness = 0;

		int startFrame = getStartFrameIndex(nFrames, isHalfLoop);
		if (startFrame < 0)
		{
			Debug.LogError("Unknown mode: " + mode);
			return;
		}

		displayTargetFrameIndex = startFrame;

		// Example: nFrames = 10 and mode End give startFrame 9. With frameThreshold 3 that makes
		// firstFrame 6 and numFrames 6, and the end check below trims it to 4, so frames 6 to 9
		// are scored.
		int firstFrame = startFrame - frameThreshold;
		int numFrames = 2 * frameThreshold;
		if (firstFrame < 0)
		{
			numFrames += firstFrame;
			firstFrame = 0;
		}
		if (firstFrame + numFrames > nFrames)
		{
			numFrames -= firstFrame + numFrames - nFrames;
		}

		// Keeps at least one frame scored even when the clipped window is empty.
		if (numFrames < 1)
		{
			numFrames = 1;
		}

		ResultFrame firstResultFrame = frames[0];

		// Offsets every target bone position by the mode's share of targetRootPosition, e.g. half
		// of it for LoopMid.
		Vector3 rootTargetPos = rootPositionTargetMultiplier * targetRootPosition;

		for (int i = firstFrame; i < firstFrame + numFrames; i++)
		{
			// The buckets must be cleared for each frame, since they hold the sums of the last one.
			for (int s = 0; s < prioritizedFitnesses.Length; s++)
			{
				prioritizedFitnesses[s] = 0;
			}
			ResultFrame resultFrame = frames[i];
			for (int b = 0; b < rig.bones.Count; ++b)
			{
				Rig.BoneData boneData = rig.bones[b];

				Vector3 targPos = target.jointBodyPositions[b];
				Vector3 rotatedTargPos = targPos + rootTargetPos;
				Vector3 realBodyPos = resultFrame.positions[b];

				Vector3 diff = rotatedTargPos - realBodyPos;

				if (errorDisplayMode == ErrorDisplayMode.PRUNED_BEST)
				{
					if (debug)
					{
						Debug.Log("Bone " + boneData.name + ": diff: " + diff + "; target: " + rotatedTargPos + ", current: " + realBodyPos + " target dist: " + rootTargetPos + " target pos plain: " + targPos);
					}
				}

				// Each bone scores 1 minus its distance from the target. After the clamp below, a
				// bone 1 unit away or more adds nothing.
				float pointFitness = 1 - diff.magnitude;

				if (velocityErrorImportance > 0)
				{
					// Velocities are compared against the first result frame, not against the
					// target pose.
					Vector3 targVelocity = firstResultFrame.velocities[b];
					Vector3 realVelocity = resultFrame.velocities[b];

					Vector3 velDiff = targVelocity - realVelocity;

					pointFitness -= velocityErrorImportance * velDiff.magnitude;
				}

				// Zero out fitness
				if (pointFitness < 0)
				{
					pointFitness = 0;
				}

				// A bone goes into the first group that contains it and is scaled by that group's
				// multiplier. Bones in no group land in the last bucket unscaled.
				int groupIndex = prioritizedFitnesses.Length - 1;
				for (int j = 0; j < positionPriorities.Count; j++)
				{
					if (positionPriorities[j].isInGroup(rig, b))
					{
						groupIndex = j;
						pointFitness *= positionPriorities[j].fitnessMultiplier;
						break;
					}
				}

				prioritizedFitnesses[groupIndex] += pointFitness;
			}
			// Bucket s counts with weight 1/2^s: group 0 weighs 1, group 1 a half, group 2 a
			// quarter and the ungrouped bucket an eighth. A bucket whose sum falls below twice its
			// group's minFitnessMultiplier is still added, but later buckets are skipped. The last
			// bucket has a minimum of 0 and never stops the loop.
			float currentFitness = 0;
			const float numDoublings = 2;
			for (int s = 0; s < prioritizedFitnesses.Length; s++)
			{
				float minFitness = 0;
				if (s < positionPriorities.Count)
				{
					minFitness = positionPriorities[s].minFitnessMultiplier * numDoublings;
				}
				currentFitness += prioritizedFitnesses[s] / Mathf.Pow(2, s);
				if (prioritizedFitnesses[s] < minFitness)
				{

					if (errorDisplayMode == ErrorDisplayMode.CURRENT_BEST)
					{
						Debug.Log("No more position groups evaluated than " + s + " because fitness is: " + prioritizedFitnesses[s]);
					}
					break;
				}
			}
			// The frame in the window with the best score wins, and its score becomes the fitness.
			// If every frame scores 0, selectedFrame keeps its old value and the output is capped
			// at 30000.
			if (currentFitness > fitness)
			{
				fitness = currentFitness;
				selectedFrame = i;
			}
		}
		// deviation-fitness
		outputVariables[0] = 1 / Mathf.Max(fitness, 1f / 30000);
		this.fitness = fitness;
	}

	/// <summary>
	/// The share of targetRootPosition to add for each mode. An unlisted mode logs an error and
	/// returns -100.
	/// </summary>
	public float rootPositionTargetMultiplier
	{
		get
		{
			if (mode == PoseTargetMode.LoopMid)
			{
				return 0.5f;
			}
			else if (mode == PoseTargetMode.MirroredEnd)
			{
				return 0.5f;
			}
			else if (mode == PoseTargetMode.End || mode == PoseTargetMode.EndCopyStart)
			{
				return 1f;
			}
			else if (mode == PoseTargetMode.MidPassingPosition)
			{
				return 1f / 4f;
			}
			else if (mode == PoseTargetMode.FirstQuarterPassingPosition)
			{
				return 1f / 4f;
			}
			else if (mode == PoseTargetMode.LastQuarterPassingPosition)
			{
				return 3f / 4f;
			}
			else
			{
				Debug.LogError("Unknown mode");
				return -100;
			}
		}
	}

	/// <summary>
	/// Without a target, this zeroes targets and outputs and clears isTargets, so updateOutputs
	/// skips scoring. With a target, it sets target 0 with stdev 100.
	/// </summary>
	public override void updateTargets(RennoVex.Rig rig)
	{
		if (target == null)
		{
			for (int i = 0; i < nTargets; ++i)
			{
				outputVariables[i] = targets[i] = 0;
				targetStdevs[i] = 1;
			}

			isTargets = false;
			return;
		}
		else
		{
			isTargets = true;
		}

		targets[0] = 0;
		targetStdevs[0] = 100;
	}

  public int targetKeyframe(int nKeyFrames, bool isHalfLoop)
  {
    return getStartFrameIndex(nKeyFrames, isHalfLoop);
  }

  /// <summary>
  /// Writes the target pose into the guess at this goal's keyframe. A missing target or an
  /// unsupported mode only logs a warning and leaves initialGuesses unchanged.
  /// </summary>
  public void setInitialGuess(
  PinnedArray<float> initialGuesses,
  Rig rig,
  List<Rig.BoneData> motoredBones,
  int nValuesPerFrame,
  float keyframeTime,
  int nKeyFrames,
  int nExtraParams)
  {
    if(target == null)
    {
      Debug.LogWarning("Cannot set guess, no pose: " + mode);
      return;
    }

    int keyframe = targetKeyframe(nKeyFrames, isHalfLoop);
    if(keyframe < 0)
    {
      Debug.LogWarning("Cannot set keyframe");
      return;
    }

    Debug.Log("Goal: " + mode);
    setPoseGuess(
      initialGuesses,
      target,
      keyframe,
      rig,
      motoredBones,
      nValuesPerFrame,
      keyframeTime,
      nExtraParams
      );
  }

  /// <summary>
  /// initialGuesses holds nValuesPerFrame values per keyframe. Each motored bone with freedoms gets
  /// its first slot set to its pose angle, converted from radians to degrees; the bone's pose entry
  /// is found by matching it against rig.bones by reference. The cursor then skips all of that
  /// bone's freedoms, leaving its other slots untouched. After the bones, keyframeTime goes
  /// nExtraParams slots further on.
  /// </summary>
  public static void setPoseGuess(
  PinnedArray<float> initialGuesses,
  Pose pose,
  int keyframe,
  Rig rig,
  List<Rig.BoneData> motoredBones,
  int nValuesPerFrame,
  float keyframeTime,
  int nExtraParams)
  {
    int initialIndex = nValuesPerFrame * keyframe;
    for (int m = 0; m < motoredBones.Count; ++m)
      {
        Rig.BoneData d = motoredBones[m];
        if (d.numFreedoms == 0)
        {
          continue;
        }

        Quaternion? targetRot = null;
        for (int i = 0; i < rig.bones.Count; ++i)
        {
          if (rig.bones[i] == d)
          {
            targetRot = pose.localRotations[i];
            break;
          }
        }

        if (!targetRot.HasValue)
        {
          Debug.LogError("Could not find bone: " + d.rb.name);
          continue;
        }

        float angle = Mathf.Rad2Deg * Pose.quatToAngle(targetRot.Value, d);

        initialGuesses[initialIndex] = angle;
        initialIndex += d.numFreedoms;
      }

      initialGuesses[initialIndex + nExtraParams] = keyframeTime;

  }

	// interpolate between them
  public static void interpolateRemaningGuesses(
    MotionGoal[] goals,
    PinnedArray<float> initialGuesses,
    Rig rig,
    List<Rig.BoneData> motoredBones,
    int nValuesPerFrame,
    int nKeyframes,
    int nExtraParams,
    float[] startingPose,
    float defaultKeyframeTime,
    bool isHalfLoop
    )
  {
    // Walks the keyframes in order; a frame is fixed if any active MotionGoalPoseNew with a target
    // maps to it. Each fixed frame i closes a gap after the previous fixed frame. The frames in
    // that gap get the first slot of each motored bone, and the keyframe time, blended between the
    // two ends. Frames after the last fixed frame keep their values.
    int lastFixedFrame = -1;
    for (int i = 0; i < nKeyframes; i++)
    {
      bool isTargetFrame = false;
      foreach (MotionGoal goal_ in goals)
      {
        var goal = goal_ as MotionGoalPoseNew;
        if (goal != null && goal.target != null && goal.active)
        {
          isTargetFrame |= goal.targetKeyframe(nKeyframes, isHalfLoop) == i;
        }
      }
      if (isTargetFrame)
      {
        // interpolate from lastFixedFrame to this fixed frame
        if (i - lastFixedFrame <= 0)
        {
          lastFixedFrame = i;
        }
        else
        {
          int startInterpFrame = lastFixedFrame + 1;
          int lastInterpFrame = i;
          // Example: previous fixed frame 2 and i = 6 give start 3 and divider 1/4. Frames 3, 4
          // and 5 are then blended at 1/4, 2/4 and 3/4 from frame 2 toward frame 6.
          float divider = 1f / (lastInterpFrame - startInterpFrame + 1);

          for (int frame = startInterpFrame; frame < lastInterpFrame; ++frame)
          {
            int initialIndex = frame * nValuesPerFrame;
            float firstAngle, lastAngle;
            int framesPast = frame - startInterpFrame + 1;
            int framesRemaining = lastInterpFrame - frame;
            for (int m = 0; m < motoredBones.Count; ++m)
            {
              Rig.BoneData d = motoredBones[m];
              // With no earlier fixed frame, frame 0 onward blends from startingPose, read at the
              // same offset within the frame.
              if (startInterpFrame <= 0)
              {
                firstAngle = startingPose[initialIndex - frame * nValuesPerFrame];
              }
              else
              {
                // framesPast frames back is always the previous fixed frame, and framesRemaining
                // frames ahead is frame i. Each blend therefore reads only the two fixed ends,
                // never frames already blended.
                firstAngle = initialGuesses[initialIndex - framesPast * nValuesPerFrame];
              }
              lastAngle = initialGuesses[initialIndex + framesRemaining * nValuesPerFrame];

              var angle = Mathf.Lerp(firstAngle, lastAngle, framesPast * divider);

              initialGuesses[initialIndex] = angle;
              initialIndex += d.numFreedoms;
            }

            // The keyframe time sits nExtraParams past the bone values, the same slot setPoseGuess
            // writes. Before the first fixed frame it blends from defaultKeyframeTime.
            if (startInterpFrame <= 0)
            {
              firstAngle = defaultKeyframeTime;
            }
            else
            {
              firstAngle = initialGuesses[initialIndex + nExtraParams - framesPast * nValuesPerFrame];
            }
            lastAngle = initialGuesses[initialIndex + nExtraParams + framesRemaining * nValuesPerFrame];

            var interp = Mathf.Lerp(firstAngle, lastAngle, framesPast * divider);
            initialGuesses[initialIndex + nExtraParams] = interp;
          }
          lastFixedFrame = i;
        }
      }
    }

  }
	public override string ToString()
	{
		return "PoseGoal(" + mode + ")";
	}
}
