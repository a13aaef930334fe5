using UnityEngine;

/// <summary>
/// A rigid body of the physics plug-in. Its body is created when the component is added, in the
/// current physics context(s), at the pose of its Transform, which it then follows: each frame the
/// Transform takes the body's pose, unless disableUpdate is set. The Transform it drives (the
/// "controlled" one, a bone of a character) may sit at a fixed offset from the body: LocalOffset,
/// in the Transform's frame, and unityToOdeRotation, the body's rotation relative to the Transform.
/// </summary>
public class OdeBody : MonoBehaviour
{
    public static bool debug = false;

    [HideInInspector]
    public bool disableUpdate = false;

    [HideInInspector]
    public float debugValue;

    private Vector3 localOffset = Vector3.zero;
    private Quaternion toOde = Quaternion.identity;
    private int lastUpdateFrame = -1;

    public int BodyId { get; private set; }

    public Vector3 LocalOffset
    {
        get { return localOffset; }
        set { localOffset = value; }
    }

    public Quaternion unityToOdeRotation
    {
        get { return toOde; }
        set { toOde = value; }
    }

    void Awake()
    {
        BodyId = UnityOde.odeBodyCreate();
        updatePhysicsFromControlledRotationAndPosition(transform.position, transform.rotation);
    }

    void OnDestroy()
    {
        UnityOde.odeBodyDestroy(BodyId);
    }

    void Update()
    {
        if (disableUpdate || lastUpdateFrame == Time.frameCount)
        {
            return;
        }
        // The Transforms of a character form a hierarchy: a parent bone takes its pose first, so
        // that moving it does not carry the child away from its own body.
        for (Transform t = transform.parent; t != null; t = t.parent)
        {
            OdeBody parentBody = t.GetComponent<OdeBody>();
            if (parentBody != null)
            {
                parentBody.Update();
                break;
            }
        }
        lastUpdateFrame = Time.frameCount;
        updateTransfromFromPhysics();
    }

    public Vector3 position
    {
        get { return UnityOde.odeBodyGetPosition(BodyId); }
        set { UnityOde.odeBodySetPosition(BodyId, value.x, value.y, value.z); }
    }

    public Quaternion rotation
    {
        get { return UnityOde.odeBodyGetQuaternion(BodyId); }
        set { UnityOde.odeBodySetQuaternion(BodyId, value, true); }
    }

    public Vector3 velocity
    {
        get { return UnityOde.odeBodyGetLinearVel(BodyId); }
        set { UnityOde.odeBodySetLinearVel(BodyId, value.x, value.y, value.z); }
    }

    public Vector3 angularVelocity
    {
        get { return UnityOde.odeBodyGetAngularVel(BodyId); }
        set { UnityOde.odeBodySetAngularVel(BodyId, value.x, value.y, value.z); }
    }

    public float mass
    {
        get { return UnityOde.odeBodyGetMass(BodyId); }
    }

    public bool isKinematic
    {
        get { return UnityOde.odeBodyIsKinematic(BodyId); }
        set
        {
            if (value)
            {
                UnityOde.odeBodySetKinematic(BodyId);
            }
            else
            {
                UnityOde.odeBodySetDynamic(BodyId);
            }
        }
    }

    /// <summary>The rotation of the controlled Transform for a body rotation.</summary>
    public Quaternion physicsToUnityRotation(Quaternion physicsRotation)
    {
        return physicsRotation * Quaternion.Inverse(toOde);
    }

    /// <summary>The body rotation for a rotation of the controlled Transform.</summary>
    public Quaternion unityToPhysicsRotation(Quaternion unityRotation)
    {
        return unityRotation * toOde;
    }

    public void physicsToControlledTransform(Vector3 physicsPosition, Quaternion physicsRotation, out Vector3 position, out Quaternion rotation)
    {
        rotation = physicsToUnityRotation(physicsRotation);
        position = physicsPosition - rotation * localOffset;
    }

    public void controlledToPhysics(Vector3 controlledPosition, Quaternion controlledRotation, out Vector3 position, out Quaternion rotation)
    {
        rotation = unityToPhysicsRotation(controlledRotation);
        position = controlledPosition + controlledRotation * localOffset;
    }

    public void updateTransfromFromPhysics()
    {
        Vector3 p;
        Quaternion q;
        physicsToControlledTransform(position, rotation, out p, out q);
        transform.position = p;
        transform.rotation = q;
    }

    public void updatePhysicsFromControlledRotationAndPosition(Vector3 controlledPosition, Quaternion controlledRotation)
    {
        Vector3 p;
        Quaternion q;
        controlledToPhysics(controlledPosition, controlledRotation, out p, out q);
        position = p;
        rotation = q;
    }
}
