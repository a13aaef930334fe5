/*
 * Scores a pose in which up to four limbs (left foot, right foot, left hand, right hand) are
 * pinned to floor points picked with the mouse. Update reads keys 1–4 to set or clear each point.
 * computeFrameSquaredCost caches every bone position once and then sums squared, scaled errors
 * for: the mass center against the mean active target, horizontal mass-center velocity, bone 0's
 * angular velocity, neck height, mean hand height, and each active limb's distance to its point.
 * Init must run first to resolve the bone indices.
 */
using UnityEngine;
using RennoVex;
using System.Collections.Generic;
using System.Linq;

public class MG_Twister_s2015 : MotionGoal2 {

    public string poseFile;

    public float targetSd = 0.1f;
    public float headTargetY = 2.0f;
    public float headTargetYSd = 0.05f;
    public float handTargetY = 0.0f;
    public float handTargetYSd = 0.2f;
    public float comDispSd = 0.025f;
    public float comVelSd = 0.1f;
    public float hipAngVelSd = 0.01f;

    private int leftFootIdx, rightFootIdx, neckIdx, leftHandIdx, rightHandIdx, hipIdx;
	private Rig rig;
    /// <summary>
    /// Refilled by cachePositions on each cost call and read by centerOfMass and the cost terms.
    /// </summary>
    private Vector3[] cachedPositions;

	/// <summary>
	/// Parallel to targetPositions and targetsActive; Init sets the slots to left foot, right foot,
	/// left hand, right hand.
	/// </summary>
	private int[] targetBoneIds = new int[4];
    private Vector3[] targetPositions = new Vector3[4];
    private bool[] targetsActive = new bool[4];

    private float[] currentAngles;

    private List<List<Vector3>> paths = new List<List<Vector3>>();
    private List<Color> pathColors = new List<Color>();

    public override void Init( Rig rig ) {
		this.rig = rig;
        neckIdx = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.Neck );
        leftFootIdx = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.LeftFoot );
        rightFootIdx = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.RightFoot );
        hipIdx = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.Hips );
        leftHandIdx = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.LeftHand ); 
        rightHandIdx = rig.getBoneDataIdxForMecanimPart( HumanBodyBones.RightHand );
        targetBoneIds = new int[] { leftFootIdx, rightFootIdx, leftHandIdx, rightHandIdx };
    }

    private void cachePositions( Rig rig ) {
        // Allocated on the first call, sized to the bone count at that moment.
        if ( cachedPositions == null ) {
            cachedPositions = new Vector3[rig.bones.Count];
        }
        for( int i=0; i<rig.bones.Count; i++ ) {
            cachedPositions[i] = rig.bones[i].rb.position;
        }
    }

	/// <summary>
	/// Reads cachedPositions rather than the live bodies, so cachePositions must have run this
	/// frame.
	/// </summary>
	public Vector3 centerOfMass( Rig rig ) {
		float totalMass = 0;
		Vector3 com = Vector3.zero;
		
		for( int i=0; i<rig.bones.Count; i++ ) {
			float mass = rig.bones[i].cachedMass;

			totalMass += mass;
			com += mass * cachedPositions[i];
		}
		com *= 1.0f / totalMass;

		// Return computed value
		return com;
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
    
	private static float errf( float val ) {
	    return val * val;
	}

    public override double computeFrameSquaredCost( Rig rig, float timeSeconds, out float varianceLevel, bool outputDebug=false ) {
        varianceLevel = 0;
        cachePositions( rig );
        
        double cost = 0;

        Vector3 com = centerOfMass( rig );

        Vector3 leftFoot = cachedPositions[leftFootIdx];
        Vector3 rightFoot = cachedPositions[rightFootIdx];
        Vector3 feetCenter = 0.5f* (leftFoot + rightFoot);

		int targetsCount = 0;
		Vector3 targetsSum = Vector3.zero;
		for( int i=0; i<4; i++ ) {
			if ( targetsActive[i] ) {
				targetsSum += targetPositions[i];
				targetsCount ++;
			}
		}

		// With active targets, their mean replaces the feet midpoint; targets at (0,0,0) and
		// (2,0,0) give (1,0,0). Either way the height is then fixed at 0.6.
		if ( targetsCount > 0 ) {
			targetsSum /= targetsCount;
			feetCenter = targetsSum;
		}
		feetCenter.y = 0.6f;


		Vector3 comDisp = com - feetCenter;
		// Vertically, only a mass center below 0.6 adds cost.
		comDisp.y = Mathf.Min( 0, comDisp.y );
		comDisp /= comDispSd;
            
	    cost += errf( comDisp.magnitude );

        Vector3 comVel = centerOfMassVel( rig );
		comVel.y = 0;
		comVel /= comVelSd;
		cost += errf( comVel.magnitude );
    
        
		Vector3 hipAngVel = rig.bones[0].rb.angularVelocity;
		// With hipAngVelSd 0.01, an angular speed of 0.1 already adds 100.
		hipAngVel /= hipAngVelSd;
		cost += errf( hipAngVel.magnitude );

        float headHeight = cachedPositions[ neckIdx ].y;
        if ( outputDebug ) {
            Debug.Log( "Head height: " + headHeight );
        }
		float headDiff = headTargetY - headHeight;
		headDiff /= headTargetYSd;
		cost += errf( headDiff );

        // The mean of both hand heights is pulled toward handTargetY, which defaults to the y = 0
        // plane that targets are picked on.
        float handAvg = 0.5f * ( cachedPositions[ leftHandIdx ].y + cachedPositions[ rightHandIdx ].y );
        float handHeightDiff = handTargetY - handAvg;
		handHeightDiff /= handTargetYSd;
		cost += errf( handHeightDiff );

		for( int i=0; i<4; i++ ) {
			if ( targetsActive[ i ] ) {
				// Full 3D gap between the slot's bone and its floor point.
				Vector3 targetDiff = targetPositions[ i ] - cachedPositions[ targetBoneIds[ i ] ];
				targetDiff /= targetSd;

				cost += errf( targetDiff.magnitude );
                if ( outputDebug ) {
                    Debug.DrawLine( targetPositions[i], targetPositions[i] + Vector3.up );
                }
			}
		}

        return cost;
    }

	/// <summary>
	/// Targets change only through Update input, so nothing is done here.
	/// </summary>
	public override void updateTargets( Rig rig ) {
	}

    private void Update() {
		if ( Input.GetKeyDown( KeyCode.Alpha1 ) || Input.GetKeyDown( KeyCode.Alpha2 ) || 
		     Input.GetKeyDown( KeyCode.Alpha3 ) || Input.GetKeyDown( KeyCode.Alpha4 ) ) {
			int targetIdx = 0;
			// If several keys go down in one frame, 2 beats 3 and 3 beats 4; slot 0 is used only
			// when none of them was pressed.
			if ( Input.GetKeyDown( KeyCode.Alpha2 ) ) {
				targetIdx = 1;
			} else if ( Input.GetKeyDown( KeyCode.Alpha3 ) ) {
				targetIdx = 2;
			} else if ( Input.GetKeyDown( KeyCode.Alpha4 ) ) {
				targetIdx = 3;
			} 
			
			// Holding LeftShift with the key deactivates the slot; otherwise the key activates it.
			targetsActive[ targetIdx ] = !Input.GetKey( KeyCode.LeftShift );
			
			Ray mouseRay = Camera.main.ScreenPointToRay( Input.mousePosition );
			Plane floorPlane = new Plane( Vector3.up, Vector3.zero );
			float planeDist = 0;
			// The cursor ray is cast at the y = 0 plane. On a miss the slot keeps its old point,
			// although its active flag has already changed.
			if ( floorPlane.Raycast( mouseRay, out planeDist ) ) {
				Vector3 worldPos = mouseRay.GetPoint( planeDist );
				targetPositions[ targetIdx ] = worldPos;
			}
		}
	}
}
