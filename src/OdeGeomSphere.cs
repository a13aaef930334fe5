/// <summary>
/// A sphere geom of the physics plug-in.
/// </summary>
public class OdeGeomSphere : OdeGeom
{
    public float radius
    {
        get { return UnityOde.odeGeomSphereGetRadius(GeomId); }
        set { UnityOde.odeGeomSphereSetRadius(GeomId, value); }
    }

    protected override int createGeom()
    {
        // Starts with radius 0.5, a diameter of 1 like the box's unit cube. SetDensity uses
        // whatever radius holds when it is called, so set the radius first.
        return UnityOde.odeCreateSphere(0.5f);
    }

    public override void SetDensity(float density)
    {
        if (hasDynamicBody)
        {
            UnityOde.odeMassSetSphere(Body.BodyId, density, radius);
        }
    }
}
