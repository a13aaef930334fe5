using UnityEngine;
using RennoVex;

/// <summary>
/// Tries to keep the torso upright
/// Inputs are in the order of outputVariables
/// </summary>
public class MotionGoalUpright : MotionGoal
{
	// Use this for initialization
	void Awake () 
	{
		nTargets = 2;
		targets = new float[nTargets];
		outputVariables = new float[nTargets];
		targetStdevs = new float[nTargets];
	}
	
	void torsoDir(ResultFrame frame, out float cosa, out float cosb)
	{
		// Fixed indices assume a rig order where 0 is hips, 1 spine, 2 and 5 thighs and 8 head.
		Vector3 hips = frame.positions[0];
		Vector3 spine = frame.positions[1];
		Vector3 head = frame.positions[8];
		Vector3 leftThigh = frame.positions[2];
		Vector3 rightThigh = frame.positions[5];
		cosa = Vector3.Dot((spine-hips).normalized, Vector3.up);
		cosb = Vector3.Dot((head-spine).normalized, Vector3.up);
		// Each cosine is multiplied by the hip-to-thigh alignment, so a tilted pelvis also lowers
		// the result.
		cosa *= Vector3.Dot((hips-leftThigh).normalized, Vector3.up);
		cosb *= Vector3.Dot((hips-rightThigh).normalized, Vector3.up);

	}
	
	/// <summary>
	/// Calculates the dev of the torso from the common direction of the torso.
	/// </summary>
	public override void updateOutputs(RennoVex.Rig rig, MotionGoal.ResultFrame[] frames, int nFrames)
	{
		if (frames.Length==0) return;
		// The outputs come from the most upright frame.
		float minDev = float.MaxValue;
		for (int i=0; i<nFrames; i++)
		{
			float cosa,cosb;
			torsoDir(frames[i],out cosa,out cosb);
			// Each segment adds its own deviation, e.g. cosa 1 and cosb 0 gives 1.
			float dev = (1-cosa*cosa)+(1-cosb*cosb);
			if (dev < minDev)
			{
				minDev = dev;
				outputVariables[0] = 1-cosa*cosa;
				outputVariables[1] = 1-cosb*cosb;
			}
		}
	}
	
	public override void updateTargets(RennoVex.Rig rig)
	{
		for (int i=0; i<nTargets; i++)
		{
			targets[i] = 0.0f;
			targetStdevs[i] = 0.1f;
		}
	}
}
