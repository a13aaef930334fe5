using System;
using System.Collections.Generic;
using UnityEngine;
using RennoVex;

/// <summary>
/// Rates a predicted motion by the hardest impact on the head, neck or hips; impacts on any other
/// bone do not count.
/// </summary>
public class MotionGoalAvoidDamage : MotionGoal
{

    public float contactSpeedThreshold;
    public float maxContactSpeedDisplay;
    HashSet<HumanBodyBones> notAllowed;
    public MotionGoalAvoidDamage (){
        contactSpeedThreshold = 2.0f;// in meters {per second; speed component in contact normal direction}
        // assumes that allowed damage parts (e.g. most limb parts) are not included in inverted pendulum list.
        notAllowed = new HashSet<HumanBodyBones> ();
        notAllowed.Add (HumanBodyBones.Head);
        notAllowed.Add (HumanBodyBones.Neck);
        notAllowed.Add (HumanBodyBones.Hips);
    }

    public override void updateOutputs (RennoVex.Rig rig, ResultFrame[] frames, int nFrames)
    {
        fitness = calculateFitnessThreadSafe(rig, frames, nFrames);
    }

    public override float calculateFitnessThreadSafe (Rig rig, ResultFrame[] frames, int nFrames){
        if (nFrames < 2)
            return 0f;
        float maxContactSpeed = 0f;
        // Frame 0 is skipped: it is the current rig state, not a predicted step.
        for (int i = 1; i < nFrames; ++i) {
            ResultFrame currentFrame = frames [i]; // idx 0 is same as rig status
            for (int ci = 0; ci < currentFrame.contacts.Length; ++ci) {
                ResultFrame.Contact c = currentFrame.contacts [ci];
                // Either body of a contact may be ours and the other may be the world or an
                // unmapped body, so both ids are checked on their own.
                if (rig.odeBodyIdToBoneData.ContainsKey (c.bodyId1)) {
                    Rig.BoneData bone = rig.odeBodyIdToBoneData [c.bodyId1];
                    if (notAllowed.Contains (bone.mecanimBone)) {
                        // Only the speed along the contact normal counts, so sliding along a
                        // surface adds nothing; taking the absolute value makes the sign of the
                        // normal irrelevant.
                        maxContactSpeed = Math.Max (maxContactSpeed, UnityEngine.Mathf.Abs (UnityEngine.Vector3.Dot (c.vel, c.normal)));
                    }
                }
                if (rig.odeBodyIdToBoneData.ContainsKey (c.bodyId2)) {
                    Rig.BoneData bone = rig.odeBodyIdToBoneData [c.bodyId2];
                    if (notAllowed.Contains (bone.mecanimBone)) {
                        maxContactSpeed = Math.Max (maxContactSpeed, UnityEngine.Mathf.Abs (UnityEngine.Vector3.Dot (c.vel, c.normal)));
                    }
                }
            }

        }
        if (errorDisplayMode == ErrorDisplayMode.CURRENT_BEST)
            maxContactSpeedDisplay = maxContactSpeed;
        // Fitness stays high up to contactSpeedThreshold and falls off by 1.2 times it; with the
        // default 2.0 the fall-off band is 2.0 to 2.4.
        return (float)Utils.dualSoftThresholdLt (maxContactSpeed, contactSpeedThreshold, contactSpeedThreshold * 1.2f);
    }
}
