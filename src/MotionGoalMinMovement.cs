/*
 * Rewards stillness: fitness falls as the mean squared finite-difference speed of all rig bones
 * over consecutive frames rises, and a constant bias is added.
 */
using RennoVex;
using UnityEngine;

public class MotionGoalMinMovement : MotionGoal
{
 	public MotionGoalMinMovement()
	{
	}

    public double moveDisplay;

    public double bias;
    public double moveSd = 1.0;
    public override void updateOutputs(Rig rig, ResultFrame[] frames, int nFrames) {
        // With fewer than two frames there is no speed to measure, so fitness is 0.
        if (nFrames < 2) {
            fitness = 0;
            return;
        }

        float meanFrameError = 0;

        for (int i = 0; i < rig.bones.Count; i++) {
            for (int j = 0; j < nFrames - 1; j++) {
                var f1 = frames[j];
                var f2 = frames[j + 1];
                meanFrameError += ((f1.positions[i] - f2.positions[i]) / timeStep).sqrMagnitude;
            }
        }
        meanFrameError /= (rig.bones.Count * (nFrames - 1));
        if(errorDisplayMode == ErrorDisplayMode.CURRENT_BEST)
        {
            moveDisplay = System.Math.Sqrt(meanFrameError);
        }
        

        // Example: a mean of 1 with moveSd 1 gives exp(-0.5), about 0.61, before the bias.
        fitness = System.Math.Exp(-0.5 * meanFrameError/(moveSd*moveSd)) + bias;
    }
}
