/*
 * Scores how closely simulated result frames match a target pose, for use as an optimizer goal.
 * Awake sizes the target, output and stdev arrays as three back-to-back sections: global targets,
 * bone-angle targets and bone-position targets. updateTargets fills the targets and stdevs.
 * updateOutputs scans a window of frames around a mode-dependent pivot frame and scores each frame
 * from foot positions, velocities, body height and distance travelled, then writes outputs for the
 * lowest-error frame. Static helpers classify pose modes and seed an initial-guess array, one
 * keyframe from a pose and the keyframes between by linear interpolation.
 */
using UnityEngine;
using RennoVex;
using System;
using System.Collections.Generic;

public class MotionGoalPoseOld : MotionGoal
{
    /// <summary>
    /// Multiplier on stdev for the body-height target set in updateTargets.
    /// </summary>
    public float yStdevMul = 0.2f;
    /// <summary>
    /// Base standard deviation: each target's stdev is its own multiplier times this value, e.g.
    /// positionStdevMul 0.1 with stdev 0.5 gives 0.05.
    /// </summary>
    public float stdev = 0.5f;
    /// <summary>
    /// When true, Awake adds a global target for the offset between the chosen frame and the pivot
    /// frame, and updateOutputs writes that offset.
    /// </summary>
    public bool minimizeFrameThreshold = true;
    public float frameTresholdStdevMul = 2.0f;

    public Pose target;
    public Pose startingPose;
    public PoseTargetMode mode;
    public TargetMode targetMode;

    /// <summary>
    /// Foot errors for the current frame: slot 0 is always 0 for the first foot found, and slot 1
    /// holds the second foot's error. Its length also fixes how many position outputs are written
    /// before the travel error.
    /// </summary>
    float[] positionErrors = new float[2];
    [HideInInspector]
    public float bodyY;
    public float displayYError;
    public float bodyYdisp;
    public float bodyTargetYdisp;
    [HideInInspector]
    public float bodyYError;
    public float bodyYStdev;
    /// <summary>
    /// Index into result positions and velocities: its y is compared with bodyY, and its x velocity
    /// is stored in xVelocity.
    /// </summary>
    public int bodyYIndex;

    /// <summary>
    /// Optional y target per bone index starting at 0; each absolute difference d multiplies the
    /// frame error by a shared factor of 1 plus the sum of d squared.
    /// </summary>
    public float[] boneYCoords = null;

    public float angleStdevMul = 0.1f;
    public float positionStdevMul = 0.1f;

    /// <summary>
    /// Any nonzero value turns on the x-velocity target (see isTargetXVelocity); in EndCopyStart
    /// mode updateOutputs overwrites it from the copied frame.
    /// </summary>
    public float targetXVelocity = 2.0f;
    public float targetXVelocityStdevMul = 1.0f;

    /// <summary>
    /// Frame index kept by the last updateOutputs. Other goals read it through their copyFrom
    /// field.
    /// </summary>
    public int selectedFrame = -1;
    /// <summary>
    /// Scales the expected travel distance, both for foot targets and for the root's x
    /// displacement.
    /// </summary>
    public float distanceMultiplier = 0.8f;

    public BoneMode boneMode;
    /// <summary>
    /// Half-width of the window of frames searched on each side of the pivot frame.
    /// </summary>
    public int frameThreshold;
    public int displayFrameTreshold;

    public float displayPositionError;
    public float displayKneeError;
    public float firstConvertedError;
    public float displayVelocityError;


    /// <summary>
    /// Rig bone indices whose angle deltas become the angle outputs, filled in order by
    /// updateTargets.
    /// </summary>
    int[] targetBoneIndices;
    /// <summary>
    /// Result angle minus target angle, written at the bone's index; updateTargets sizes it to the
    /// target's motor-angle count.
    /// </summary>
    float[] angleDeltas;
    public Vector2 dispFrontFootTarget;
    public Vector2 dispFrontFootResult;
    public Vector2 dispBackFootTarget;
    public Vector2 dispBackFootResult;
    public Vector2 dispStartPos;
    public string frontFoot;
    /// <summary>
    /// Balances y against x in foot distances: below 1 it shrinks y and grows x, above 1 it does
    /// the reverse through 2 minus the value.
    /// </summary>
    public float yOverXPosImportance = 1;
    public float velocityErrorImportance = 0.05f;
    [HideInInspector]
    public MotionGoalPoseNew copyFrom;

    public float targetXVelocityError;
    public float xVelocity;
    public float dispMoveXError;



    /// <summary>
    /// Section sizes set by Awake; every flat index into targets, outputs and stdevs is derived
    /// from them.
    /// </summary>
    int numGlobalTargets;
    int numBoneAngleTargets;
    int numBonePositionTargets;

    public int displayCopyFromFrame;
    public float distanceMoved;
    /// <summary>
    /// Set by updateTargets when a target pose exists; updateOutputs does nothing until it is true.
    /// </summary>
    bool isTargets = false;

    public int displayTargetFrameIndex;
    [HideInInspector]
    public float displayPositionErrorStdev;
    public float displayAngleError;
    [HideInInspector]
    public float displayAngleStdev;
    [HideInInspector]
    public bool isHalfLoop = false;

    /// <summary>
    /// The static predicates group PoseTargetMode values, and a mode can belong to several groups,
    /// e.g. LoopMid is both full-loop and mirrored.
    /// </summary>
    public static bool isHalfLoopPose(PoseTargetMode mode)
    {
        return mode == PoseTargetMode.MidPassingPosition || mode == PoseTargetMode.MirroredEnd;
    }

    public static bool isFullLoopPose(PoseTargetMode mode)
    {
        return mode == PoseTargetMode.FirstQuarterPassingPosition || mode == PoseTargetMode.LoopMid || mode == PoseTargetMode.LastQuarterPassingPosition || mode == PoseTargetMode.End;
    }

    public static bool isMirroredPose(PoseTargetMode mode)
    {
        return mode == PoseTargetMode.LoopMid || mode == PoseTargetMode.MirroredEnd || mode == PoseTargetMode.LastQuarterPassingPosition;
    }

    /// <summary>
    /// End poses make updateOutputs compare foot velocities with frame 0.
    /// </summary>
    public static bool isEndPose(PoseTargetMode mode)
    {
        return mode == PoseTargetMode.End || mode == PoseTargetMode.EndCopyStart || mode == PoseTargetMode.MirroredEnd;
    }

    public static bool isPassingPositionPose(PoseTargetMode mode)
    {
        return mode == PoseTargetMode.MidPassingPosition || mode == PoseTargetMode.FirstQuarterPassingPosition || mode == PoseTargetMode.LastQuarterPassingPosition;
    }

    /// <summary>
    /// Counts the three fixed global targets (body height, grouped angles, head angles) plus the
    /// optional frame-offset and x-velocity targets. For example, with both options on and
    /// Positions mode there are 5 global, 0 angle and 3 position targets, 8 in all.
    /// </summary>
    void Awake()
    {
        numGlobalTargets = 3;
        if (minimizeFrameThreshold)
        {
            numGlobalTargets++;
        }
        if (isTargetXVelocity)
        {
            numGlobalTargets++;
        }

        if (targetMode != TargetMode.Positions)
        {
            // Six angle targets, or 13 in BoneMode.All. updateTargets fills targetBoneIndices with
            // a counter, so the rig must not yield more qualifying bones than this.
            numBoneAngleTargets = 6;
            if (boneMode == BoneMode.All)
            {
                numBoneAngleTargets += 7;
            }
        }
        else
        {
            numBoneAngleTargets = 0;
        }

        if (targetMode != TargetMode.Angles)
        {
            // Three position targets: the two foot errors plus the travel error distEE.
            numBonePositionTargets = 3;
        }
        else
        {
            numBonePositionTargets = 0;
        }

        nTargets = numGlobalTargets + numBoneAngleTargets + numBonePositionTargets;

        targetBoneIndices = new int[numBoneAngleTargets];

        targets = new float[nTargets];
        outputVariables = new float[nTargets];
        targetStdevs = new float[nTargets];
    }

    /// <summary>
    /// The setters and getters map a section-relative index to the flat arrays: globals start at 0,
    /// angles start after numGlobalTargets, and positions start after both.
    /// </summary>
    void setGlobalOutput(int index, float value)
    {
        outputVariables[index] = value;
    }

    void setAngleOutput(int index, float value)
    {
        outputVariables[numGlobalTargets + index] = value;
    }

    void setPositionOutput(int index, float value)
    {
        outputVariables[(numGlobalTargets + numBoneAngleTargets) + index] = value;
    }

    /// <summary>
    /// Each target's stdev is stored as its multiplier times the shared stdev.
    /// </summary>
    void setGlobalTarget(int index, float value, float stdevMul)
    {
        targets[index] = value;
        targetStdevs[index] = stdevMul * stdev;
    }

    float getGlobalTarget(int index)
    {
        return targets[index];
    }

    void setAngleTarget(int index, float value, float stdevMul)
    {
        int offset = numGlobalTargets + index;
        targets[offset] = value;
        targetStdevs[offset] = stdevMul * stdev;
    }

    float getAngleStdev(int index)
    {
        int offset = numGlobalTargets + index;
        return targetStdevs[offset];
    }

    void setPositionTarget(int index, float value, float stdevMul)
    {
        int offset = ((numGlobalTargets + numBoneAngleTargets)) + index;
        targets[offset] = value;
        targetStdevs[offset] = stdevMul * stdev;
    }

    float getPositionStdev(int index)
    {
        int offset = ((numGlobalTargets + numBoneAngleTargets)) + index;
        return targetStdevs[offset];
    }

    /// <summary>
    /// Places the pivot by integer division of the last frame index. For nFrames 9 this gives 2 for
    /// FirstQuarter, 4 for LoopMid or MidPassing, 6 for LastQuarter, and 8 for End. It returns -1
    /// for modes the loop type does not accept.
    /// </summary>
    public int getStartFrameIndex(int nFrames, bool isHalfLoop)
    {
        int index;

        if (isHalfLoop)
        {
            switch (mode)
            {
                case PoseTargetMode.MirroredEnd: index = nFrames - 1; break;
                case PoseTargetMode.MidPassingPosition: index = (nFrames - 1) / 2; break;
                default:
                    Debug.LogError("Target not supported in half loop: " + mode);
                    return -1;
            }
        }
        else
        { // full loop
            switch (mode)
            {
                case PoseTargetMode.MirroredEnd:
                    Debug.LogError("Target not supported in full loop: " + mode);
                    return -1;
                case PoseTargetMode.FirstQuarterPassingPosition: index = (nFrames - 1) / 4; break;
                case PoseTargetMode.LoopMid: index = (nFrames - 1) / 2; break;
                case PoseTargetMode.LastQuarterPassingPosition: index = (3 * (nFrames - 1)) / 4; break;
                case PoseTargetMode.End: index = nFrames - 1; break;
                case PoseTargetMode.EndCopyStart: index = nFrames - 1; break;
                default:
                    return -1;
            }
        }
        return index;
    }

    /// <summary>
    /// Returns 1, so updateOutputs widens its search to the window around the pivot.
    /// </summary>
    public int getProcessedFramesCount(int nFrames)
    {
        return 1;
    }

    /// <summary>
    /// Scores each frame in the window, keeps the one with the lowest combined error, and writes
    /// that frame's outputs and display fields. errorDisplay ends as that minimum error.
    /// </summary>
    public override void updateOutputs(Rig rig, ResultFrame[] frames, int nFrames)
    {
        if (nFrames == 0)
        {
            Debug.LogWarning("Not enough frames");
            return;
        }

        if (target == null || isTargets == false)
        {
            return;
        }
        float minError = float.MaxValue;
        bool anyFrameKept = false;

        int pivotIndex = getStartFrameIndex(nFrames, isHalfLoop);
        int startIndex = pivotIndex;
        int count = getProcessedFramesCount(nFrames);

        if (startIndex < 0 || count < 0)
        {
            Debug.LogError("Unknown mode: " + mode);
            return;
        }

        // The window is pivot ± frameThreshold, clipped to the frame range. For example, pivot 8,
        // threshold 2 and nFrames 9 give start 6 and count 5, clipped to 3 (frames 6 to 8).
        if (count == 1)
        {
            startIndex -= frameThreshold;
            count += 2 * frameThreshold;
            if (startIndex < 0)
            {
                count += startIndex;
                startIndex = 0;
            }
            if (startIndex + count > nFrames)
            {
                count -= (startIndex + count - nFrames);
            }
            // Clipping can shrink count below 1; at least one frame is always evaluated.
            if (count < 1)
            {
                count = 1;
            }
        }
        // Frame chosen by the copyFrom goal, or 0. It is read once, so every frame in the window
        // is compared with the same source frame.
        int copyFromFrame = copyFrom == null ? 0 : copyFrom.selectedFrame;
        displayCopyFromFrame = copyFromFrame;
        for (int frameIndex = startIndex; frameIndex < startIndex + count; frameIndex++)
        {
            // Error starts at 1 because later terms multiply it. The final subtraction of 1 makes
            // a frame whose terms are all zero score 0.
            float error = 1;
            float groupedAngleErrors = 0;
            int numPositionErrors = 0;
            float kneeError = 0;

            float velocityErrors = 0;


            ResultFrame result = frames[frameIndex];

            Vector3? resultFront = null;
            Vector3? targetFront = null;
            Vector3? resultFrontV = null;
            Vector3? targetFrontV = null;
            Vector3? startPos = null;
            Vector3? startFront = null;
            string frontFoot = string.Empty;

            float distMoved = 0;
            int numVelocityErrors = 0;
            Vector3 dispDispFrontFoot = Vector3.zero;
            Vector3 dispDispFrontTarget = Vector3.zero;
            Vector3 dispDispBackFoot = Vector3.zero;
            Vector3 dispDispBackTarget = Vector3.zero;
            Vector3 dispDispStartPos = Vector3.zero;
            Vector3 targetBackFoot = Vector3.zero;
            Vector3 targetFrontFoot = Vector3.zero;
            string frontFootDisplayName = string.Empty;


            // Motor angles are laid out per freedom in bone order, so motorIndex keeps advancing
            // across bones. The loop starts at bone 1, so bone 0 adds no angle or foot terms.
            int motorIndex = 0;
            for (int j = 1; j < rig.bones.Count; j++)
            {
                Rig.BoneData bone = rig.bones[j];
                Rig.BoneData.Category category = bone.category;

                float totalAngleErrors = 0;
                if (numBoneAngleTargets != 0)
                {
                    if (bone.motor != null)
                    {
                        for (int freedom = 0; freedom < bone.numFreedoms; freedom++)
                        {
                            float angle = result.motorAngles[motorIndex];
                            float targetAngle = target.motorAngles[motorIndex];
                            float angleDelta = angle - targetAngle;
                            totalAngleErrors = angleDelta;
                            angleDeltas[j] = angleDelta;

                            motorIndex++;
                        }
                    }
                }

                // Bones in category All always count; others count only in BoneMode.All. A
                // counting bone adds its angle term and foot checks to error. A non-counting bone
                // adds its angle term to groupedAngleErrors only in LegsAndGrouped mode.
                bool isAll = false;
                switch (category)
                {
                    case Rig.BoneData.Category.All: isAll = true; break;
                    default: isAll = boneMode == BoneMode.All; break;
                }
                if (isAll)
                {
                    if (numBonePositionTargets != 0)
                    {
                        // Feet are found by rigidbody name. The first foot becomes the reference,
                        // with slot error 0, and the second foot is scored against it.
                        if (rig.bones[j].rb.name.Contains("Foot"))
                        {
                            Vector3 pos = result.positions[j];
                            if (resultFront == null)
                            {
                                resultFront = pos;

                                positionErrors[numPositionErrors++] = 0;

                                // With copyFrom set, the reference foot's target position and
                                // velocity come from the copied frame. Otherwise the position
                                // comes from the target pose, and a velocity is set only for end
                                // poses.
                                if (copyFrom != null)
                                {
                                    ResultFrame copyResult = frames[copyFromFrame];
                                    targetFront = copyResult.positions[j];
                                    resultFrontV = result.velocities[j];
                                    targetFrontV = copyResult.velocities[j];

                                }
                                else
                                {
                                    targetFront = target.jointBodyPositions[j];
                                }


                                if (isEndPose(mode))
                                {
                                    resultFrontV = result.velocities[j];
                                    targetFrontV = frames[0].velocities[j];
                                }
                                // The frame-0 position of the reference foot is needed only when
                                // travel is measured, which a nonzero distanceMoved turns on.
                                if (distanceMoved != 0)
                                {
                                    startPos = frames[0].positions[j];
                                }
                                startFront = startingPose.jointBodyPositions[j];
                                frontFoot = rig.bones[j].rb.name;
                            }
                            else
                            {
                                float velocityError = 0;
                                float distE = 0;
                                Vector3? resultBackV = null;
                                Vector3? targetBackV = null;

                                Vector3? target_;
                                Vector3? startTarget;

                                if (copyFrom != null)
                                {
                                    ResultFrame copyResult = frames[copyFromFrame];
                                    target_ = startTarget = copyResult.positions[j];
                                    resultBackV = result.velocities[j];
                                    targetBackV = copyResult.velocities[j];
                                }
                                else
                                {
                                    target_ = target.jointBodyPositions[j];
                                    startTarget = startingPose.jointBodyPositions[j];
                                }

                                // For end poses, the expected velocities are frame 0's velocities
                                // with z negated and swapped between the feet. This foot's frame-0
                                // velocity becomes the reference foot's target, and vice versa.
                                if (isEndPose(mode))
                                {
                                    resultBackV = result.velocities[j];

                                    var startV = frames[0].velocities[j];
                                    var frontV = targetFrontV.Value;

                                    startV.z *= -1;
                                    frontV.z *= -1;


                                    targetBackV = frontV;
                                    targetFrontV = startV;
                                }

                                // Compares the velocity difference between the two feet in the
                                // result with that in the target, scaled by
                                // velocityErrorImportance and passed to evaluateGoodEnough. It
                                // only runs when a second-foot velocity was set.
                                if (resultBackV != null)
                                {
                                    Vector3 resultDeltaV = resultFrontV.Value - resultBackV.Value;
                                    Vector3 targetDeltaV = targetFrontV.Value - targetBackV.Value;

                                    velocityError = (targetDeltaV - resultDeltaV).magnitude * velocityErrorImportance;
                                    velocityError = MotionGoal.evaluateGoodEnough(velocityError, 0.1f, 0.5f, 1.0f, 2f);
                                    velocityErrors += velocityError;
                                    numVelocityErrors++;
                                }

                                if (distanceMoved != 0)
                                {
                                    // The start point is whichever foot had the smaller x at frame
                                    // 0.
                                    Vector3 startPosition = frames[0].positions[j];
                                    if (startPos.Value.x < startPosition.x)
                                    {
                                        dispDispStartPos = startPos.Value;
                                    }
                                    else
                                    {
                                        dispDispStartPos = startPosition;
                                    }

                                    Vector3 startFrontPos;
                                    Vector3 startBackPos;
                                    // Feet are ordered by target x: the foot with the larger
                                    // target x is treated as front, and the result and starting
                                    // positions are assigned to match.
                                    if (targetFront.Value.x < target_.Value.x)
                                    {
                                        dispDispBackFoot = resultFront.Value;
                                        dispDispFrontFoot = pos;
                                        targetBackFoot = targetFront.Value;
                                        targetFrontFoot = target_.Value;

                                        frontFootDisplayName = rig.bones[j].rb.name;

                                        startFrontPos = startTarget.Value;
                                        startBackPos = startFront.Value;
                                    }
                                    else
                                    {
                                        dispDispBackFoot = pos;
                                        dispDispFrontFoot = resultFront.Value;
                                        targetBackFoot = target_.Value;
                                        targetFrontFoot = targetFront.Value;

                                        frontFootDisplayName = frontFoot;

                                        startFrontPos = startFront.Value;
                                        startBackPos = startTarget.Value;
                                    }

                                    // Expected forward offset of the back foot from the start, per
                                    // mode. For example, End with a target stride of 0.4 gives
                                    // 0.8, and distanceMultiplier 0.8 makes it 0.64. End,
                                    // EndCopyStart and MirroredEnd also set distMoved, which is
                                    // scaled later.
                                    float multiplierOffset = 0;
                                    if (isMirroredPose(mode))
                                    {
                                        multiplierOffset = targetFrontFoot.x - targetBackFoot.x;
                                        if (mode == PoseTargetMode.MirroredEnd)
                                        {
                                            distMoved = multiplierOffset;
                                        }
                                    }
                                    else if (mode == PoseTargetMode.FirstQuarterPassingPosition)
                                    {
                                        multiplierOffset = targetFrontFoot.x - targetBackFoot.x - (startFrontPos.x - startBackPos.x);
                                    }
                                    else if (mode == PoseTargetMode.MidPassingPosition)
                                    {
                                        multiplierOffset = (targetFrontFoot.x - targetBackFoot.x) - (startFrontPos.x - startBackPos.x);
                                    }
                                    else if (mode == PoseTargetMode.LastQuarterPassingPosition)
                                    {
                                        multiplierOffset = 2 * ((targetFrontFoot.x - targetBackFoot.x) - (startFrontPos.x - startBackPos.x));
                                    }
                                    else if (mode == PoseTargetMode.End || mode == PoseTargetMode.EndCopyStart)
                                    {
                                        multiplierOffset = (2 * (targetFrontFoot.x - targetBackFoot.x));
                                        distMoved = multiplierOffset;
                                    }
                                    multiplierOffset *= distanceMultiplier;


                                    // The back target sits multiplierOffset ahead of the start,
                                    // and the front target adds the target stride. Both take z
                                    // from their result foot, so z never adds distance.
                                    dispDispBackTarget = new Vector3(dispDispStartPos.x + multiplierOffset, dispDispStartPos.y, dispDispBackFoot.z);
                                    dispDispFrontTarget = new Vector3(dispDispBackTarget.x + (targetFrontFoot.x - targetBackFoot.x), dispDispStartPos.y + (targetFrontFoot.y - targetBackFoot.y), dispDispFrontFoot.z);
                                    Vector3 distFront = dispDispFrontFoot - dispDispFrontTarget;
                                    Vector3 distBack = dispDispBackFoot - dispDispBackTarget;

                                    // Example: importance 0.5 halves the y component and doubles
                                    // x; importance 1.5 gives mul 0.5, which doubles y and halves
                                    // x.
                                    if (yOverXPosImportance < 1)
                                    {
                                        distFront.y *= yOverXPosImportance;
                                        distFront.x /= yOverXPosImportance;

                                        distBack.y *= yOverXPosImportance;
                                        distBack.x /= yOverXPosImportance;
                                    }
                                    else if (yOverXPosImportance > 1)
                                    {
                                        float mul = 2 - yOverXPosImportance;
                                        distFront.y /= mul;
                                        distFront.x *= mul;

                                        distBack.y /= mul;
                                        distBack.x *= mul;
                                    }

                                    float frontDistance = distFront.magnitude;
                                    float backDistance = distBack.magnitude;

                                    // Combined as (1 + front)(1 + back) − 1, which equals front +
                                    // back + front·back. If one term is zero, the result is the
                                    // other term.
                                    float dFront = (1.0f + MotionGoal.evaluateGoodEnough(frontDistance, 0.1f, 0.1f, 0.3f, 10f));
                                    float dBack = (1.0f + MotionGoal.evaluateGoodEnough(backDistance, 0.1f, 0.1f, 0.15f, 50f));
                                    distE = dFront * dBack - 1.0f;

                                    // A result whose front foot, by target order, is behind its
                                    // back foot in x has its error quadrupled.
                                    if (dispDispFrontFoot.x < dispDispBackFoot.x)
                                    {

                                        distE *= 4;
                                    }
                                }
                                else
                                {
                                    // Used when no travel is expected: the result stride is
                                    // compared with the target stride.
                                    Vector3 originalResultDist = resultFront.Value - pos;
                                    // Each axis whose stride sign differs between result and
                                    // target multiplies the whole difference vector by 2.5. A flip
                                    // on both axes therefore scales it by 6.25.
                                    Vector3 originalTargetDist = targetFront.Value - target_.Value;
                                    Vector3 distM = originalTargetDist - originalResultDist;
                                    if ((originalResultDist.x < 0) != (originalTargetDist.x < 0))
                                    {
                                        distM *= 2.5f;
                                    }
                                    if ((originalResultDist.y < 0) != (originalTargetDist.y < 0))
                                    {
                                        distM *= 2.5f;
                                    }

                                    float xMul = MotionGoal.evaluateGoodEnough(distM.x, 0.1f, 0.1f, 0.3f, 5f);
                                    float yMul = MotionGoal.evaluateGoodEnough(distM.y, 0.1f, 0.1f, 0.3f, 5f);

                                    // The x, y and velocity terms are combined multiplicatively,
                                    // the same way as the front and back distances in the travel
                                    // branch.
                                    distE = (1.0f + Mathf.Abs(xMul)) * (1.0f + Mathf.Abs(yMul)) * (1.0f + Mathf.Abs(velocityError)) - 1.0f;
                                }
                                // The foot error is stored for output and added to the frame error
                                // squared.
                                positionErrors[numPositionErrors++] = distE;
                                error += distE * distE;

                            }
                        }
                        else
                        {
                            // For counting bones that are not feet, a name containing "Knee" keeps
                            // that bone's angle term for display.
                            if (rig.bones[j].rb.name.Contains("Knee"))
                            {
                                kneeError = totalAngleErrors;
                            }
                        }
                    }

                    error += totalAngleErrors;
                }
                else if (boneMode == BoneMode.LegsAndGrouped)
                {
                    groupedAngleErrors += totalAngleErrors;
                }
            }

            // yError is target height minus current body height, shaped by evaluateGoodEnough, and
            // then applied as a factor of 1 plus yError squared.
            float currentBodyY = result.positions[bodyYIndex].y;
            float yError = getGlobalTarget(0) - currentBodyY;
            yError = MotionGoal.evaluateGoodEnough(yError, 0.13f, 0.0f, 0.25f, 15f);


            error *= 1 + yError * yError;


            float headAngleErrors = 0;

            error *= (1 + headAngleErrors * headAngleErrors);

            if (boneYCoords != null)
            {
                float multiply = 1;
                for (int i = 0; i < boneYCoords.Length; i++)
                {
                    float d = Math.Abs(result.positions[i].y - boneYCoords[i]);
                    multiply += d * d;
                }

                error *= multiply;
            }


            // Compares expected travel (distMoved times distanceMultiplier) with bone 0's x
            // displacement since frame 0. For example, 0.64 expected and 0.5 moved passes 0.14 to
            // evaluateGoodEnough. Backward movement multiplies the shaped error by 10.
            float distEE = 0;
            if (distMoved != 0)
            {
                distMoved *= distanceMultiplier;

                float movedX = result.positions[0].x - (frames[0].positions[0].x);
                distEE = MotionGoal.evaluateGoodEnough(distMoved - movedX, 0.1f, 0.1f, 0.2f, 40f);
                if (movedX < 0)
                {
                    distEE *= 10;
                }
                error *= (1 + distEE);
            }
            error -= 1;

            // The first frame is always kept, and later frames are kept only when they do not score
            // worse.
            if (anyFrameKept && error > minError)
            {
                continue;
            }
            minError = error;
            anyFrameKept = true;

            // Display fields and outputs are written only for a kept frame, so after the loop they
            // describe the best frame.
            displayYError = yError;
            bodyYdisp = currentBodyY;
            bodyTargetYdisp = getGlobalTarget(0);
            if (errorDisplayMode == ErrorDisplayMode.CURRENT_BEST)
            {
                bodyYError = currentBodyY - bodyTargetYdisp;
                bodyYStdev = targetStdevs[0];
            }
            selectedFrame = frameIndex;

            displayTargetFrameIndex = pivotIndex;

            int outputIdx = 0;
            // The output is the target minus the shaped yError, so its difference from target 0
            // (bodyY) is yError itself.
            setGlobalOutput(outputIdx++, getGlobalTarget(0) - yError);
            setGlobalOutput(outputIdx++, groupedAngleErrors);
            setGlobalOutput(outputIdx++, headAngleErrors);
            if (minimizeFrameThreshold)
            {
                // Signed offset from the pivot, e.g. pivot 8 and chosen frame 6 give −2, compared
                // with target 0.
                setGlobalOutput(outputIdx++, frameIndex - pivotIndex);
                displayFrameTreshold = frameIndex - pivotIndex;
            }

            this.xVelocity = result.velocities[bodyYIndex].x;

            if (isTargetXVelocity)
            {
                // In EndCopyStart mode the target x velocity is taken from the copied frame and
                // stored back into the field.
                if (mode == PoseTargetMode.EndCopyStart)
                {
                    targetXVelocity = frames[copyFromFrame].velocities[bodyYIndex].x;
                

                }
                float velocityError = targetXVelocity - xVelocity;

                setGlobalOutput(outputIdx++, velocityError);
                // Squared error normalised by its stdev squared, e.g. error 0.5, stdev 0.5 and
                // multiplier 1 give 0.25 / 0.25 = 1.
                this.targetXVelocityError = (velocityError * velocityError) / ((targetXVelocityStdevMul * stdev) * (targetXVelocityStdevMul * stdev));
            }

            if (numBoneAngleTargets != 0)
            {
                for (int i = 0; i < targetBoneIndices.Length; i++)
                {
                    int boneIndex = targetBoneIndices[i];
                    float err = angleDeltas[boneIndex];

                    // Each angle delta of a listed bone is shaped and written in the same order
                    // that updateTargets listed the bones.
                    err = MotionGoal.evaluateGoodEnough(err, 10f, 0.2f, 25f, 5f);

                    setAngleOutput(i, err);
                    displayAngleError += err;
                }
                displayAngleError /= targetBoneIndices.Length;
                displayAngleStdev = angleStdevMul * stdev;
            }

            if (errorDisplayMode == ErrorDisplayMode.CURRENT_BEST)
            {
                displayPositionError = 0;
            }
            // Writes the foot errors, then distEE in the slot after them, matching the
            // positionErrors.Length + 1 targets set in updateTargets.
            if (numBonePositionTargets != 0)
            {
                float displayStdev = 0;
                for (int i = 0; i < positionErrors.Length; i++)
                {
                    float err = positionErrors[i];
                    setPositionOutput(i, err);
                    if (errorDisplayMode == ErrorDisplayMode.CURRENT_BEST)
                    {
                        displayPositionError += Mathf.Abs(err);
                        displayStdev += getPositionStdev(i);
                    }
                }
                if (errorDisplayMode == ErrorDisplayMode.CURRENT_BEST)
                {
                    displayPositionError /= positionErrors.Length;
                    displayPositionErrorStdev = displayStdev / positionErrors.Length;
                }
                setPositionOutput(positionErrors.Length, distEE);
                dispMoveXError = distEE;
                dispFrontFootTarget = dispDispFrontTarget;
                dispFrontFootResult = dispDispFrontFoot;
                dispBackFootTarget = dispDispBackTarget;
                dispBackFootResult = dispDispBackFoot;
                dispStartPos = dispDispStartPos;
                this.frontFoot = frontFootDisplayName;
                displayKneeError = kneeError;
                // The velocity display averages only the velocity terms actually computed, and is
                // 0 when there were none.
                if (numVelocityErrors > 0)
                {
                    displayVelocityError = velocityErrors / numVelocityErrors;
                }
                else
                {
                    displayVelocityError = 0;
                }
            }
        }
        errorDisplay = minError;
    }

    /// <summary>
    /// Turned on by a nonzero targetXVelocity or by EndCopyStart mode. Awake and updateTargets both
    /// read it to lay out the global section.
    /// </summary>
    bool isTargetXVelocity
    {
        get
        {
            return targetXVelocity != 0 || mode == PoseTargetMode.EndCopyStart;
        }
    }

    /// <summary>
    /// Without a target pose, this zeroes targets and outputs, sets every stdev to 1, and clears
    /// isTargets so updateOutputs returns early.
    /// </summary>
    public override void updateTargets(Rig rig)
    {
        if (target == null)
        {
            for (int i = 0; i < nTargets; i++)
            {
                outputVariables[i] = targets[i] = 0;
                targetStdevs[i] = 1;
            }
            isTargets = false;
            return;
        }
        isTargets = true;
        if (angleDeltas == null || angleDeltas.Length != target.motorAngles.Count)
        {
            angleDeltas = new float[target.motorAngles.Count];
        }



        // Global targets in output order: body height, grouped angles, head angles, then the
        // optional frame offset and x velocity. updateOutputs writes outputs in this same order.
        int globalArgIndex = 0;
        setGlobalTarget(globalArgIndex++, this.bodyY, yStdevMul);
        setGlobalTarget(globalArgIndex++, 0, 1);
        setGlobalTarget(globalArgIndex++, 0, 0.1f);
        if (minimizeFrameThreshold)
        {
            setGlobalTarget(globalArgIndex++, 0, frameTresholdStdevMul);
        }
        if (isTargetXVelocity)
        {
            setGlobalTarget(globalArgIndex++, 0, targetXVelocityStdevMul);
        }

        if (numBoneAngleTargets != 0)
        {
            int i = 0;
            // Uses the same counting filter as updateOutputs; i advances only for qualifying
            // bones, and each one gets a zero-angle target.
            for (int j = 0; j < rig.bones.Count; j++)
            {
                Rig.BoneData bone = rig.bones[j];
                if (boneMode != BoneMode.All && bone.category != Rig.BoneData.Category.All)
                {
                    continue;
                }

                targetBoneIndices[i] = j;
                setAngleTarget(i, 0, angleStdevMul);
                i++;
            }
        }
        if (numBonePositionTargets != 0)
        {
            // One slot per foot error plus one for the travel error.
            for (int i = 0; i < positionErrors.Length + 1; i++)
            {
                setPositionTarget(i, 0, positionStdevMul);
            }
        }
    }

    public int targetKeyframe(int nKeyFrames, bool isHalfLoop)
    {
        return getStartFrameIndex(nKeyFrames,isHalfLoop);
    }

    /// <summary>
    /// Needs a target pose and a valid keyframe for the mode; otherwise it logs a warning and
    /// leaves the guesses untouched.
    /// </summary>
    public void setInitialGuess(PinnedArray<float> initialGuesses, Rig rig, List<Rig.BoneData> motoredBones, int nValuesPerFrame, float keyframeTime, int nKeyFrames, int nExtraParams, bool isHalfLoop)
    {
        if (target == null)
        {
            Debug.LogWarning("Cannot set guess, no pose: " + mode);
            return;
        }
        int keyframe = targetKeyframe(nKeyFrames, isHalfLoop);
        if (keyframe < 0)
        {
            Debug.LogWarning("Cannot set keyframe");
            return;
        }
        Debug.Log("Goal: " + mode);
        setPoseGuess(initialGuesses, target, keyframe, rig, motoredBones, nValuesPerFrame, keyframeTime, nExtraParams);
    }

    /// <summary>
    /// Writes one keyframe's block, starting at nValuesPerFrame times keyframe. Each motored bone
    /// with freedoms gets its pose angle in degrees, and the index advances by its freedom count.
    /// keyframeTime goes nExtraParams slots after the last angle.
    /// </summary>
    public static void setPoseGuess(PinnedArray<float> initialGuesses, Pose pose, int keyframe, Rig rig, List<Rig.BoneData> motoredBones, int nValuesPerFrame, float keyframeTime, int nExtraParams)
    {
        int guessIndex = nValuesPerFrame * keyframe;

        for (int j = 0; j < motoredBones.Count; j++)
        {
            Rig.BoneData bone = motoredBones[j];

            if (bone.numFreedoms == 0)
            {
                continue;
            }

            Quaternion? rotation = null;

            // The rig bone is matched by reference to find its index in the pose's rotation list.
            for (int i = 0; i < rig.bones.Count; i++)
            {
                if (rig.bones[i] == bone)
                {
                    rotation = pose.localRotations[i];
                    break;
                }
            }

            // A bone missing from the rig is logged and does not advance guessIndex, so later
            // bones shift down one block.
            if (rotation == null)
            {
                Debug.LogError("Could not find bone: " + bone.rb.name);
            }
            else
            {
                float angle = Mathf.Rad2Deg * Pose.quatToAngle(rotation.Value, bone);
                initialGuesses[guessIndex] = angle;
                guessIndex += bone.numFreedoms;
            }
        }
        initialGuesses[guessIndex + nExtraParams] = keyframeTime;
    }

    /// <summary>
    /// Scans keyframes in order. Each keyframe set by an active MotionGoalPoseNew with a target
    /// closes a gap: the keyframes between it and the previous set keyframe (or the start) are
    /// linearly interpolated.
    /// </summary>
    public static void interpolateRemaningGuesses(MotionGoal[] goals, PinnedArray<float> initialGuesses, Rig rig, List<Rig.BoneData> motoredBones, int nValuesPerFrame, int nKeyframes, int nExtraParams, float[] startingPose, float defaultKeyframeTime, bool isHalfLoop)
    {
        int zeroBlockIndex = -1;
        for (int keyframe = 0; keyframe < nKeyframes; keyframe++)
        {

            bool goalSet = false;
            foreach (MotionGoal goal in goals)
            {
                // Only MotionGoalPoseNew goals count; any of them can set the keyframe.
                MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
                if (poseGoal != null)
                {
                    if (poseGoal.target != null && poseGoal.active)
                    {
                        goalSet |= poseGoal.targetKeyframe(nKeyframes, isHalfLoop) == keyframe;
                    }
                }
            }
            if (goalSet)
            {
                if (keyframe - zeroBlockIndex <= 0)
                {
                    zeroBlockIndex = keyframe;
                    continue;
                }
                // The gap runs from frameA up to frameB minus 1, and it is empty when the set
                // keyframe directly follows the previous one.
                int frameA = zeroBlockIndex + 1;
                int frameB = keyframe;

                // Example: previous set keyframe 1 and set keyframe 4 give frameA 2 and a step of
                // 1/3. Keyframe 2 blends keyframes 1 and 4 at 1/3, and keyframe 3 blends them at
                // 2/3.
                float frameStep = 1.0f / (frameB - frameA + 1);

                for (int keyframeN = frameA; keyframeN < frameB; keyframeN++)
                {
                    int guessIndex = keyframeN * nValuesPerFrame;
                    float previousX;
                    float nextX;
                    int previousDelta = keyframeN - frameA + 1;
                    int nextDelta = frameB - keyframeN;

                    for (int j = 0; j < motoredBones.Count; j++)
                    {
                        Rig.BoneData bone = motoredBones[j];

                        // With no earlier set keyframe, the earlier value is read from
                        // startingPose at the same offset within the frame.
                        if (frameA <= 0)
                        {
                            previousX = startingPose[guessIndex - keyframeN * nValuesPerFrame];
                        }
                        else
                        {
                            previousX = initialGuesses[guessIndex - previousDelta * nValuesPerFrame];
                        }

                        nextX = initialGuesses[guessIndex + nextDelta * nValuesPerFrame];

                        float interpolatedX = Mathf.Lerp(previousX, nextX, previousDelta * frameStep);
                        initialGuesses[guessIndex] = interpolatedX;
                        guessIndex += bone.numFreedoms;
                    }
                    // The keyframe-time slot is interpolated the same way, starting from
                    // defaultKeyframeTime when there is no earlier set keyframe.
                    if (frameA <= 0)
                    {
                        previousX = defaultKeyframeTime;
                    }
                    else
                    {
                        previousX = initialGuesses[guessIndex + nExtraParams - previousDelta * nValuesPerFrame];
                    }
                    nextX = initialGuesses[guessIndex + nExtraParams + nextDelta * nValuesPerFrame];

                    float interpolatedXX = Mathf.Lerp(previousX, nextX, previousDelta * frameStep);
                    initialGuesses[guessIndex + nExtraParams] = interpolatedXX;
                }
                // The set keyframe becomes the lower bound for the next gap.
                zeroBlockIndex = keyframe;
            }
        }
    }

    public override string ToString()
    {
        return "PoseGoal(" + mode + ")";
    }
}
