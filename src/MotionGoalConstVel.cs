/*
 * Scores how closely node 0's velocity stays at velTarget over the first nFrames frames: the mean
 * squared deviation becomes fitness exp(-0.5*mean/velStd²). Fitness is reset to 0 first, so empty
 * input scores 0.
 */
using System;
using UnityEngine;
using RennoVex;



public class MotionGoalConstVel:MotionGoal
{
	public Vector3 velTarget;
	public float velStd;
	public Vector3 meanVelDisplay;
	public float velErrorDisplay;

	public MotionGoalConstVel ()
	{
		velTarget=new Vector3(0,0,0);
		velStd=1;
	}
	void Awake ()
	{
	}
	float squared(float x){return x*x;}
	public override void updateOutputs (Rig rig, ResultFrame[] frames, int nFrames)
	{
		fitness=0;
		if (frames.Length==0 || nFrames==0) return;
		
		
		Vector3 comvelAccum=Vector3.zero;
		float comvelDevAccum=0;

		for (int i=0;i<nFrames;i++)
		{
			var f=frames[i];
			Vector3 comvel=f.velocities[0];
			comvelAccum+=comvel;
			comvelDevAccum+=(comvel-this.velTarget).sqrMagnitude;
		}
		comvelAccum/=(float)nFrames;
		comvelDevAccum/=nFrames;
		if (this.errorDisplayMode==ErrorDisplayMode.CURRENT_BEST)
		{
			meanVelDisplay=comvelAccum;
			this.velErrorDisplay=Mathf.Sqrt(comvelDevAccum);
		}
		// Example: a mean squared deviation of 2 with velStd 1 gives exp(-1), about 0.37.
		fitness = Math.Exp(-0.5 * (comvelDevAccum/(velStd*velStd)));

		
	}
}
