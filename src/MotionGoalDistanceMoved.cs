/*
 * Measures how far targetBone moves along world x between two frames and turns the gap to
 * targetDistance into a single output whose target is 0. With duringLoop, the start and end frames
 * come from the linked pose goals' selectedFrame where set; otherwise the first and last frames
 * are used.
 */
using UnityEngine;
using RennoVex;

public class MotionGoalDistanceMoved : MotionGoal
{
	public float targetDistance; //target distance moved by the target bone along the x axis
	public int targetBone;
	public float std = 0.5f;
	public float goodEnoughDiff;
	public float maxDiff;
	public float currentDistance;
	public float distanceDiff;
	public bool duringLoop=true;

	[HideInInspector]
	public MotionGoalPoseNew startPoseGoal;
	[HideInInspector]
	public MotionGoalPoseNew endPoseGoal;
	public MotionGoalDistanceMoved()
	{
	}
	void Awake()
	{
		// Sizes all per-output arrays to one entry, which updateOutputs and updateTargets index.
		nTargets = 1;
		targets = new float[nTargets];
		outputVariables = new float[nTargets];
		targetStdevs = new float[nTargets];
	}
	public override void updateOutputs(Rig rig, ResultFrame[] frames, int nFrames)
	{
		//get current distance moved and setup error
		if (nFrames==0)
		{
			Debug.LogWarning("Not enough frames");
			// With no frames, a large output stands for failure and the distance fields keep their
			// previous values.
			outputVariables[0]=9999;
			return;
		}

		int startIdx=0;
		int endIdx=nFrames-1;
		if (this.duringLoop)
		{
			if (this.startPoseGoal!=null)
			{
				startIdx=this.startPoseGoal.selectedFrame;
			}
			if (this.endPoseGoal!=null)
			{
				endIdx=this.endPoseGoal.selectedFrame;
			}
		}
		var startPos=frames[startIdx].positions[targetBone];
		var endPos=frames[endIdx].positions[targetBone];

		var distMoved=endPos.x-startPos.x;

		this.currentDistance=distMoved;
		this.distanceDiff=this.targetDistance-distMoved;

		// The gap is signed: positive when the bone moved less than targetDistance, negative when
		// it overshot.
		errorDisplay=outputVariables[0] = MotionGoal.evaluateGoodEnough(targetDistance-distMoved, goodEnoughDiff,0.2f,maxDiff, 100f);

	}
	public override void updateTargets(Rig rig)
	{

		targets[0] = 0f;//target on the x-axis

		targetStdevs[0] = std;

	}
}
