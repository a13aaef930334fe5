using UnityEngine;
using RennoVex;

/// <summary>
/// Tries to keep the velocity of a bone stable, i.e. minimizes its deviation from the mean velocity over the frames.
/// </summary>
public class MotionGoalStableVelocity : MotionGoal
{
	/// <summary>
	/// Bone which to control  
	/// </summary>
	public int boneId;
	public bool onlyX = true;
	
	// Use this for initialization
	void Awake () 
	{
		nTargets = 1;
		targets = new float[nTargets];
		outputVariables = new float[nTargets];
		targetStdevs = new float[nTargets];
	}
	
	/// <summary>
	/// Calculates the variance of the velocity, the lower variance is, the fitter we are.
	/// </summary>
	public override void updateOutputs(Rig rig, MotionGoal.ResultFrame[] frames, int nFrames)
	{
		if (frames.Length == 0 || !active)
		{
			// Outputs are zeroed so an inactive goal or an empty frame list contributes no error.
			errorDisplay = errorDisplayStdev = outputVariables[0] = 0;
			return;
		}
		
		// First approximate mean
		Vector3 mean = Vector3.zero;
		for (int i=0; i<nFrames; i++)
		{
			mean += frames[i].velocities[boneId];
		}
		// Dividing by nFrames assumes it is positive; frames.Length being nonzero does not
		// guarantee that.
		mean /= nFrames;
		float sum = 0;
		for (int i=0; i<nFrames; i++)
		{
			Vector3 diff = mean - frames[i].velocities[boneId];
			if (onlyX) {
				sum += diff.x*diff.x;
			} else {
				sum += diff.sqrMagnitude;
			}
		}
		// The output is the summed squared deviation, not divided by the frame count, so it grows
		// with the horizon length.
		errorDisplay = outputVariables[0] = sum;
		errorDisplayStdev = targetStdevs[0];
	}
	
	public override void updateTargets(Rig rig)
	{
		targets[0] = 0.0f;
		targetStdevs[0] = 1;
	}
}
