/*
 * On its first Update, gives the GameObject a kinematic ODE body and a box geometry that match its
 * position, rotation and world scale, with the given density. Both are created in the all-threads
 * ODE context before switching back to context 0, and later frames return at once.
 */
using UnityEngine;


public class SceneBox : MonoBehaviour
{
    private bool initialized;
    private OdeBody body;
    private OdeGeomBox box;
    private Vector3 boxPos;
    private Vector3 boxSize;
    public float density = 1000;

    void Update()
    {
        Vector3 scale = transform.lossyScale;
        if (initialized)
        { 
            return;
        }
        initialized = true;
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);

        body = gameObject.AddComponent<OdeBody>();
        body.position = boxPos = transform.position;
        body.rotation = transform.rotation;

        body.isKinematic = true;
        body.disableUpdate = true;
        box = gameObject.AddComponent<OdeGeomBox>();
        boxSize = scale; //scale outside of box! otherwise joints and stuff will break!
        box.lengths = boxSize;
        box.SetDensity(density);
        UnityOde.setCurrentOdeContext(0);
    }
}
