using UnityEngine;

/// <summary>
/// Puts an object of the scene into the physics world once it exists (MotionOptimizer3 calls
/// initialize after building the character): a dynamic ball, as big as the object's scale, in
/// every physics context.
/// </summary>
public class AddOdeGeom : MonoBehaviour
{
    public float density = 400;

    public void initialize()
    {
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        gameObject.AddComponent<OdeBody>();
        OdeGeomSphere sphere = gameObject.AddComponent<OdeGeomSphere>();
        sphere.radius = transform.lossyScale.x * 0.5f;
        sphere.SetDensity(density);
        UnityOde.setCurrentOdeContext(0);
    }
}
