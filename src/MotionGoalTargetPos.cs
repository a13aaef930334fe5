using System;
using UnityEngine;
using RennoVex;
using System.Collections.Generic;

/// <summary>
/// Tries to stay near in target position with some body part, such as the pelvis
/// </summary>
public class MotionGoalTargetPos : MotionGoal
{	
	/// <summary>
	/// If this is null, the goal gives zero fitness.
	/// </summary>
	public Transform target;
	
	public float std = 0.5f;
	
	/// <summary>
	/// Use some frame where the position is as close as possible 
	/// </summary>
	public double bestFrameWeight = 0.1f;
	
	private int targetBoneIdx;
	
	public HumanBodyBones targetBone = HumanBodyBones.RightHand;
	
	// Use this for initialization
	void Awake () 
	{
		nTargets = 0;
	}
	
	public override void Init(RennoVex.Rig rig)
	{
		// The index is looked up once here, so the rig layout must not change between Init and
		// scoring.
		targetBoneIdx = rig.getBoneDataIdxForMecanimPart(targetBone);
	}
	
	/// <summary>
	/// Scores how close the target bone stays to the target position.
	/// </summary>
	public override void updateOutputs(RennoVex.Rig rig, MotionGoal.ResultFrame[] frames, int nFrames)
	{
		// A missing target or no frames gives zero fitness, not an error.
		if (target == null || nFrames==0)
		{
			fitness = 0;
			return;
		}
		
		List<Vector3> newPath = null;
		if (visualize)
		{
			newPath = new List<Vector3>();
			paths.Add(newPath);
			pathColors.Add(visualizationColor);
		}
		float sum = 0;
		float minDiff = float.MaxValue;
		for (int i=0; i<nFrames; i++)
		{
			Vector3 currentPos = frames[i].positions[targetBoneIdx];
			if (newPath!=null) newPath.Add(currentPos);
			// Squared distance in world units; it is summed over frames, so a longer horizon
			// lowers the first term even for the same path.
			float diff = (currentPos - target.position).sqrMagnitude;
			sum += diff;
			minDiff = Math.Min(diff, minDiff);
		}
		// The all-frames term rewards staying close throughout, and the weighted best-frame term
		// still rewards briefly getting close; e.g. a minDiff of 0.25 with std 0.5 gives
		// 0.1*exp(-0.5).
		fitness = Math.Exp(-0.5f * sum / (std*std))
			+ bestFrameWeight * Math.Exp(-0.5f * minDiff / (std*std));
	}

	List<List<Vector3>> paths = new List<List<Vector3>>();
	List<Color> pathColors = new List<Color>();
	void OnRenderObject()
	{
		if (!visualize || paths.Count==0) return;
		
		// Paths are drawn only for the camera with this exact name.
		if (Camera.current.name != "SimulationCamera") return;

		GraphUtils.setLineMaterialPass(0, visualizationZTest);
		GL.Begin( GL.LINES );
		for (int pathIndex=0; pathIndex < paths.Count; pathIndex++)
		{
			GL.Color(pathColors[pathIndex]);
			List<Vector3> path = paths[pathIndex];
			for (int i = 0; i < path.Count-1; i++)
			{
				GL.Vertex(path[i]);
				GL.Vertex(path[i+1]);
			}
		}
		GL.End();
		// Paths are cleared after drawing, so each render shows only the paths recorded since the
		// last draw.
		paths.Clear();
		pathColors.Clear();
	}
	
}
