using UnityEngine;

/// <summary>
/// The common part of the physics plug-in's geoms. The geom is created when the component is
/// added, in the current physics context(s), and is attached to the OdeBody of its object; a geom
/// without a body is static, at the pose of its Transform.
/// </summary>
public abstract class OdeGeom : MonoBehaviour
{
    private OdeBody body;

    public int GeomId { get; private set; }

    public OdeBody Body
    {
        get { return body; }
    }

    protected abstract int createGeom();

    /// <summary>The attached body's mass from the shape's volume; nothing for a static or kinematic body.</summary>
    public abstract void SetDensity(float density);

    protected virtual void attached()
    {
    }

    protected bool hasDynamicBody
    {
        get { return body != null && !body.isKinematic; }
    }

    void Awake()
    {
        GeomId = createGeom();
        body = GetComponent<OdeBody>();
        if (body != null)
        {
            UnityOde.odeGeomSetBody(GeomId, body.BodyId);
        }
        else
        {
            Vector3 p = transform.position;
            UnityOde.odeGeomSetPosition(GeomId, p.x, p.y, p.z);
            UnityOde.odeGeomSetQuaternion(GeomId, transform.rotation);
        }
        attached();
    }

    void OnDestroy()
    {
        UnityOde.odeGeomDestroy(GeomId);
    }
}
