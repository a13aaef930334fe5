/*
 * Steers the rig from keyboard input. updateTargets turns the Horizontal and Vertical axes into a
 * target mass-center velocity and a facing direction. Holding Fire1 sets turbo, which doubles that
 * velocity and gives it an upward part. computeFrameSquaredCost penalizes the chest's flattened up
 * axis straying from the facing (outside turbo) and the mass-center velocity straying from its
 * target. It also sets scoring flags on an MG_BalanceInPose_s2015 fetched from the same object in
 * Init, so Init must run before costing.
 */
using UnityEngine;
using RennoVex;
using System.Linq;

public class MG_ControlledLocomotion_s2015 : MotionGoal2 {

    public bool turbo = false;
    public float velStd = 0.1f;
    public float fwdDiffStd = 0.1f;
    
    public float chestDirectionBias;

    private Vector3 targetVelocity = Vector3.zero;
    private Vector3 targetDirection = Vector3.forward;

    [HideInInspector]
    public Vector3 localUp;
    public Vector3 defaultComDisp;

    private int leftFootIdx, rightFootIdx, hipBody, neckIdx, chestIdx, rightKneeIdx, leftKneeIdx, upperArm1, upperArm2, leftThigh, rightThigh, leftHandIdx, rightHandIdx;
	private Rig rig;

	private RennoVex.RunningVector3Mean targetVelFilter = new RunningVector3Mean( 10 );
	private int nTargetVelocitiesPerSecond = 30;
	private Vector3[] targetVelocities;
	private Vector3 currentCom = Vector3.zero;

	private MG_BalanceInPose_s2015 balanceGoal;

    public override void Init( Rig rig ) {
		// Three seconds at 30 samples per second gives 90 entries.
		targetVelocities = new Vector3[ nTargetVelocitiesPerSecond * 3 ];
        this.rig = rig;
        neckIdx = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.Neck );
        chestIdx = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.Chest );
        leftFootIdx = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.LeftFoot );
        rightFootIdx = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.RightFoot );
        hipBody = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.Hips );
        upperArm1 = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.LeftUpperArm );
        upperArm2 = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.RightUpperArm );
        leftThigh = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.LeftUpperLeg );
        rightThigh = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.RightUpperLeg );
        leftHandIdx = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.LeftHand );
        rightHandIdx = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.RightHand );
		// The cost method writes to this on every call, so a balance goal must sit on the same
		// object.
		balanceGoal = GetComponent<MG_BalanceInPose_s2015>();
	}

	private Vector3 centerOfMassVel( Rig rig ) {
		float totalMass = 0;
		Vector3 comVel = Vector3.zero;
		
		for( int i=0; i<rig.bones.Count; i++ ) {
			float mass = rig.bones[i].cachedMass;
			OdeBody body = rig.bones[i].rb;

			totalMass += mass;
			comVel += mass * body.velocity;
		}
		comVel *= 1.0f / totalMass;

		// Return computed value
		return comVel;
	}

	public override double computeFrameSquaredCost( Rig rig, float timeSeconds, out float varianceLevel, bool outputDebug=false ) {
		double cost = 0;
		// Turbo asks for full variance (1) and turns off the balance goal's up and displacement
		// terms; otherwise variance is 0 and both terms are on.
		varianceLevel = ( turbo ) ? 1 : 0;
		balanceGoal.scoreUp = ( turbo ) ? false : true;
		balanceGoal.scoreComDisp = ( turbo ) ? false : true;
		
		Vector3 chestDir = Vector3.zero;
		Vector3 dirDiff = Vector3.zero;

		if ( targetDirection != Vector3.zero && !turbo ) {
			// The chest's local up axis, flattened to the ground plane, is compared with the unit
			// target without being renormalized, so a leaning chest also adds error through its
			// shorter length.
			chestDir = rig.bones[ chestIdx ].rb.rotation * Vector3.up;
			chestDir.y = 0;
			dirDiff = chestDir - targetDirection;
			dirDiff /= fwdDiffStd;
			cost += dirDiff.sqrMagnitude;
		}

		Vector3 comVel = centerOfMassVel( rig );
		Vector3 comVelDiff = comVel - targetVelocity;
		// Only a vertical velocity below the target is penalized; rising faster costs nothing.
		comVelDiff.y = Mathf.Min( 0, comVelDiff.y );
		// Turbo divides by 0.2 × velStd. An error of 0.1 with velStd 0.1 costs 1 normally but
		// (0.1/0.02)² = 25 in turbo.
		comVelDiff /= velStd * (( turbo ) ? 0.2f : 1.0f );
		cost += comVelDiff.sqrMagnitude;

		return cost;
	}

    private void Update() {
        
    }

	public override void updateTargets( Rig rig ) {
		// Each raw axis lies in -1..1 and is negated, so pushing Vertical up gives negative z.
		Vector3 localVelocity = new Vector3( -Input.GetAxisRaw( "Horizontal" ), 0, -Input.GetAxisRaw( "Vertical" ) ) * 1.0f;
        targetVelocity = localVelocity;
        // Each call restores the filter, feeds the same target 90 times and calls save only after
        // the first sample, writing every output into targetVelocities.
        targetVelFilter.restore();
		for ( int i=0; i<targetVelocities.Length; i++ ) {
			targetVelFilter.putSample( targetVelocity );
			if ( i==0 ) {
				targetVelFilter.save();
			}
			targetVelocities[i] = targetVelFilter.output;
		}

        Vector3 localDirection = new Vector3( -Input.GetAxisRaw( "Horizontal" ), 0, -Input.GetAxisRaw( "Vertical" ) );
        turbo = Input.GetButton( "Fire1" );
		if ( turbo ) {
            // The vertical part of 0.1 is compared against the mass-center velocity in the cost.
            targetVelocity *= 2.0f;
            targetVelocity.y = 0.1f;
        }
        // The facing changes only while input is held; with no keys pressed the last facing stays
        // and the chest term keeps pulling toward it.
        if ( localDirection.sqrMagnitude > 0.001 ) {
            targetDirection = localDirection.normalized;
			// Turns the facing by chestDirectionBias degrees about world up.
			targetDirection = Quaternion.AngleAxis( chestDirectionBias, Vector3.up ) * targetDirection;
        }
	}

    private GUIStyle labelStyle;

    private void OnGUI() {
		// Only builds the label style, once; nothing is drawn.
		if ( labelStyle == null ) {
            labelStyle = new GUIStyle();
            labelStyle.fontSize = 32;
            labelStyle.normal.textColor = new Color( 0.8f, 0.8f, 0.8f );
            labelStyle.alignment = TextAnchor.UpperCenter;
        }
    }
}
