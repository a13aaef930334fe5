/*
 * Holds a set of bone indices; membership is an index lookup, and the multiplier is one over the
 * set's size.
 */
using UnityEngine;
using RennoVex;

public class BonePriorityGroup {
    public int[] indices;
    public float minFitnessMultiplier = 1.0f;

    public bool isInGroup(Rig rig, int boneIndex) {
       return  System.Array.IndexOf(indices, boneIndex) >= 0;
    }

    public float fitnessMultiplier {
        get {
            return 1.0f / indices.Length;
        }
    }
}
