/*
 * Scores how well the rig balances on top of a ball body. Each frame the cost adds three squared,
 * deviation-scaled errors: the horizontal mass center against a point above the ball top, the
 * ball's horizontal velocity, and each foot's distance from the ball top. Init must run first,
 * because it fetches the ball's body and derives the radius from the ball's scale.
 */
using UnityEngine;
using RennoVex;

public class MG_BalanceOnBall_s2015 : MotionGoal2 {
	public GameObject ball;
	private OdeBody ballBody;

	public double costDisplay;
	public float effortDisplay;

	public float posSd = 0.025f;
	public float feetSd = 0.2f;
	public float velSd = 0.025f;

	private float ballRadius = 0.5f;

	public override void Init( Rig rig ) {
		ballBody = ball.GetComponent<OdeBody>();
		// Radius is half the world x scale; a scale of 2 gives radius 1, so the target sits 1 unit
		// above the ball center.
		ballRadius = ball.transform.lossyScale.x * 0.5f;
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
		// Assumes the bones' total mass is above zero.
		com *= 1.0f / totalMass;

		// Return computed value
		return com;
	}

	public override double computeFrameSquaredCost( Rig rig, float timeSeconds, out float varianceLevel, bool outputDebug=false ) {
		Vector3 com = centerOfMass( rig );
		com.y = rig.bones[0].rb.position.y;

		Vector3 target = ballBody.position + Vector3.up * ballRadius;

		Vector3 comTarget = com - (target + Vector3.up * 0.8f);
		// Vertically, only sitting below the raised point counts; a positive y error clamps to
		// zero.
		comTarget.y = Mathf.Min( comTarget.y, 0 );

		// Rises linearly with the unscaled error and reaches 1 at 0.2 units; an error of 0.1 gives
		// 0.5.
		varianceLevel = Mathf.Clamp01( comTarget.magnitude / 0.2f );
		comTarget /= posSd;

		Vector3 dComTarget = ballBody.velocity /  velSd;
		dComTarget.y = 0;

		double cost = comTarget.sqrMagnitude + dComTarget.sqrMagnitude;
		if ( outputDebug ) {
			costDisplay = cost;
		}

		Vector3 leftFootTarget = rig.mecanimBoneToBoneData[ HumanBodyBones.LeftFoot ].rb.position - target;
		cost += (leftFootTarget / feetSd).sqrMagnitude;
		
		Vector3 rightFootTarget = rig.mecanimBoneToBoneData[ HumanBodyBones.RightFoot ].rb.position - target;
		cost += (rightFootTarget / feetSd).sqrMagnitude;

		if ( outputDebug ) {
			effortDisplay = varianceLevel;
		}

		return cost;
	}
}
