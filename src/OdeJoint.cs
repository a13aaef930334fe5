using UnityEngine;

/// <summary>
/// A joint of the physics plug-in, on the child's object. The joint is created when the component
/// is added, in the current physics context(s); attach joins it to its bodies.
/// </summary>
public abstract class OdeJoint : MonoBehaviour
{
    public static bool drawGizmos = true;

    // ODE 0.16 joint parameters; a motor's second and third axes add 0x100 and 0x200.
    public const int dParamLoStop = 0, dParamHiStop = 1, dParamVel = 2, dParamFMax = 5, dParamCFM = 8, dParamStopERP = 9, dParamGroup = 0x100;

    public OdeJointDefinition def = new OdeJointDefinition();

    public int JointId { get; private set; }

    protected abstract int createJoint();

    void Awake()
    {
        JointId = createJoint();
    }

    /// <summary>Joins the parent (null for the static world) and the child at the anchor, with the definition's axes and stops.</summary>
    public virtual void attach(OdeBody parent, OdeBody child, Vector3 anchor)
    {
        UnityOde.odeJointAttach(JointId, parent == null ? 0 : parent.BodyId, child.BodyId);
    }

    public virtual Vector3 getAnchor()
    {
        return transform.position;
    }

    /// <summary>Motor axes: 0 for a joint without a motor.</summary>
    public virtual int numAxes
    {
        get { return 0; }
    }

    protected virtual void setParam(int parameter, float value)
    {
    }

    /// <summary>
    /// Hard stops that correct a violation as a spring and damper would over one time step, the
    /// motor's softness from the position spring and damper, and its maximum force.
    /// </summary>
    public void setMotorParams(float timeStep, float positionSpring, float stopSpring, float damper, float maxForce)
    {
        for (int a = 0; a < numAxes; a++)
        {
            setParam(dParamStopERP + a * dParamGroup, timeStep * stopSpring / (timeStep * stopSpring + damper));
            setParam(dParamCFM + a * dParamGroup, 1 / (timeStep * positionSpring + damper));
            setParam(dParamVel + a * dParamGroup, 0);
        }
        UnityOde.odeJointSetFmax(JointId, maxForce, maxForce, maxForce);
    }

    protected void setStops()
    {
        float[] lo = { def.lostop, def.lostop2, def.lostop3 };
        float[] hi = { def.histop, def.histop2, def.histop3 };
        for (int a = 0; a < numAxes; a++)
        {
            // ODE ignores a low stop above the high one, so the high one is set first.
            setParam(dParamHiStop + a * dParamGroup, Mathf.Deg2Rad * hi[a]);
            setParam(dParamLoStop + a * dParamGroup, Mathf.Deg2Rad * lo[a]);
        }
    }
}
