/*
 * Keeps a camera aimed at the centroid of a set of transforms while the user moves and orbits it.
 * Start records the rotation offset between the camera's initial orientation and a pure look-at,
 * and Update reapplies that offset after each LookAt, so the initial tilt relative to the target
 * persists. While activateKey is held, W/S and E/Q move along the camera's forward and up axes,
 * A/D make quarter-turn orbits, and mouse movement orbits about the vertical axis.
 */
using UnityEngine;

public class MultiPoseEditorCameraControls : MonoBehaviour {

    public Transform[] targets;

    public KeyCode activateKey = KeyCode.LeftShift;

    public float cameraSpeed = 5;
    public float cameraRotateSpeed = 0.1f;

    Vector3 previousMousePos;

    /// <summary>
    /// Mean of all target positions, recomputed on each read; an empty array logs an error and
    /// yields the origin.
    /// </summary>
    Vector3 targetPosition {
        get {
            if (targets.Length == 0) {
                Debug.LogError("No targets");
                return Vector3.zero;
            }

            Vector3 sum = Vector3.zero;
            foreach (var t in targets) {
                sum += t.position;
            }

            return sum / targets.Length;
        }
    }

    // Use this for initialization
    void Start() {
        previousMousePos = Input.mousePosition;
        Quaternion startRotation = transform.rotation;
        transform.LookAt(targetPosition);

        Quaternion lookAtRotation = transform.rotation;
        // Chosen so that lookAtRotation * baseRotation equals startRotation.
        baseRotation = Quaternion.Inverse(lookAtRotation) * startRotation;
    }

    private Quaternion baseRotation;

    // Update is called once per frame
    void Update() {
        transform.LookAt(targetPosition);
        transform.rotation = transform.rotation * baseRotation;
        if (Input.GetKey(activateKey)) {
            if (Input.GetKey(KeyCode.W)) {
                transform.position += transform.forward * cameraSpeed * Time.deltaTime;
            }

            if (Input.GetKey(KeyCode.S)) {
                transform.position -= transform.forward * cameraSpeed * Time.deltaTime;
            }

            if (Input.GetKey(KeyCode.E)) {
                transform.position += transform.up * cameraSpeed * Time.deltaTime;
            }

            if (Input.GetKey(KeyCode.Q)) {
                transform.position -= transform.up * cameraSpeed * Time.deltaTime;
            }

            Vector3 centerPos = targetPosition;

            // GetKeyDown fires once per press, so each press turns exactly 90 degrees.
            if (Input.GetKeyDown(KeyCode.A)) {
                transform.RotateAround(centerPos, Vector3.up, 90);
            }

            if (Input.GetKeyDown(KeyCode.D)) {
                transform.RotateAround(centerPos, Vector3.up, -90);
            }

            // The orbit angle follows the mouse movement times cameraRotateSpeed, whatever the
            // frame rate.
            Vector3 mouseDelta = Input.mousePosition - previousMousePos;

            // Example: moving the mouse 50 pixels right with cameraRotateSpeed 0.1 orbits the
            // camera by -5 degrees.
            transform.RotateAround(centerPos, Vector3.up, -cameraRotateSpeed * mouseDelta.x);
        }
        // Updated even while activateKey is up, so mouse movement made before pressing the key
        // does not turn the camera.
        previousMousePos = Input.mousePosition;
    }
}
