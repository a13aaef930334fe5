/*
 * Penalizes jerky rotation by summing how much each bone's angular velocity changes between
 * consecutive frames. The first six output slots each hold one bone's mean change, and the last
 * slot holds the averaged change of the remaining bones. All slots are divided by the number of
 * frame pairs.
 */
using UnityEngine;
using RennoVex;

public class MotionGoalMinContactJerk : MotionGoal {

	public BoneMode boneMode = BoneMode.LegsAndGrouped; 
	public float displayFirstError = 0;
	public float otherError = 0;
	
	void Awake()
	{
		nTargets = 7;
		targets = new float[nTargets];
		outputVariables = new float[nTargets];
		targetStdevs = new float[nTargets];
	}
	
	public override void updateTargets(Rig rig)
	{
		// The six per-bone slots get a stdev of 1 and the grouped slot gets 8, all targeting 0.
		for (int i = 0; i < nTargets - 1; i++){
			targets[i] = 0.0f;
			targetStdevs[i] = 1.0f;
		}
		targets[nTargets-1] = 0;
		targetStdevs[nTargets-1] = 8;
	}	
	
	public override void updateOutputs(Rig rig, ResultFrame[] frames, int nFrames)
	{
		for (int i = 0; i < outputVariables.Length; i++){
			outputVariables[i] = 0;
		}
		
				
		float gAcc = 0;
		for (int frame = 1; frame < nFrames; frame++){
			ResultFrame curr = frames[frame];
			ResultFrame prior = frames[frame-1];
			// accIndex restarts every frame, so a given bone always lands in the same slot.
			int accIndex = 0;
			float groupAcc = 0;
			int groupedBones = 0;
			for (int i = 0; i < rig.bones.Count; i++){
				Rig.BoneData bone = rig.bones[i];
				Vector3 currV = curr.angularVelocities[i];
				Vector3 priorV = prior.angularVelocities[i];
				
				Vector3 diffV = currV - priorV;
				
				// Each groupable bone takes its own output slot in bone order while slots are left
				// before the last one, which holds the group.
				bool groupable = (bone.category == Rig.BoneData.Category.LEGS || boneMode == BoneMode.All) && accIndex < nTargets - 1;
				// Bones left over once six slots are taken are grouped, unless the mode is Legs,
				// in which case they are dropped.
				if (groupable){
					outputVariables[accIndex++] += diffV.magnitude;
				}else if (boneMode != BoneMode.Legs){
					groupAcc += diffV.magnitude;
					groupedBones ++;
				}
			}
			if (groupedBones > 0){
				// The group adds its per-frame mean, so its weight does not grow with the number
				// of grouped bones.
				gAcc += groupAcc / (groupedBones);
			}
		}
		
		
		
		// Divides by the number of frame pairs. With 0 or 1 frames, no pairs exist and the outputs
		// stay 0.
		float invFrames = nFrames <= 1 ? 1 : 1.0f / (nFrames-1);
		otherError = outputVariables[outputVariables.Length-1] = gAcc; 
		errorDisplay = 0;
		for (int i = 0; i < outputVariables.Length; i++){			
			outputVariables[i] *= invFrames;
			// errorDisplay is the sum of squares of the averaged slots.
			errorDisplay += outputVariables[i]*outputVariables[i];
		}
		
		displayFirstError = outputVariables[0];
	}
}
