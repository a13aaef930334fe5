/*
 * Base class for the goal components, which override Init, updateTargets and
 * computeFrameSquaredCost; a cost method that is not overridden logs an error and returns zero
 * cost and zero variance.
 */
using UnityEngine;

public class MotionGoal2 : MonoBehaviour {
	[HideInInspector]
	public bool mustUpdateForEveryStep = false;
	
	[HideInInspector]
	public float timeStep;
	public virtual void Init(RennoVex.Rig rig){}
	public virtual double computeFrameSquaredCost( RennoVex.Rig rig, float timeSeconds, out float varianceLevel, bool outputDebug=false ) {
		Debug.LogError( "computeFrameSquaredCost not implemented" );
		varianceLevel = 0;
		return 0;
	}
	public virtual void updateTargets(RennoVex.Rig rig){}
}
