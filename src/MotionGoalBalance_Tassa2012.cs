/*
 * Scores one predicted frame for balance: the frame at predictionHorizon, or the last one if fewer
 * exist. It pushes residuals for the COM horizontal offset from the foot midpoint, the chest
 * horizontal offset from the COM, the COM height error and the COM velocity error, and sets
 * fitness to an exponential of their scaled squared sizes.
 */
using UnityEngine;
using System;


using RennoVex;

public class MotionGoalBalance_Tassa2012 : MotionGoal
{
	int minFrames=10, goodEnoughFrames=15;
	public Vector3 velTarget=Vector3.zero;
	public Vector3 comVelTarget=Vector3.zero;
	public float velStd=0.05f;
	public float comXZStd=0.05f;
	public float comTargetY=0.8f;
	public float comYStd=0.05f;
	public float predictionHorizon=0.5f;
	public double velDevDisplay,comVelDevDisplay,poseDevDisplay,comXZDevDisplay,comTorsoXZDevDisplay;
	public float comYDisplay;

	//State variables from file
	[HideInInspector]
	public float[] targetAngles;
	[HideInInspector]
	public float[] angles;
	[HideInInspector]
	public Vector3 localUp;
	RennoVex.Rig rig;

	int leftFootIdx,rightFootIdx,chestIdx;
	public MotionGoalBalance_Tassa2012()
	{
		
	}
	public override void Init(RennoVex.Rig rig)
	{
		leftFootIdx=rig.getBoneDataIdxForMecanimPart(HumanBodyBones.LeftFoot);
		rightFootIdx=rig.getBoneDataIdxForMecanimPart(HumanBodyBones.RightFoot);
		chestIdx=rig.getBoneDataIdxForMecanimPart(HumanBodyBones.Chest);
		this.rig=rig;
		// Ten outputs: two 3-vectors of horizontal offsets, one height value and one 3-vector of
		// COM velocity error.
		outputVariables=new float[2*3+4];

	}
	static Vector3 centerOfMass(ResultFrame frame)
	{
		float totalMass=0.0f;
		Vector3 com=Vector3.zero;
		for (int i=0;i<frame.nNodes;i++)
		{
			totalMass+=frame.masses[i];
			com+=frame.masses[i]*frame.positions[i];
		}
		com*= 1.0f / totalMass;
		return com;
	}
	static Vector3 centerOfMassVel(ResultFrame frame)
	{
		float totalMass=0.0f;
		Vector3 vel=Vector3.zero;
		for (int i=0;i<frame.nNodes;i++)
		{
			totalMass+=frame.masses[i];
			vel+=frame.masses[i]*frame.velocities[i];
		}
		vel*= 1.0f / totalMass;
		return vel;
	}

	public override void updateOutputs(RennoVex.Rig rig, ResultFrame[] frames, int nFrames)
	{

		initOutputPushing();

		// With no frames, every target's output is set to a large 3e4 and fitness keeps its
		// previous value.
		if (nFrames==0)
		{
			for (int i=0;i<this.nTargets;i++) outputVariables[i]=3e4f;
			this.errorDisplay=0;
			return;
		}

		float comxzDev=0;
		float torsoXzDev=0;
		float velDev=0;
		float comvelDev=0;
		float comyDev=0;

		// Foot midpoint at frame 0; only the foot-velocity display value uses it.
		var initialFootMid=0.5f*(frames[0].positions[leftFootIdx] + frames[0].positions[rightFootIdx]);
		//evaluate the frame at the prediction horizon

		int frameIdx=(int)(predictionHorizon/timeStep);
		// Logged, and the last simulated frame is evaluated instead.
		if (frameIdx>=nFrames)
		{
			Debug.LogError("Not enough frames for this goal!");
			frameIdx=nFrames-1;
		}
		
		{
			var frame = frames[frameIdx];
			Vector3 com=centerOfMass(frame);
			var leftFoot=frame.positions[leftFootIdx];
			var rightFoot=frame.positions[rightFootIdx];
			var footMid=0.5f*(leftFoot + rightFoot);
			var comDistV=com-footMid;
			// Height is removed so only the horizontal COM offset counts.
			comDistV.y=0;
			comxzDev=comDistV.magnitude;
			pushOutputVector3(comDistV);

			var torsoPos=frame.positions[chestIdx];
			var torsoDistV=torsoPos-com;	//torso above the CoM
			torsoDistV.y=0;
			torsoXzDev=torsoDistV.magnitude;
			pushOutputVector3(torsoDistV);

			// Height error relative to the foot midpoint: feet at 0 and COM at 0.75 with
			// comTargetY 0.8 give -0.05, one comYStd.
			comyDev=com.y - (footMid.y + comTargetY);
			pushOutputFloat(comyDev);
			
			//final com velocity
			Vector3 vel=centerOfMassVel(frame);
			comvelDev+=(vel-this.comVelTarget).magnitude;
			pushOutputVector3(vel-this.comVelTarget);

			Vector3 footVel=(footMid-initialFootMid)/((float)(nFrames))*this.timeStep;
			velDev+=(footVel-this.velTarget).magnitude;

		}

		if (this.errorDisplayMode==ErrorDisplayMode.CURRENT_BEST)
		{
			comXZDevDisplay=comxzDev;
			comTorsoXZDevDisplay=torsoXzDev;
			velDevDisplay=velDev;
			comVelDevDisplay=comvelDev;
			comYDisplay=comyDev;
			bestFitness=fitness;
		}

		// Example: comxzDev 0.05 with comXZStd 0.05, no chest offset and height and velocity on
		// target gives exp(-0.5), about 0.61. The foot velocity velDev is displayed only.
		fitness=Math.Exp(-0.5f*((torsoXzDev*torsoXzDev + comxzDev*comxzDev)/(this.comXZStd*this.comXZStd) + comyDev*comyDev/(this.comYStd*this.comYStd) + comvelDev*comvelDev/(this.velStd*this.velStd)));
		testPushedOutputsCount();

	}
}
