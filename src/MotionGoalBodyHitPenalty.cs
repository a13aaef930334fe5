/*
 * Penalises body contact in simulated frames. Each contact is assigned to the first rig bone whose
 * body id matches either side. That bone's category is recorded in an extreme or non-extreme set,
 * so each category counts once however often it is hit. The summed penalty becomes fitness
 * exp(-0.5*penalty/errorStd). Start must run before updateOutputs to fill the lookup tables, and
 * Awake sets the goal to have no target values.
 */
using UnityEngine;
using System.Collections.Generic;

public class MotionGoalBodyHitPenalty : MotionGoal {
    public float armsPenalty = 0.3f;
    public float legsPenalty;
    public float torsoPenalty = 1.0f;
    public float nonExtremeArmLegPenalty = 2.0f;
    public float extremeTorsoPenalty= 5.0f;
    public float displayError = 0;
    public float errorStd = 0.01f;

    private Dictionary<RennoVex.Rig.BoneData.Category,float> nonExtremePointPenalties;
    private Dictionary<RennoVex.Rig.BoneData.Category,float> extremePointPenalties;

    public override void updateOutputs(RennoVex.Rig rig, ResultFrame[] frames, int nFrames) {
        if(nFrames == 0) {
            Debug.LogWarning("Not enough frames");
            return;
        }
        HashSet<RennoVex.Rig.BoneData.Category> hitMinorParts = new HashSet<RennoVex.Rig.BoneData.Category>();
        HashSet<RennoVex.Rig.BoneData.Category> hitMajorParts = new HashSet<RennoVex.Rig.BoneData.Category>();
        int nBones = rig.bones.Count;
        for(int i=0;i<nFrames;i++) {
            ResultFrame frame = frames[i];
            foreach(ResultFrame.Contact contact in frame.contacts) {
                for(int j=0;j<nBones;j++) {
                    RennoVex.Rig.BoneData bone = rig.bones[j];
                    int id = bone.rb.BodyId;
                    if(id == contact.bodyId1 || id == contact.bodyId2) {
                        if(bone.isExtremePoint) {
                            hitMajorParts.Add(bone.category);
                        }   else {
                            hitMinorParts.Add(bone.category);
                        }
                        // Only the first matching bone is credited, so a contact between two rig
                        // bones counts one of them.
                        break;
                    }
                }
               
            }
        }
        float penalty = 0;
        // Any category not added in Start makes this lookup throw.
        foreach(RennoVex.Rig.BoneData.Category cat in hitMinorParts) {
            penalty += this.nonExtremePointPenalties[cat];
        }
        foreach(RennoVex.Rig.BoneData.Category cat in hitMajorParts) {
            penalty += this.extremePointPenalties[cat];
        }
        // displayError is refreshed only in CURRENT_BEST display mode.
        if(errorDisplayMode == ErrorDisplayMode.CURRENT_BEST) {
            displayError = penalty;

        }
        // With no hits the fitness is 1. A non-extreme torso hit (1.0) plus an extreme arm hit
        // (0.3) gives 1.3, so fitness is exp(-0.5*1.3/0.01) = exp(-65).
        fitness = System.Math.Exp(-0.5f*penalty/errorStd);
    }

    public void Awake() {
        nTargets = 0;
        targets = new float[nTargets];
        outputVariables = new float[nTargets];
        targetStdevs = new float[nTargets];
    }
    public void Start() {
        nonExtremePointPenalties = new Dictionary<RennoVex.Rig.BoneData.Category, float>();
        extremePointPenalties = new Dictionary<RennoVex.Rig.BoneData.Category,float>();
        // Non-extreme legs and arms share nonExtremeArmLegPenalty, while torso uses torsoPenalty;
        // extreme torso uses extremeTorsoPenalty.
        nonExtremePointPenalties.Add(RennoVex.Rig.BoneData.Category.LEGS, nonExtremeArmLegPenalty);
        nonExtremePointPenalties.Add(RennoVex.Rig.BoneData.Category.LEFTARM, nonExtremeArmLegPenalty);
        nonExtremePointPenalties.Add(RennoVex.Rig.BoneData.Category.RIGHTARM, nonExtremeArmLegPenalty);
        nonExtremePointPenalties.Add(RennoVex.Rig.BoneData.Category.TORSO, torsoPenalty);
        extremePointPenalties.Add(RennoVex.Rig.BoneData.Category.LEGS, legsPenalty);
        extremePointPenalties.Add(RennoVex.Rig.BoneData.Category.LEFTARM, armsPenalty);
        extremePointPenalties.Add(RennoVex.Rig.BoneData.Category.RIGHTARM, armsPenalty);
        extremePointPenalties.Add(RennoVex.Rig.BoneData.Category.TORSO, extremeTorsoPenalty);
    }
    public override void updateTargets(RennoVex.Rig rig) {
    }
}
