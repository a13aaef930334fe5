using UnityEngine;

/// <summary>
/// A ball joint of the physics plug-in: it only keeps the anchor together; an OdeJointAMotor turns it.
/// </summary>
public class OdeJointBall : OdeJoint
{
    protected override int createJoint()
    {
        return UnityOde.odeJointCreateBall();
    }

    public override void attach(OdeBody parent, OdeBody child, Vector3 anchor)
    {
        base.attach(parent, child, anchor);
        UnityOde.odeJointSetBallAnchor(JointId, anchor.x, anchor.y, anchor.z);
    }

    public override Vector3 getAnchor()
    {
        Vector3 a;
        UnityOde.odeJointGetBallAnchor(JointId, out a.x, out a.y, out a.z);
        return a;
    }
}
