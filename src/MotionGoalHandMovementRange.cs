/*
 * Scores how far the chosen limb's joints move in a clip. It takes the root-mean-square of all
 * motor angles belonging to bones of boneCategory across all frames, and compares it with
 * targetValue through evaluateGoodEnough in a single output slot.
 */
using UnityEngine;
using RennoVex;

public class MotionGoalHandMovementRange : MotionGoal {

	public Rig.BoneData.Category boneCategory = Rig.BoneData.Category.LEFTARM;
	public float targetValue;

	void Awake ()
	{
		nTargets = 1;
		targets = new float[nTargets];
		outputVariables = new float[nTargets];
		targetStdevs = new float[nTargets];
	}
	
	public override void updateOutputs (Rig rig, ResultFrame[] frames, int nFrames)
	{
		// An empty frame array or an inactive goal zeroes the output and both displays.
		if (frames.Length == 0 || !active) {
			errorDisplayStdev = errorDisplay = outputVariables [0] = 0;
			return;
		}

		float acc = 0;
		int numNodes = 0;
		for (int frame = 0; frame < nFrames; frame++){
			ResultFrame resultFrame = frames[frame];
			// motorAngles packs the degrees of freedom of motor-driven bones in bone order,
			// starting after the root. Bones of other categories still advance the index by their
			// freedom count, while bones without a motor take no slots.
			int motorIndex = 0;
			//start from 1, not interested in root (which often has 6 freedoms)
			for (int i = 1; i < rig.bones.Count; i++){
				Rig.BoneData body = rig.bones[i];
				if (body.motor == null){
					continue;
				}
				if (body.category != boneCategory){
					motorIndex += body.numFreedoms;
					continue;
				}
				for (int j = 0; j < body.numFreedoms; j++){
					float angle = resultFrame.motorAngles[motorIndex];
					// Squares are summed so the result is an RMS. For example, angles 3 and -4
					// give sqrt((9+16)/2), which is about 3.54.
					acc += angle*angle;
					numNodes++;
					motorIndex++;
				}
			}
		}

		// When no motor matches the category, or there are no frames, the mean angle is 0.
		float x = targetValue - Mathf.Sqrt(acc / Mathf.Max(numNodes, 1));
		// x is signed, so joints that move less than the target give a positive x.
		errorDisplay = outputVariables[0] = evaluateGoodEnough(x, 5.0f, 0.3f, 25.0f, 5.0f);
		errorDisplayStdev = targetStdevs[0];
	}
	
	public override void updateTargets(Rig rig)
	{
		targets[0] = 0;
		targetStdevs[0] = 1;
	}
}
