/*
 * Penalizes joint torque. Each non-root bone's torque is scaled per body category, squared
 * component by component, weighted by frame time, and averaged over frames into three output slots
 * for x, y and z. All three target 0 with a stdev of 15.
 */
using UnityEngine;
using System.Collections.Generic;
using RennoVex;

public class MotionGoalMinTorque : MotionGoal
{

	public Vector3 error;
	/// <summary>
	/// Categories missing from this map use a multiplier of 1.
	/// </summary>
	public Dictionary<Rig.BoneData.Category, float> torqueMultipliers= new Dictionary<Rig.BoneData.Category, float>();  
	
	void Awake ()
	{
		nTargets = 3;
		targets = new float[nTargets];
		outputVariables = new float[nTargets];
		targetStdevs = new float[nTargets];
		torqueMultipliers.Add(Rig.BoneData.Category.LEGS, 0.2f);
		torqueMultipliers.Add(Rig.BoneData.Category.TORSO, 1.2f);
		torqueMultipliers.Add(Rig.BoneData.Category.LEFTARM, 0.5f);
		torqueMultipliers.Add(Rig.BoneData.Category.RIGHTARM, 0.5f);
	}
	
	Vector3 torque (ResultFrame frame,Rig rig)
	{
		Vector3 torqAcc = Vector3.zero;
		// Starts at 1, so bone 0 is excluded.
		for (int i = 1; i < frame.nNodes; i++) {
			Rig.BoneData bone = rig.bones[i];
			float multiplier;
			// For example, a leg torque of (10,0,0) scales to (2,0,0) and adds (4,0,0).
			Vector3 v = frame.torques [i] * (torqueMultipliers.TryGetValue(bone.category, out multiplier) ? multiplier : 1);
			torqAcc += new Vector3(v.x*v.x, v.y*v.y, v.z*v.z);
		}
		return torqAcc;
	}
	
	public override void updateOutputs (Rig rig, ResultFrame[] frames, int nFrames)
	{
		if (frames.Length == 0)
			return;
		Vector3 acc = Vector3.zero;
		for (int frame = 0; frame < nFrames; frame++) {
			Vector3 torq = torque (frames [frame], rig) * frames[frame].time;
			acc += torq;
		}
		acc *= 1.0f / nFrames;
		outputVariables [0] = acc.x;
		outputVariables [1] = acc.y;
		outputVariables [2] = acc.z;
		if (errorDisplayMode == ErrorDisplayMode.CURRENT_BEST) {
			error = acc;
			// The display is the mean of the three axis outputs, refreshed only in CURRENT_BEST
			// mode.
			errorDisplay = (outputVariables [0] + outputVariables [1] + outputVariables [2])/3;
			errorDisplayStdev = targetStdevs[0];
		}
			
	}
	
	public override void updateTargets(Rig rig)
	{
		for (int i = 0; i < nTargets; i++){
			targets[i] = 0;
			targetStdevs[i] = 15;
		}
	}
	
}
