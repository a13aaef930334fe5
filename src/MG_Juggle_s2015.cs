/*
 * Scores keeping a ball resting on the rig's neck. It asks the physics engine whether the ball and
 * neck bodies are touching, and uses the contact point if they are, else the neck position. It
 * then penalizes that point's offset from a spot just below the ball center, plus the ball's
 * horizontal velocity. Init must run first to fetch the ball body.
 */
using UnityEngine;
using RennoVex;

public class MG_Juggle_s2015 : MotionGoal2 {
    public GameObject ball;
    private OdeBody ballBody;

    public double costDisplay;
    
    public float contactSd = 0.01f;
    public float headSd = 0.025f;
    public float velSd = 10f;

    public MG_Juggle_s2015() {
    }

    public override void Init( Rig rig ) {
        ballBody = ball.GetComponent<OdeBody>();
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

    public override double computeFrameSquaredCost( Rig rig, float timeSeconds, out float varianceLevel, bool outputDebug = false ) {
        Vector3 contactPoint, contactNormal, contactOffset;

        OdeBody neck = rig.mecanimBoneToBoneData[HumanBodyBones.Neck].rb;

        bool inContact = UnityOde.odeGetContact(ballBody.BodyId, neck.BodyId, out contactPoint, out contactOffset, out contactNormal);

        Vector3 jugglePosition;
        if (inContact) jugglePosition = contactPoint;
        else jugglePosition = neck.position;


        if (outputDebug) Debug.Log("inContact = " + inContact);

        // The target lies 3/20 = 0.15 units below the ball center.
        Vector3 jugglingTarget = ballBody.position - Vector3.up * (3.0f/20.0f);
        Vector3 targetDiff = jugglePosition - jugglingTarget;
        // Vertically, only the point rising above the target is penalized.
        targetDiff.y = Mathf.Max( targetDiff.y, 0 );

        // With the default deviations, a contact error weighs (0.025/0.01)² = 6.25 times more than
        // the same error without contact.
        if (inContact)
        { 
            targetDiff /= this.contactSd;
        }
        else
        {
            targetDiff /= this.headSd;
        }

        Vector3 vel = ballBody.velocity / velSd;
        // Only the horizontal speed counts; at velSd 10 a speed of 1 adds 0.01.
        vel.y = 0;

        double cost = targetDiff.sqrMagnitude + vel.sqrMagnitude;
        if ( outputDebug ) {
            costDisplay = cost;
        }

        varianceLevel = 0.0f;

        return cost;
    }
}
