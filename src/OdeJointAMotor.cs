using UnityEngine;

/// <summary>
/// An angular motor of the physics plug-in, in Euler mode: three motor angles, about def.axis
/// (fixed in the parent), the axis across both, and def.axis3 (fixed in the child).
/// </summary>
public class OdeJointAMotor : OdeJoint
{
    private const int dAMotorEuler = 1;

    protected override int createJoint()
    {
        return UnityOde.odeJointCreateAMotor();
    }

    public override void attach(OdeBody parent, OdeBody child, Vector3 anchor)
    {
        base.attach(parent, child, anchor);
        UnityOde.odeJointSetAMotorMode(JointId, dAMotorEuler);
        UnityOde.odeJointSetAMotorAxis(JointId, 0, 1, def.axis.x, def.axis.y, def.axis.z);
        UnityOde.odeJointSetAMotorAxis(JointId, 2, 2, def.axis3.x, def.axis3.y, def.axis3.z);
        setStops();
    }

    public override int numAxes
    {
        get { return 3; }
    }

    protected override void setParam(int parameter, float value)
    {
        UnityOde.odeJointSetAMotorParam(JointId, parameter, value);
    }

    /// <summary>The motor's maximum force (its first axis) in the current physics context.</summary>
    public float fmax
    {
        get { return UnityOde.odeJointGetAMotorParam(JointId, dParamFMax); }
        set { UnityOde.odeJointSetFmax(JointId, value, value, value); }
    }
}
