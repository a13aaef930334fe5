/*
 * Scores a clip by the per-category fmax values in its frames. It forms a categoryWeights-weighted
 * mean and maps it to a fitness of exp(-mean / stdev), while keeping plain per-category means for
 * display.
 */
using UnityEngine;
using RennoVex;

public class MotionGoalMinFMax : MotionGoal
{
		
	public double stdev = 400;
	
	public float[] categoryWeights = new float[4];
	
	float[] categoryAcc = new float[4];
	
	public double fmaxDisplay1 = 0;
	public double fmaxDisplay2 = 0;
	public double fmaxDisplay3 = 0;
	
	void Awake ()
	{
		// No targets; the one output is zeroed while the goal is inactive.
		outputVariables = new float[1];
	}

	public override void updateOutputs (Rig rig, ResultFrame[] frames, int nFrames)
	{
		if (frames.Length == 0 || nFrames == 0 || !active) {
			errorDisplayStdev = errorDisplay = outputVariables [0] = 0;
			return;
		}

		for (int i = 0; i < categoryAcc.Length; i++) {
			categoryAcc [i] = 0; 
		}

		float weightSum = 0.0f;
		float acc = 0;
		for (int frame = 0; frame < nFrames; frame++) {
			ResultFrame resultFrame = frames [frame];
			// weightSum grows every frame, so the division below gives a weighted mean over all
			// frames and categories.
			for (int i = 0; i < resultFrame.fmaxPerCategory.Length; i++) {
				acc += categoryWeights [i] * resultFrame.fmaxPerCategory [i];
				weightSum += categoryWeights [i];
				categoryAcc [i] += resultFrame.fmaxPerCategory [i];
			}
			
		}
		acc /= weightSum;
		fmaxDisplay1 = categoryAcc [0] / nFrames;
		fmaxDisplay2 = categoryAcc [1] / nFrames;
		fmaxDisplay3 = categoryAcc [2] / nFrames;
		// For example, a weighted mean of 200 with stdev 400 gives exp(-0.5), about 0.61.
		fitness = System.Math.Exp (-acc / stdev);

	}
}
