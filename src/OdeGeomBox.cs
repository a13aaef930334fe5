/*
 * Wraps a box geom of the native ODE plug-in behind properties that read and write it through
 * GeomId with UnityOde calls, and turns its current lengths into box mass on the attached body.
 * The geom starts as a unit cube from createGeom, so set lengths before calling SetDensity, which
 * reads them at the moment of the call.
 */
using UnityEngine;

/// <summary>
/// A box geom of the physics plug-in; lengths are its full sizes along its x, y and z axes.
/// </summary>
public class OdeGeomBox : OdeGeom
{
    public Vector3 lengths
    {
        get
        {
            Vector3 l;
            UnityOde.odeGeomBoxGetLengths(GeomId, out l.x, out l.y, out l.z);
            return l;
        }
        set { UnityOde.odeGeomBoxSetLengths(GeomId, value.x, value.y, value.z); }
    }

    public Vector3 position
    {
        get { return UnityOde.odeGeomGetPosition(GeomId); }
        set { UnityOde.odeGeomSetPosition(GeomId, value.x, value.y, value.z); }
    }

    public Quaternion rotation
    {
        get
        {
            Quaternion q;
            UnityOde.odeGeomGetQuaternion(GeomId, out q);
            return q;
        }
        set { UnityOde.odeGeomSetQuaternion(GeomId, value); }
    }

    protected override int createGeom()
    {
        return UnityOde.odeCreateBox(1, 1, 1);
    }

    public override void SetDensity(float density)
    {
        if (hasDynamicBody)
        {
            Vector3 l = lengths;
            UnityOde.odeMassSetBox(Body.BodyId, density, l.x, l.y, l.z);
        }
    }
}
