using UnityEngine;

/// <summary>
/// A capsule geom of the physics plug-in, lying along its body's y axis as a Unity capsule does;
/// length is that of the cylindrical part, between the centres of the two end caps.
/// </summary>
public class OdeGeomCapsule : OdeGeom
{
    public static bool debug = false;

    public float radius
    {
        get
        {
            float r, l;
            UnityOde.odeGeomCapsuleGetParams(GeomId, out r, out l);
            return r;
        }
        set { UnityOde.odeGeomCapsuleSetParams(GeomId, value, length); }
    }

    public float length
    {
        get
        {
            float r, l;
            UnityOde.odeGeomCapsuleGetParams(GeomId, out r, out l);
            return l;
        }
        set { UnityOde.odeGeomCapsuleSetParams(GeomId, radius, value); }
    }

    protected override int createGeom()
    {
        return UnityOde.odeCreateCapsule(0, 0.1f, 0.1f);
    }

    protected override void attached()
    {
        UnityOde.odeFixUnityRotation(GeomId);
    }

    public override void SetDensity(float density)
    {
        if (hasDynamicBody)
        {
            UnityOde.odeMassSetCapsule(Body.BodyId, density, radius, length);
        }
    }

    /// <summary>
    /// Distance from the ray to the capsule's surface (negative when the ray passes through it);
    /// hit is the point of the surface nearest the ray.
    /// </summary>
    public float DistanceToSurface(Ray ray, out Vector3 hit)
    {
        Vector3 center = UnityOde.odeGeomGetPosition(GeomId);
        Quaternion q;
        UnityOde.odeGeomGetQuaternion(GeomId, out q);
        // The geom itself is an ODE capsule along its own z axis.
        Vector3 axis = q * Vector3.forward * (length * 0.5f);
        Vector3 a = center - axis;
        Vector3 b = center + axis;

        // Closest points of the ray (origin + s * direction, s >= 0) and the segment (a + t * (b - a), 0 <= t <= 1).
        Vector3 d1 = ray.direction, d2 = b - a, r = ray.origin - a;
        float e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), c = Vector3.Dot(d1, r), bb = Vector3.Dot(d1, d2);
        float sRay, tSeg;
        if (e < 1e-8f)
        {
            tSeg = 0f;
            sRay = Mathf.Max(0f, -c);
        }
        else
        {
            float denom = e - bb * bb;
            sRay = denom > 1e-8f ? Mathf.Max(0f, (bb * f - c * e) / denom) : 0f;
            tSeg = (bb * sRay + f) / e;
            if (tSeg < 0f)
            {
                tSeg = 0f;
                sRay = Mathf.Max(0f, -c);
            }
            else if (tSeg > 1f)
            {
                tSeg = 1f;
                sRay = Mathf.Max(0f, bb - c);
            }
        }
        Vector3 onRay = ray.origin + d1 * sRay;
        Vector3 onAxis = a + d2 * tSeg;
        Vector3 toRay = onRay - onAxis;
        float distance = toRay.magnitude;
        hit = onAxis + (distance > 1e-6f ? toRay / distance : Vector3.up) * radius;
        return distance - radius;
    }
}
