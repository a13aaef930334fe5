/*
 * Makes the camera follow a target: FixedUpdate feeds the target's position to an exponential
 * filter. Update places the camera at the filtered pivot, held at a fixed height, plus the offset
 * it had at Start. It then orbits the camera about the vertical axis by the accumulated
 * horizontal-input angle and looks at the pivot.
 */
using RennoVex;
using UnityEngine;

public class BalanceDemoCamera : MonoBehaviour
{
    public Transform target;

    public float cameraRotateSpeed = 90.0f;

    float pivotY = 1.0f;
    float cameraAngle;

    Vector3SingleExponential targetPos = new Vector3SingleExponential(Vector3.zero, 0.9f);
    Vector3 initialTargetToCam = Vector3.zero;

    /************************************************************************/
    /* Optional debug stuff
    /************************************************************************/
    public bool pauseCamera;
    float oldRealTime = 0;
    float deltaTime = 0;
    public bool useRealTime = false;

    void Start()
    {
        if (target != null)
        {
            var pivot = new Vector3(target.position.x, pivotY, target.position.z);
            targetPos.reset(pivot);
            initialTargetToCam = transform.position - pivot;
        }
    }

    void FixedUpdate()
    {
        if (target != null && !pauseCamera)
        {
            targetPos.putSample(target.position);
        }
    }

    void Update()
    {
        float dir = Input.GetAxisRaw("Horizontal");

        var pivot = targetPos.output;
        pivot.y = pivotY;
        transform.position = pivot + initialTargetToCam;

        if (useRealTime)
        {
            // Real-time mode blends 70% old and 30% new wall-clock frame time, so rotation still
            // moves when game time is scaled.
            deltaTime = 0.7f * deltaTime + 0.3f * (Time.realtimeSinceStartup - oldRealTime);
        }
        else
        {
            deltaTime = Time.deltaTime;
        }
        oldRealTime = Time.realtimeSinceStartup;
        cameraAngle += dir * deltaTime * cameraRotateSpeed;
        transform.RotateAround(pivot, Vector3.up, -cameraAngle);

        // The look point follows the target's height but never drops below pivotY, e.g. a target
        // at y=2.0 gives 1.5.
        pivot.y = Mathf.Max(pivotY, target.position.y - 0.5f); 
        transform.LookAt(pivot);
    }
}
