/*
 * Turns optimizer output into animation data and wires clips into an Animator through
 * AnimatorOverrideController entries named "state_" plus an index. createClip replays a window of
 * result frames on the physics rig, optionally blending the last frames toward a target rig's
 * pose. After each frame it samples the local position and rotation of every transform under the
 * rig's character into per-transform keyframe arrays, then restores the world poses saved at the
 * start. It returns a new clip set to the given frame rate with WrapMode.Once.
 * createSmoothedSample shifts or blends flat per-frame value arrays toward target motor angles.
 * Two recursive helpers build the per-transform data and blend joint-less transforms.
 */
using UnityEngine;
using System.Collections.Generic;

public class AnimationUtilities
{
    /// <summary>
    /// Shared with setMultiStateAnimation, so entry i of a clip array lands on the entry named
    /// "state_" followed by i.
    /// </summary>
    private static string stateNamePrefix = "state_";
    public const float reverseSpeed = 1.0f;

    private static int tempIndex = 1;
    private static string[] positionComponents = new string[]{"x", "y", "z"};
    private static string[] rotationComponents = new string[]{"x", "y", "z", "w"};
    private static string nextClipTempName {
        get {
            return "Assets/Temp/TestController" + (tempIndex);
        }
    }

    /// <summary>
    /// Builds a fresh override controller each call: the clip goes into "state_0", and also into
    /// "reverse" when withStates is true, replacing whatever controller the animator had.
    /// </summary>
    public static void setSingleStateAnimation(Animator animator, AnimationClip clip, bool withStates = true, bool stopState = false) {
        AnimatorOverrideController controller = new AnimatorOverrideController();
        controller[stateNamePrefix + 0] = clip;
        if (withStates) {
            controller["reverse"] = clip;
        }
        animator.runtimeAnimatorController = controller;
    }

    /// <summary>
    /// Clip i goes to entry "state_i", so for three clips the entries are state_0, state_1 and
    /// state_2; an empty array still replaces the animator's controller.
    /// </summary>
    public static void setMultiStateAnimation(Animator animator, AnimationClip[] clips, bool stopState = false) {
        AnimatorOverrideController controller = new AnimatorOverrideController();
        for (int i = 0; i < clips.Length; i++) {
            controller[stateNamePrefix + i] = clips[i];
        }
        animator.runtimeAnimatorController = controller;
    }

    /// <summary>
    /// Reads sample as nFrames rows of nValuesPerFrame values, with the first
    /// smoothToMotorAngles.Length columns being motor angles. smoothedSample must already hold at
    /// least nFrames*nValuesPerFrame entries. With lastFrame, each motor column is shifted by
    /// (target angle minus lastFrame's angle): target 0.5, last 0.3 and sample 0.1 give 0.3.
    /// Without it, each value is lerped toward the target angle.
    /// </summary>
    public static void createSmoothedSample(float[] sample, ref float[] smoothedSample, int nValuesPerFrame, int nFrames,
                                                  float lastFrameTime, 
                                                  float[] smoothToMotorAngles, MotionGoal.ResultFrame lastFrame = null)
    {
        float[] smoothToMotorAnglesDiff = null;
        if(lastFrame != null) {
            smoothToMotorAnglesDiff = new float[smoothToMotorAngles.Length];
            for(int m=0;m<smoothToMotorAngles.Length;m++) {
                smoothToMotorAnglesDiff[m] = smoothToMotorAngles[m]-lastFrame.motorAngles[m];
            }
        }

        // Only motor columns are changed; the loop at the end copies the remaining columns
        // unchanged.
        for(int m=0;m<smoothToMotorAngles.Length;m++) {
            float passedTime = 0.0f;
            for(int r=0;r<nFrames;r++) {
                // Row-major index: with 5 values per frame, frame 2 motor 1 is at 2*5+1 = 11.
                int sr = r*nValuesPerFrame+m;
                float timeFactor = Mathf.Min(passedTime/lastFrameTime, 1.0f);
                timeFactor = 1.0f;
                if(lastFrame != null) {
                    smoothedSample[sr] = sample[sr]+timeFactor*smoothToMotorAnglesDiff[m];
                }   else {
                    smoothedSample[sr] = Mathf.Lerp(sample[sr], smoothToMotorAngles[m], timeFactor);
                }
                // The last value of each row is read as that frame's duration and added to the
                // elapsed time.
                passedTime += sample[(r+1)*nValuesPerFrame-1];
            }
        }

   

        // Copies the columns after the motor angles, including the per-row duration, so the output
        // row layout matches the input.
        for(int m=smoothToMotorAngles.Length;m<nValuesPerFrame;m++) {
            for(int r=0;r<nFrames;r++) {
                int sr = r*nValuesPerFrame+m;
                smoothedSample[sr] = sample[sr];
            }
        }
    }
    /**
     * Create clip from previously recorded and optimized sample frames.
     * Be careful to pass only RESULT frames, removing any frames that are used by odeMirroring
     */
    public static AnimationClip createClip(Transform createdForTransform, MotionGoal.ResultFrame[] resultFrames,
                                           int startFrame, int nResultFrames, float frameRate, RennoVex.Rig physicsRig,
                                           int nSmoothFrames, RennoVex.Rig smoothFromRig,
                                           RennoVex.Rig smoothToRig, Vector3 smoothToRigTranslation, Quaternion smoothToRigRotation,
                                           bool smoothNonMotored = true, bool smoothOnlyLastFrameError = true)
    {
        // ODEUtils.restoreOdeStateCheckValue is called before the method returns, after the bodies
        // have been moved here.
        UnityOde.setCurrentOdeContext(0);

        AnimationClip clip = new AnimationClip();

        clip.frameRate = frameRate;
        clip.wrapMode = WrapMode.Once;

        int nBones = physicsRig.bones.Count;


        int posComponents = positionComponents.Length;
        int rotComponents = rotationComponents.Length;
        // 3 position plus 4 rotation components give 7 keyframe arrays per transform: indices 0-2
        // hold x, y, z and 3-6 hold x, y, z, w.
        int allComponents = posComponents+rotComponents;

        Dictionary<Transform, ClipTransformData> transformData = new Dictionary<Transform, ClipTransformData>();
        // Captures every transform under the character, the character included, with its original
        // world and local pose, so the poses can be put back after sampling.
        recursiveCreateInitialData(physicsRig.targetCharacter, transformData, physicsRig, allComponents, nResultFrames);

        // Smoothing can span at most the whole window.
        if(nSmoothFrames > nResultFrames) {
            nSmoothFrames = nResultFrames;
        }
        float time = 0;
        // The window is resultFrames[startFrame] to resultFrames[startFrame+nResultFrames-1], so
        // the array must hold that many entries.
        MotionGoal.ResultFrame lastFrame = resultFrames[startFrame+nResultFrames-1];
        float[] smoothToMotorAngles = null;
        float[] smoothedMotorAngles = null;
        // smoothToMotorAngles ends up holding, per motor, the gap between the smoothToRig pose and
        // the last frame's angles. This gap is the error that gets faded in.
        if(smoothOnlyLastFrameError && nSmoothFrames > 0) {
            smoothToMotorAngles = new float[lastFrame.motorAngles.Length];
            smoothedMotorAngles = new float[lastFrame.motorAngles.Length];
            physicsRig.poseToMotorAngles(smoothToRig,ref smoothToMotorAngles);
            for(int m=0;m<smoothToMotorAngles.Length;m++) {
                smoothToMotorAngles[m] -= lastFrame.motorAngles[m];
            }
        }


        // Each iteration poses the rig for one frame, then samples every transform into keyframe
        // slot targetFrameIndex.
        for(int targetFrameIndex =0;targetFrameIndex<nResultFrames;targetFrameIndex++) {
            MotionGoal.ResultFrame frame = resultFrames[targetFrameIndex+startFrame];

            float smoothFactor=0;
            if(nSmoothFrames > 0) {
                // A ramp that reaches 1 on the last frame. With 10 frames and 4 smooth frames:
                // frame 9 gives 1, frame 8 gives 0.75, frame 7 gives 0.5, frame 6 gives 0.25,
                // frame 5 gives 0, and frame 0 gives -1.25. Values of 0 or below skip every blend
                // below.
                smoothFactor = 1-(nResultFrames-targetFrameIndex-1)/((float)nSmoothFrames);
            }
            // smoothFactor > 0 needs nSmoothFrames > 0, so smoothedMotorAngles has been allocated
            // whenever this branch runs.
            if(smoothOnlyLastFrameError && smoothFactor > 0) {
                for(int m=0;m<smoothedMotorAngles.Length;m++) {
                    smoothedMotorAngles[m] = frame.motorAngles[m]+smoothFactor*smoothToMotorAngles[m];
                }

                    // Only the root bone (index 0) is moved directly here; the other bones follow
                    // from the motor angles applied below.
                    RennoVex.Rig.BoneData bone = physicsRig.bones[0];
                    OdeBody ode = bone.rb;
                    //save
                    Vector3 savePosition = frame.positions[0];
                    Quaternion saveRotation = frame.rotations[0];

                    RennoVex.Rig.BoneData smoothBone = smoothToRig.bones[0];
                    Transform smoothTransform = smoothBone.controlTransform;
                    Vector3 smoothPosition = smoothTransform.position+smoothToRigTranslation;
                    Vector3 smoothPhysicsPos;
                    Quaternion smoothPhysicsRot;
                    // Converts the target root's controlled pose into physics-body space, so it
                    // can be blended with frame.positions[0], which is in that space.
                    ode.controlledToPhysics(smoothPosition, smoothTransform.rotation, out smoothPhysicsPos, out smoothPhysicsRot);

                    // The frame's root pose is blended toward the target root by smoothFactor,
                    // then written back to the transform.
                    ode.position = Vector3.Lerp(savePosition,smoothPhysicsPos,smoothFactor);
                    ode.rotation = Quaternion.Slerp(saveRotation,smoothPhysicsRot,smoothFactor);
                    ode.updateTransfromFromPhysics();

                    Debug.Log("Target: "+(100*smoothPosition)+" now: "+(100*ode.transform.position) );


                    // Poses the rest of the rig from the frame's motor angles plus smoothFactor
                    // times the end error.
                    physicsRig.motorAnglesToPose(smoothedMotorAngles, true);
                
            }   else {
                // Used when only-last-frame-error smoothing is off or smoothFactor is not
                // positive: every bone's physics pose is converted to its control transform and
                // applied directly.
                for(int i=0;i<nBones;i++) {
                    RennoVex.Rig.BoneData bone = physicsRig.bones[i];
                    OdeBody ode = bone.rb;

                    Vector3 predictedFramePos = frame.positions[i];
                    Quaternion predictedFrameRot = frame.rotations[i];
                    Vector3 predictedFramePosControlled;
                    Quaternion predictedFrameRotControlled;
                    // When positive, the converted pose is blended toward the matching smoothToRig
                    // bone, offset by smoothToRigTranslation.
                    if(smoothFactor > 0) {
                        RennoVex.Rig.BoneData smoothBone = smoothToRig.bones[i];
                        Transform smoothTransform = smoothBone.controlTransform;
                        Vector3 smoothPosition = smoothTransform.position+smoothToRigTranslation;
                        Quaternion smoothRotation = smoothTransform.rotation;
                        ode.physicsToControlledTransform(predictedFramePos, predictedFrameRot, out predictedFramePosControlled, out predictedFrameRotControlled);
                        predictedFramePosControlled = Vector3.Lerp(predictedFramePosControlled, smoothPosition, smoothFactor);
                        predictedFrameRotControlled = Quaternion.Slerp(predictedFrameRotControlled, smoothRotation, smoothFactor);
                    }   else {
                        ode.physicsToControlledTransform(predictedFramePos, predictedFrameRot, out predictedFramePosControlled, out predictedFrameRotControlled);
                    }



                    // Writing the control transform is what the keyframe sampling below reads back
                    // as local values.
                    bone.controlTransform.position=predictedFramePosControlled;
                    bone.controlTransform.rotation = predictedFrameRotControlled;
                }
            }
            //propagate jointless bone changes for smoothFromRig in smoothFactor interpolation (and the same for smoothToRig) as no physics engine deals with their connections!

            if(smoothNonMotored) {
                // Uses a separate linear ramp of targetFrameIndex/nResultFrames, so with 10 frames
                // it runs 0, 0.1 and so on up to 0.9, and never reaches 1.
                recursiveSmoothBonelessTransforms(physicsRig.targetCharacter, smoothFromRig, smoothFromRig.targetCharacter,
                                                  smoothToRig, smoothToRig.targetCharacter, smoothToRigTranslation, ((float)targetFrameIndex)/nResultFrames, false);
            }

            // Records local, not world, values, so each keyframe is relative to its parent.
            foreach(KeyValuePair<Transform, ClipTransformData> clipData in transformData) {
                Transform t = clipData.Key;
                Vector3 transformPosition = t.localPosition;
                ClipTransformData data = clipData.Value;
                Keyframe[][] thisTransformKeyframes = data.keyframes;
                thisTransformKeyframes[0][targetFrameIndex] = new Keyframe(time,transformPosition.x);
                thisTransformKeyframes[1][targetFrameIndex] = new Keyframe(time,transformPosition.y);
                thisTransformKeyframes[2][targetFrameIndex] = new Keyframe(time,transformPosition.z);
                Quaternion transformRotation = t.localRotation;
                thisTransformKeyframes[3][targetFrameIndex] = new Keyframe(time,transformRotation.x);
                thisTransformKeyframes[4][targetFrameIndex] = new Keyframe(time,transformRotation.y);
                thisTransformKeyframes[5][targetFrameIndex] = new Keyframe(time,transformRotation.z);
                thisTransformKeyframes[6][targetFrameIndex] = new Keyframe(time,transformRotation.w);
            }
            // Time advances after recording, so frame 0 is keyed at 0 and frame k at the sum of
            // the first k frames' durations.
            time += frame.time;
        }

        //Restore reference frame
        foreach(KeyValuePair<Transform, ClipTransformData> clipData in transformData) {
            Transform t = clipData.Key;
            ClipTransformData data = clipData.Value;
            t.position = data.origPosition;
            t.rotation = data.origRotation;
        }
        foreach(KeyValuePair<Transform, ClipTransformData> clipData in transformData) {
            Debug.LogError("Does not work outside editor!");
        }

        ODEUtils.restoreOdeStateCheckValue();

        return clip;
    }

    /// <summary>
    /// Depth-first: adds the transform itself, then each child. It allocates nAllComponents arrays
    /// of nResultFrames keyframes for every transform.
    /// </summary>
    private static void recursiveCreateInitialData(Transform target, Dictionary<Transform, ClipTransformData> transformData,
                                                               RennoVex.Rig targetRig,
                                                               int nAllComponents, int nResultFrames)
    {
        Keyframe[][] keyFrames = new Keyframe[nAllComponents][];
        // isMotored is true when the rig has bone data for this transform.
        transformData.Add(target,new ClipTransformData{keyframes=keyFrames, origPosition=target.position, origRotation=target.rotation,
                          origLocalPosition=target.localPosition, origLocalRotation=target.localRotation,
                          isMotored = targetRig.startTransformToBoneData.ContainsKey(target)});
        for(int i=0;i<nAllComponents;i++) {
            keyFrames[i] = new Keyframe[nResultFrames];
        }
        for(int i=0;i<target.childCount;i++) {
            Transform child = target.GetChild(i);
            recursiveCreateInitialData(child, transformData, targetRig, nAllComponents, nResultFrames);
        }
    }
    /// <summary>
    /// Walks the smoothTo hierarchy, finding the matching child in smoothFrom and in target by
    /// name. Children are handled before the parent. A transform is blended only when it is
    /// joint-less in smoothFrom and some ancestor is not. The top call passes false, so the
    /// starting transform itself is never blended.
    /// </summary>
    private static void recursiveSmoothBonelessTransforms(Transform target,
                                                          RennoVex.Rig smoothFrom, Transform smoothFromTransform,
                                                          RennoVex.Rig smoothTo, Transform smoothToTransform,
                                                          Vector3 smoothToTranslation, float smoothFactor, bool isChildOfBoned = false)
    {

        // Joint-less means the transform has an entry in smoothFrom.bonelessTransformDefaults.
        bool isBoneless = smoothFrom.bonelessTransformDefaults.ContainsKey(smoothFromTransform);
        for(int i=0;i<smoothToTransform.childCount;i++) {
            Transform childTo = smoothToTransform.GetChild(i);
            // The match is by name only, so duplicate child names resolve to the first one
            // Transform.FindChild returns.
            Transform childFrom = smoothFromTransform.FindChild(childTo.name);
            Transform childTarget = target.FindChild(childTo.name);
            recursiveSmoothBonelessTransforms(childTarget, smoothFrom, childFrom, smoothTo, childTo, smoothToTranslation,
                                              smoothFactor, isChildOfBoned || !isBoneless);
        }
        // Local pose is lerped and slerped between the two rigs' local values by smoothFactor.
        if(isBoneless && isChildOfBoned) {
            target.localPosition = Vector3.Lerp(smoothFromTransform.localPosition, smoothToTransform.localPosition,
                                                smoothFactor);
            target.localRotation = Quaternion.Slerp(smoothFromTransform.localRotation, smoothToTransform.localRotation,
                                                    smoothFactor);

        }
    }


    /// <summary>
    /// Per-transform record for createClip: keyframes[component][frame] plus the pose captured
    /// before sampling.
    /// </summary>
    private class ClipTransformData {
        public Keyframe[][] keyframes;
        public Vector3 origPosition;
        public Quaternion origRotation;
        public Vector3 origLocalPosition;
        public Quaternion origLocalRotation;
        public bool isMotored;
    }


}
