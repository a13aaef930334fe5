/*
 * Holds a set of humanoid bones with an error multiplier; membership is checked in the array only,
 * and fitnessMultiplier is one over the group's size.
 */
using UnityEngine;

public class GenericPoseBonePriorityGroup {
    public HumanBodyBones[] bodyBones;
    public float errorMultiplier = 1.0f;

    public bool isInGroup(RennoVex.Rig rig, HumanBodyBones bone) {
        return System.Array.IndexOf(bodyBones, bone) >= 0;
    }

    public float fitnessMultiplier {
        get {
            return 1.0f/bodyBones.Length;
        }
    }
}
