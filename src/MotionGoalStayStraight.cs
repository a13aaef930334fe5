/*
 * Scores how far one bone points away from a reference direction over planned frames, either as
 * the mean over all frames or at one chosen frame. updateOutputs finds the bones by their control
 * transforms. getFrameError then turns each frame's angle into an error through
 * evaluateGoodEnough. The result goes to the single output and to the display.
 */
using RennoVex;
using UnityEngine;

public class MotionGoalStayStraight : MotionGoal 
{
	/// <summary>
	/// Always applied in scene global coordinates
	/// </summary>
	public Transform bone;
	public Transform relativeToBone;

	
	/// <summary>
	/// If negative, the error is averaged over all frames
	/// </summary>
	public int frameIndex = -1;
	public bool enablePoseReference = true;
		
	public float goodEnoughDiff = 0.0f;
	public float maxDiff = 90;
	public float dispWorstError;
	
	[HideInInspector]
	public Pose reference;
		
	// Use this for initialization
	void Awake () 
	{
		nTargets = 1;
		targets = new float[nTargets];
		outputVariables = new float[nTargets];
		targetStdevs = new float[nTargets];
	}
	
	/// <summary>
	/// Calculates the deviation of the bone from the up direction.
	/// </summary>
	public override void updateOutputs(Rig rig, MotionGoal.ResultFrame[] frames, int nFrames)
	{
		// With no frames, or a chosen frame past the end, the output is zeroed. A missing bone
		// further down returns without changing the output.
		if (nFrames <= 0 || frameIndex>=0 && frameIndex>=nFrames)
		{
			Debug.LogWarning("Not enough frames: "+nFrames);
			outputVariables[0] = 0;
			return;
		}
		int boneIndex = getBoneIndex(rig, bone);
		if (boneIndex < 0)
		{
			Debug.LogWarning("Couldn't find bone "+bone);
			return;
		}
		int relativeToBoneIndex = -1;
		if (relativeToBone!=null)
		{
			relativeToBoneIndex = getBoneIndex(rig, relativeToBone);
			if (relativeToBoneIndex < 0)
			{
				Debug.LogWarning("Couldn't find bone "+relativeToBone);
				return;
			}
		}
		
		float mean = 0;
		dispWorstError = 0;
		if (frameIndex < 0)
		{
			// dispWorstError is updated only in averaging mode.
			for (int i=0; i<nFrames; i++)
			{
				float newFrameError = getFrameError(frames[i], boneIndex, relativeToBoneIndex);
				if (newFrameError > dispWorstError) dispWorstError = newFrameError;
				mean += newFrameError;
			}
			mean /= nFrames;
		}
		else
		{
			mean = getFrameError(frames[frameIndex], boneIndex, relativeToBoneIndex);
		}
		// The error becomes the output, scored against target 0 and stdev 1 from updateTargets.
		errorDisplay = outputVariables[0] = mean;
		errorDisplayStdev = targetStdevs[0];
	}
	
	/// <summary>
	/// Searches linearly by control transform and returns -1 when no bone uses it.
	/// </summary>
	int getBoneIndex(Rig rig, Transform controlTransform)
	{
		for (int i=0; i<rig.bones.Count; i++)
		{
			if (rig.bones[i].controlTransform == controlTransform) return i;
		}
		return -1;
	}
	
	float getFrameError(MotionGoal.ResultFrame frame, int boneIndex, int relativeToBoneIndex)
	{
		Vector3 up = Vector3.up;
		// The reference direction runs between the two bones, so it needs relativeToBone.
		if (reference!=null	&& enablePoseReference && relativeToBoneIndex >= 0)
		{
			up = reference.jointBodyPositions[relativeToBoneIndex]-reference.jointBodyPositions[boneIndex];
		}
		Vector3 vec;
		// Without relativeToBone, the bone's rotation is applied to the reference direction. With
		// it, the direction between the two bones' positions is used.
		if (relativeToBoneIndex < 0)
		{
			Quaternion boneRot = frame.rotations[boneIndex];
			vec = boneRot * up;
		}
		else
		{
			vec = (frame.positions[relativeToBoneIndex]-frame.positions[boneIndex]);
		}
		float angle = Vector3.Angle(up, vec);
		if (angle > 180) angle = 360-angle;
		return evaluateGoodEnough(angle, goodEnoughDiff, 0.3f, maxDiff, 10f);
	}
	
	public override void updateTargets(Rig rig)
	{
		targets[0] = 0.0f;
		targetStdevs[0] = 1;
	}
}
