/*
 * While reaching is set, adds the squared, reachSd-scaled distance from the right hand to
 * reachTarget and stops a sibling MG_BalanceInPose_s2015 from scoring velocity. When it is not
 * set, the cost is zero and velocity scoring is switched back on. Init must run first to find that
 * sibling.
 */
using UnityEngine;
using RennoVex;

public class MG_Reach_s2015 : MotionGoal2 {
    
    public bool reaching = false;

    public float reachSd = 0.05f;
    public float fwdDiffSd = 0.1f;
    public float walkDistThreshold = 1.2f;

    public Vector3 reachTarget = Vector3.zero;

	private MG_BalanceInPose_s2015 balanceGoal;

    private static float errf( float val ) {
        return val * val;
    }

    private static float errv( Vector3 val ) {
        return val.sqrMagnitude;
    }

	public override void Init( Rig rig ) {
		// Both cost branches write to this, so the balance goal must be on the same object.
		balanceGoal = GetComponent<MG_BalanceInPose_s2015>();
	}

    public Vector3 centerOfMass( Rig rig ) {
        float totalMass = 0;
        Vector3 com = Vector3.zero;

        for( int i=0; i<rig.bones.Count; i++ ) {
            Rig.BoneData boneData = rig.bones[i];
            OdeBody body = boneData.rb;
            float mass = boneData.cachedMass;
            totalMass += mass;
            com += mass * body.position;
        }
        com *= 1.0f / totalMass;

        // Return computed value
        return com;
    }

	public override double computeFrameSquaredCost( Rig rig, float timeSeconds, out float varianceLevel, bool outputDebug=false ) {
        double cost = 0;
        if ( reaching ) {
            varianceLevel = 0;
			balanceGoal.scoreVelocity = false;
            float reachDist = (rig.mecanimBoneToBoneData[ HumanBodyBones.RightHand ].rb.position - reachTarget).magnitude;
            // A hand 0.1 units away with reachSd 0.05 gives 2, so the cost is 4.
            float reachDiff = reachDist / reachSd;
            cost += errf( reachDiff );
        }
        else {
            varianceLevel = 0.0f;
			balanceGoal.scoreVelocity = true;
        }

        return cost;
	}
}
