/*
 * Scores how smooth a planned motion is, using the bone velocities and torques of each frame. The
 * mean squared acceleration, jerk and torque are combined into an exponential fitness of at most
 * 1, plus bias. updateOutputs runs the shared calculation with output pushing and display updates.
 * calculateFitnessThreadSafe runs it without touching the outputs or display fields.
 */
using System;
using UnityEngine;
using RennoVex;

/// <summary>
/// Tries to minimize acceleration and jerk, and torques.
/// Thus will prefer motion that looks natural and does not use heavy actuators.
/// </summary>
public class MotionGoalSmoothness : MotionGoal
{
	public double accDisplay;
	public double jerkDisplay;
	public double torqueDisplay;
	public double accSd=1;
	public double jerkSd=1;
	public double torqueSd=1000;
	
	public double bias = 0.0f;
	
	public float predictionHorizon = 0.5f;
	
	public bool residualsForAllFrames;
	private int nFrames;

	public override void Init (RennoVex.Rig rig)
	{
		// In residual mode one torque vector, three floats, is pushed per bone per frame; a
		// horizon of 0.5 and a timeStep of 0.125 give 4 frames. Otherwise only the three averaged
		// terms are pushed.
		if (residualsForAllFrames)
		{
			nFrames = (int)(predictionHorizon / timeStep);
			outputVariables = new float[3*rig.bones.Count*nFrames];
		}
		else
		{
			outputVariables = new float[3];
		}
	}
	
	/// <summary>
	/// Calculates penalty using velocities and torques of key frames
	/// </summary>
	public override void updateOutputs(Rig rig, MotionGoal.ResultFrame[] frames, int nFrames)
	{
		fitness = calculateFitness(rig, frames, nFrames, true);
	}
	
	public override float calculateFitnessThreadSafe(Rig rig, ResultFrame[] frames, int nFrames)
	{
		return calculateFitness(rig, frames, nFrames, false);
	}
	
	private float calculateFitness(Rig rig, ResultFrame[] frames, int nFrames, bool outputs)
	{
		if (outputs) initOutputPushing();
		
		// Fewer than two frames leave no velocity differences, so zero is returned after the
		// output reset but before anything is pushed.
		if (nFrames < 2) return 0;
		
		float jerkSum = 0;
		float accSum = 0;
		float torqueSum = 0;
		float weightSum1 = 0;
		float weightSum2 = 0;
		float weightSum3 = 0;
		int frameCount = nFrames;
		// In residual mode the frame count fixed in Init replaces the one passed in, so frames
		// must hold at least that many entries.
		if (residualsForAllFrames) frameCount = this.nFrames;
		for (int i=0; i<rig.bones.Count; i++)
		{
			// Acceleration
			for (int k=0; k<frameCount-1; k++)
			{
				MotionGoal.ResultFrame frame1 = frames[k];
				MotionGoal.ResultFrame frame2 = frames[k+1];
				float w = 1;
				weightSum1 += w;
				accSum += w * ((frame1.velocities[i]-frame2.velocities[i])/timeStep).sqrMagnitude;
			}
			// Jerk
			for (int k=1; k<frameCount-1; k++)
			{
				MotionGoal.ResultFrame frame2 = frames[k-1];
				MotionGoal.ResultFrame frame1 = frames[k];
				MotionGoal.ResultFrame frame0 = frames[k+1];
				float w = 1;
				weightSum2 += w;
				jerkSum += w * ((frame2.velocities[i]-2*frame1.velocities[i] + frame0.velocities[i])/timeStep).sqrMagnitude;
			}
			for (int k=0; k<frameCount; k++)
			{
				Vector3 torque = frames[k].torques[i];
				if(rig.bones[i].category == Rig.BoneData.Category.LEFTARM || rig.bones[i].category == Rig.BoneData.Category.RIGHTARM)
				{
					// Arm torques are doubled, which weights them four times as much in the
					// squared sum.
					torque *= 2.0f;
				}
				float w = 1;
				weightSum3 += w;
				torqueSum += w * torque.sqrMagnitude;
				if(residualsForAllFrames && outputs) {
					pushOutputVector3(torque / (float)torqueSd);
				}
			}
		}
		// With exactly two frames the jerk loop never runs, and jerkSum stays zero.
		accSum /= weightSum1;
		if (weightSum2 > 0) jerkSum /= weightSum2;
		torqueSum /= weightSum3;

		if (outputs) {
			if (!residualsForAllFrames) {
				pushOutputFloat(Mathf.Sqrt(accSum / (float)(accSd * accSd)));
				pushOutputFloat(Mathf.Sqrt(jerkSum / (float)(jerkSd * jerkSd)));
				pushOutputFloat(Mathf.Sqrt(torqueSum / (float)(torqueSd * torqueSd)));
			}

			if(errorDisplayMode == ErrorDisplayMode.CURRENT_BEST) {
				accDisplay = Math.Sqrt(accSum);
				jerkDisplay = Math.Sqrt(jerkSum);
				torqueDisplay = Math.Sqrt(torqueSum);
			}
		}
		
		// Each mean is divided by the square of its deviation scale. All-zero terms give 1 plus
		// bias, and larger terms push the result down toward bias.
		return (float)(Math.Exp(-0.5 * (accSum / (accSd * accSd) 
		                       	+ jerkSum / (jerkSd * jerkSd)
		                       	+ torqueSum / (torqueSd * torqueSd) 
		                       )) + bias);
	}
}
