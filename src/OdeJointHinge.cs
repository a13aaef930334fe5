using UnityEngine;

/// <summary>
/// A hinge of the physics plug-in, with its motor: one motor angle about def.axis.
/// </summary>
public class OdeJointHinge : OdeJoint
{
    protected override int createJoint()
    {
        return UnityOde.odeJointCreateHinge();
    }

    public override void attach(OdeBody parent, OdeBody child, Vector3 anchor)
    {
        base.attach(parent, child, anchor);
        UnityOde.odeJointSetHingeAnchor(JointId, anchor.x, anchor.y, anchor.z);
        UnityOde.odeJointSetHingeAxis(JointId, def.axis.x, def.axis.y, def.axis.z);
        setStops();
    }

    public override Vector3 getAnchor()
    {
        Vector3 a;
        UnityOde.odeJointGetHingeAnchor(JointId, out a.x, out a.y, out a.z);
        return a;
    }

    public override int numAxes
    {
        get { return 1; }
    }

    protected override void setParam(int parameter, float value)
    {
        UnityOde.odeJointSetHingeParam(JointId, parameter, value);
    }

    /// <summary>The motor's maximum force in the current physics context.</summary>
    public float fmax
    {
        get { return UnityOde.odeJointGetHingeParam(JointId, dParamFMax); }
        set { UnityOde.odeJointSetFmax(JointId, value, value, value); }
    }
}
