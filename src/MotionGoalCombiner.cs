/*
 * The base combiner's evaluateGoals calls each goal's updateOutputs in array order through
 * defaultEvaluateGoals, and both getCombinedFitness overloads return 0 unless a subclass overrides
 * them.
 */
using UnityEngine;
using RennoVex;

public class MotionGoalCombiner : MonoBehaviour 
{

	public static void defaultEvaluateGoals(MotionGoal[] goals, RennoVex.Rig rig, MotionGoal.ResultFrame[] results, int nResultFrames)
	{
		foreach (MotionGoal goal in goals)
		{
			goal.updateOutputs (rig, results, nResultFrames);
		}
	}
	public virtual void evaluateGoals(MotionGoal[] goals, RennoVex.Rig rig, MotionGoal.ResultFrame[] results, int nResultFrames) 
	{
		defaultEvaluateGoals(goals,rig,results,nResultFrames);
	}
	public virtual double getCombinedFitness()
	{
		return 0;
	}

	public virtual double getCombinedFitness(RennoVex.Rig rig, MotionGoal.ResultFrame[] frames, int nFrames)
	{
		return 0;
	}
	public virtual void init()
	{
	}
}
