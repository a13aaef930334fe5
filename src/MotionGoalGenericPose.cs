/*
 * Scores how closely a simulated motion reaches a stored target pose near a chosen moment, and
 * seeds an optimizer's parameter array with that pose. updateTargets must run before
 * updateOutputs, because it records whether a pose is set and scoring does nothing until it has.
 * updateOutputs searches a small window of frames around the target frame. It scores each frame by
 * normalized squared errors of root-relative joint positions, velocities, the root offset and an
 * optional timing term, and turns the lowest score into a Gaussian-style fitness. The static
 * helpers write pose angles and a keyframe time into a flat guess array, then linearly fill the
 * keyframes lying between pose goals.
 */
using System;
using System.Collections.Generic;
using RennoVex;
using UnityEngine;

public class MotionGoalGenericPose : MotionGoal {
    [HideInInspector]
    public int poseIndex;
    [HideInInspector]
    public Pose targetPose;
    /// <summary>
    /// Position of the target within the motion as a fraction of its length; getTargetFrame and
    /// targetKeyframe scale it by the last index and round, so 0 is the first frame and 1 the last.
    /// </summary>
    public float targetRelativeTime;

    /// <summary>
    /// Desired time in seconds for the matched frame; a value of 0.01 or less turns the timing term
    /// off.
    /// </summary>
    public float targetAbsoluteTime;
    /// <summary>
    /// Sets the search window around the target frame, which starts frameThreshold frames before it
    /// and holds 2 * frameThreshold frames.
    /// </summary>
    public int frameThreshold = 3;
    /// <summary>
    /// Scale for the timing error; the absolute time difference is divided by its square.
    /// </summary>
    public float targetAbsoluteTimeStd = 0.1f;

    /// <summary>
    /// Written only when errorDisplayMode is CURRENT_BEST. The joint values are root-mean-square
    /// per bone, while the root and time values are the chosen frame's raw squared distance and
    /// absolute seconds.
    /// </summary>
    public float absoluteTimeErrDisplay;
    public float jointLocErrDisplay, jointVelErrDisplay,rootLocErrDisplay;
    /// <summary>
    /// Standard deviations that normalize each summed squared error before it enters the score;
    /// halving one quadruples the weight of its term.
    /// </summary>
    public float jointLocStd = 0.1f,jointVelStd = 1.0f, rootLocStd = 0.3f;
    public float evaluateVelocityWhenPositionFitnessOver = 2.0f;
    public float legsImportanceMultiplier = 20;
    public float maxErrorForNextBoneGroupEvaluation = 1.5f;

    /// <summary>
    /// Frames trimmed from each end of the motion; the search window is clamped to what remains.
    /// </summary>
    public int skipFramesFromStart, skipFramesFromEnd;
    
    /// <summary>
    /// Bone groups whose squared position error is scaled by the group's errorMultiplier; filled in
    /// Awake.
    /// </summary>
    List<GenericPoseBonePriorityGroup> positionPriorities = new List<GenericPoseBonePriorityGroup>();

    /// <summary>
    /// Set by updateTargets when a pose exists; updateOutputs refuses to score while it is false.
    /// </summary>
    private bool isTargets;

    private float[] prioritizedErrors; //frame errors of bones in priority groups

    private float[] tmpFitnesses;

	public MotionGoalGenericPose()
	{
	}

    /// <summary>
    /// Frame index chosen by the latest updateOutputs call, or -1 before any scoring.
    /// </summary>
    [HideInInspector]
    public int currentSelectedFrame = -1;

    /// <summary>
    /// Copies of currentSelectedFrame and nFrames, taken only in CURRENT_BEST display mode.
    /// </summary>
    public int bestSelectedFrame = -1;
    public int maxFramesOnBestSample = -1;

    /// <summary>
    /// Sizes the base-class target arrays for a single output and builds the two priority groups,
    /// each of which doubles the squared position error of its bones.
    /// </summary>
    public void Awake()
    {
        nTargets = 1;
        targets = new float[nTargets];
        outputVariables = new float[nTargets];
        targetStdevs = new float[nTargets];


        positionPriorities.Add(new GenericPoseBonePriorityGroup
        {
            bodyBones = new HumanBodyBones[]
            {
                HumanBodyBones.Chest, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot
            },
            errorMultiplier = 2.0f
        });

        positionPriorities.Add(new GenericPoseBonePriorityGroup
        {
            bodyBones = new HumanBodyBones[]
            {
                HumanBodyBones.LeftHand, HumanBodyBones.RightHand, HumanBodyBones.Neck
            },
            errorMultiplier = 2.0f
        });

        prioritizedErrors = new float[positionPriorities.Count + 1];
    }

    /// <summary>
    /// Example: targetRelativeTime 0.5 with 101 frames gives round(0.5 * 100) = 50.
    /// </summary>
    public int getTargetFrame(int nFrames) {
        return Mathf.RoundToInt(targetRelativeTime * (nFrames - 1));
    }

	/// <summary>
	/// Checks each frame in the window and keeps the one with the lowest total score; on a tie the
	/// earlier frame stays, because the comparison is strict.
	/// </summary>
	public override void updateOutputs(Rig rig, ResultFrame[] frames, int nFrames)
    {
        if (nFrames == 0) {
            Debug.LogWarning("Not enough frames");
            return;
        }

        if (targetPose == null || !isTargets) {
            Debug.LogWarning("No target");
            return;
        }

        // Allocated on first use with one slot per rig bone.
        if (tmpFitnesses == null) {
            tmpFitnesses = new float[rig.bones.Count];
        }

        double fitnessSum = 0;
        int targetFrame = getTargetFrame(nFrames);
        // Example: target frame 50 with frameThreshold 3 gives frames 47 to 52, six frames in all.
        int sampleFrame = targetFrame - frameThreshold;
        int nSampleFrames = 2 * frameThreshold;
        int bestSampleIndex = -1;

        // clamp sample window to available frame range
        if (sampleFrame < skipFramesFromStart) {
            // Shrinks the window by its overshoot before the start. Example: target frame 1,
            // threshold 3 and no skipped frames give sampleFrame -2, so six frames become four,
            // starting at 0.
            nSampleFrames += sampleFrame - skipFramesFromStart;
            sampleFrame = skipFramesFromStart;
        }

        // Trims the overshoot past the last usable frame. Example: 101 frames, none skipped,
        // target 100 gives 97 + 6 = 103, so two frames are cut and frames 97 to 100 remain.
        if (sampleFrame + nSampleFrames > nFrames-skipFramesFromEnd) {
            nSampleFrames -= (sampleFrame + nSampleFrames) - (nFrames-skipFramesFromEnd);
        }

        // A window left empty by clamping scores zero fitness.
        if (nSampleFrames < 1) {
            fitness = 0;
            return;
        }

        ResultFrame targetKeyframe = frames[0];

        float bestStatPositionError = float.MaxValue;
        float bestStatVelocityError = float.MaxValue;
        float bestStatTotalScore = float.MaxValue;
        float bestStatTargetTimeErr =  float.MaxValue;
        float bestStatRootErr =  float.MaxValue;

        for (int i = sampleFrame; i < sampleFrame + nSampleFrames; i++) {
            for (int m = 0; m < prioritizedErrors.Length; m++) {
                prioritizedErrors[m] = 1.0f;
            }

            ResultFrame sample = frames[i];

            // local positions and velocities
            float posError = 0;
            float velError = 0;

            // Both poses are measured from their own root, so overall translation does not count
            // as pose error; the root offset is scored separately after the bone loop.
            Vector3 targetRootPosition = targetPose.jointBodyPositions[0];
            Vector3 sampleRootPosition = sample.positions[0];

            for (int j = 0; j < rig.bones.Count; j++) {
                Vector3 desiredPosition = targetPose.jointBodyPositionsWithBoneless[j];
                Vector3 localDesiredPosition = desiredPosition-targetRootPosition;

                Vector3 simulationPosition = sample.positions[j];
                Vector3 localSimulationPosition = simulationPosition-sampleRootPosition;

                Vector3 positionErrorVector = localDesiredPosition-localSimulationPosition;

                var b = rig.bones[j];
                float bonePosError = positionErrorVector.sqrMagnitude;
                    
                // Velocities are compared as they are stored, not relative to the root.
                Vector3 desiredVelocity = targetPose.bodyVelocities[j];
                Vector3 simulationVelocity = sample.velocities[j];
                Vector3 velocityErrorVector = desiredVelocity - simulationVelocity;
                velError += velocityErrorVector.sqrMagnitude;
                    
                // A bone accepted by several groups has its error multiplied by each of their
                // multipliers in turn.
                for (int k = 0; k < positionPriorities.Count; k++) {
                    var priority = positionPriorities[k];
                    if (priority.isInGroup(rig, b.mecanimBone)) {
                        bonePosError *= priority.errorMultiplier;
                    }
                }
                posError += bonePosError;
            }

            Vector3 rootError = targetRootPosition-sampleRootPosition;
            float rootErrors = rootError.sqrMagnitude;

            float targetTimeError = 0;
            // Each squared error is divided by the square of its standard deviation. Example:
            // posError 0.02, velError 1 and rootErrors 0.09 with the default deviations give 2 + 1
            // + 1 = 4.
            float totalScore = posError / (jointLocStd * jointLocStd) + velError / (jointVelStd * jointVelStd) + rootErrors/(rootLocStd*rootLocStd);

            // The timing term is the absolute, not squared, gap between the frame time i *
            // timeStep and targetAbsoluteTime.
            if (targetAbsoluteTime > 0.01f) {
                targetTimeError = Mathf.Abs(i * timeStep - targetAbsoluteTime);

                totalScore += targetTimeError / (targetAbsoluteTimeStd * targetAbsoluteTimeStd);
            }
                
            if (totalScore < bestStatTotalScore) {
                bestStatTotalScore = totalScore;
                bestStatPositionError = posError;
                bestStatVelocityError = velError;
                bestSampleIndex = i;
                bestStatTargetTimeErr = targetTimeError;
                bestStatRootErr = rootErrors;
            }
        }

        if (errorDisplayMode == ErrorDisplayMode.CURRENT_BEST) {
            // The squared error summed over bones, divided by the bone count and then rooted,
            // gives a per-bone RMS error.
            jointVelErrDisplay = Mathf.Sqrt(bestStatVelocityError / rig.bones.Count);
            jointLocErrDisplay = Mathf.Sqrt(bestStatPositionError / rig.bones.Count);
            rootLocErrDisplay = bestStatRootErr;
            absoluteTimeErrDisplay = bestStatTargetTimeErr;
        }
            
        outputVariables[0] = (float)(1.0f/fitnessSum);
        // Maps the lowest score to a value between 0 and 1; the score 4 from the example above
        // gives exp(-2), about 0.135.
        fitness = Math.Exp(-0.5f * bestStatTotalScore);
        // Running maximum across calls; nothing in this class resets it.
        if(fitness>dispTestBestFitness)
        {
            dispTestBestFitness = fitness;
        }
        currentSelectedFrame = bestSampleIndex;

        if (errorDisplayMode == ErrorDisplayMode.CURRENT_BEST) {
            bestSelectedFrame = currentSelectedFrame;
            maxFramesOnBestSample = nFrames;
        }
    }

    public double dispTestBestFitness;

    public bool onlyVelocityErrorDisplayed;

    public float dispY;

    /// <summary>
    /// Without a pose it zeroes the single target and output, sets a unit deviation and disables
    /// scoring. With a pose it sets the target to 0 with a deviation of 100.
    /// </summary>
    public override void updateTargets(Rig rig)
    {
        if (targetPose == null) {
            for (int i = 0; i < nTargets; i++) {
                outputVariables[i] = targets[i] = 0;
                targetStdevs[i] = 1;
            }
            isTargets = false;
            return;
        }

        isTargets = true;
        
        targets[0] = 0;
        targetStdevs[0] = 100f; // high value to make other goals more important
        
    }

    /// <summary>
    /// Writes this goal's pose into the keyframe that targetKeyframe picks for targetRelativeTime.
    /// </summary>
    public void setInitialGuess(PinnedArray<float> initialGuesses, int guessStartIndex, Rig rig, List<Rig.BoneData> motoredBones, int nValuesPerFrame, float keyframeTime, int nKeyFrames, int nExtraParams)
    {
        if (targetPose == null) {
            Debug.LogWarning("Cannot set guess, no pose: "+targetRelativeTime);
            return;
        }
        Debug.Log("Goal: "+targetRelativeTime);

        setPoseGuess(initialGuesses, guessStartIndex, targetPose, targetKeyframe(nKeyFrames), rig, motoredBones, nValuesPerFrame, keyframeTime, nExtraParams);
    }

    /// <summary>
    /// Example: guessStartIndex 0, nValuesPerFrame 10, keyframe 2, eight motor angles and
    /// nExtraParams 1 write the angles to slots 20 to 27, skip slot 28 and store keyframeTime in
    /// slot 29.
    /// </summary>
    public static void setPoseGuess(PinnedArray<float> initialGuesses, int guessStartIndex, Pose pose, int keyframe, Rig rig, List<Rig.BoneData> motoredBones, int nValuesPerFrame, float keyframeTime, int nExtraParams) {
        int keyFrameValueIndex = guessStartIndex + nValuesPerFrame * keyframe;
        int motorCount = pose.motorAngles.Count;
        // Leaves the array untouched when the angle count, start index and extra parameters
        // together exceed its length.
        if (motorCount + keyFrameValueIndex + nExtraParams > initialGuesses.arr.Length) {
            Debug.LogError("Wrong number of angles for guess");
            return;
        }

        for (int i = 0; i < motorCount; i++) {
            initialGuesses[keyFrameValueIndex++] = pose.motorAngles[i];
        }

        Debug.Log("Guessed pose time: " +keyframeTime + " in param: "+(keyFrameValueIndex+nExtraParams) + " npreframe: "+nValuesPerFrame+" nextra: "+nExtraParams);
        initialGuesses[keyFrameValueIndex + nExtraParams] = keyframeTime;
    }

    public int targetKeyframe(int nKeyframes) {
        return Mathf.RoundToInt(targetRelativeTime * (nKeyframes - 1));
    }

    /// <summary>
    /// Walks the keyframes after startFromKeyframe. At each keyframe targeted by an active pose
    /// goal with a pose, it fills every value slot of the keyframes between it and the previous
    /// targeted keyframe by linear interpolation. Keyframes after the last targeted one are left as
    /// they are.
    /// </summary>
    public static void interpolateRemaningGuesses(MotionGoal[] goals, PinnedArray<float> initialGuesses, int guessStartIndex, Rig rig, List<Rig.BoneData> motoredBones, int nValuesPerFrame, int nKeyframes, int nExtraParams, float[] startingPose, float defaultKeyframeTime, int startFromKeyframe = -1) {

        
        int lastGuessKeyFrame = startFromKeyframe;
        for (int keyframe = startFromKeyframe+1; keyframe < nKeyframes; keyframe++) {
            bool isGuessed = false;
            foreach (var goal in goals) {
                MotionGoalGenericPose pg = goal as MotionGoalGenericPose;
                if (pg != null && pg.targetPose != null && pg.active) {
                    isGuessed |= pg.targetKeyframe(nKeyframes) == keyframe;
                }
            }
            if (isGuessed) {
                Debug.Log("Already pose: "+keyframe);
                // Adjacent targeted keyframes leave nothing in between to fill.
                if (keyframe - lastGuessKeyFrame <= 1) {
                    lastGuessKeyFrame = keyframe;
                    Debug.Log("No interpolation needed");
                    continue;
                }
                int nextGuessKeyFrame = keyframe;

                // Example: previous keyframe 2 and next 5 give a step of 1/4, so keyframe 3 gets t
                // = 0.5 and keyframe 4 gets t = 0.75 between the two endpoint values.
                float deltaTimePerInZero1 = 1.0f / (nextGuessKeyFrame-lastGuessKeyFrame+1);

                Debug.Log("Interpolate keyframes from "+lastGuessKeyFrame + " to "+nextGuessKeyFrame+" k: "+deltaTimePerInZero1);

                for (int i = 0; i < nValuesPerFrame; i++) {
                    float v1, v2;
                    // When the previous keyframe is 0 or there is none, the start values come from
                    // startingPose, except the last slot of each frame, which takes
                    // defaultKeyframeTime.
                    if (lastGuessKeyFrame <= 0) {
                        if (i == nValuesPerFrame - 1) {
                            v1 = defaultKeyframeTime; //something must be simulated, default keyframe time is forced to beginning
                        } else {
                            v1 = startingPose[i];
                        }
                    }
                    else {
                        v1 = initialGuesses[guessStartIndex+lastGuessKeyFrame*nValuesPerFrame+i];
                    }
                    v2 = initialGuesses[guessStartIndex+nextGuessKeyFrame*nValuesPerFrame+i];
                    for (int j = lastGuessKeyFrame+1; j < nextGuessKeyFrame; j++) {
                        float tInZero1 = (j-lastGuessKeyFrame+1)*deltaTimePerInZero1;
                        float v = Mathf.Lerp(v1, v2, tInZero1);
                        initialGuesses[guessStartIndex+j*nValuesPerFrame+i] = v;
                    }
                }
                lastGuessKeyFrame = keyframe;
            }
        }
    }

    public override string ToString()
    {
        return "PoseGoal(" + targetRelativeTime + ")";
    }
}
