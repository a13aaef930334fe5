using UnityEngine;

/// <summary>
/// How a joint of the physics plug-in joins two bodies: its kind, its motor axes (in world
/// coordinates, in the pose the joint is built in) and the limits of its motor angles, in degrees.
/// For a ball joint, axis is fixed in the parent body and axis3 in the child; the second axis lies
/// across both.
/// </summary>
public class OdeJointDefinition
{
    public enum Type
    {
        Hinge,
        Ball
    }

    public Type type = Type.Ball;
    public Vector3 axis = Vector3.right;
    public Vector3 axis3 = Vector3.forward;
    public float lostop = -180, histop = 180;
    public float lostop2 = -180, histop2 = 180;
    public float lostop3 = -180, histop3 = 180;
}
