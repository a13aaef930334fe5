using UnityEngine;

public class EditorCameraControls : MonoBehaviour
{
	// Activate camera controls with key press
	public KeyCode activateKey = KeyCode.LeftAlt;

	// Camera forward movement speed
	public float cameraSpeed = 5.0f;

	// Camera rotation speed
	public float cameraRotateSpeed = 0.10f;

    /// The transform that the camera will focus on
    public Transform target;

	// Save mouse position from last frame
	private Vector3 previousMousePos;

    // The rotation of the camera when it looks at the target from where it initially is
    private Quaternion baseRotation;

	void Start()
	{
		/// Save mouse position at game start 
		previousMousePos = Input.mousePosition;

        // The camera looks at the target and then we save that rotation
        if (target != null)
        {
            Quaternion baseResetRotation = transform.rotation;
            transform.LookAt(target.position);
            Quaternion lookAtRotation = transform.rotation;
            // Stores the offset from the straight look-at rotation back to the starting rotation,
            // so the starting view angle can be reapplied after each LookAt.
            baseRotation = Quaternion.Inverse(lookAtRotation) * baseResetRotation;
        }
	}
    
	void Update()
	{
        // If we have a target, the camera looks at it
        if (target != null)
        {

            // The first call ensures that the camera rotates along with the target.
            // The second call ensures that the camera maintains its initial roation 
            //   in relation to the target.
            transform.LookAt(target.position);
            // Without this line the camera would snap to a straight look-at and lose its starting
            // angle.
            transform.rotation = transform.rotation * baseRotation;
        }

		// Camera controls are only enabled while the activate key is pressed
		if (Input.GetKey(activateKey))
		{
			// Forward / backward movement via W and S
			if (Input.GetKey(KeyCode.W))
			{
				// Holding W and S together cancels out, and so do Q and E.
				transform.position += transform.forward * cameraSpeed * Time.deltaTime;
			}
			if (Input.GetKey(KeyCode.S))
			{
				transform.position -= transform.forward * cameraSpeed * Time.deltaTime;
			}

			// Up / down movement via Q and E
			if (Input.GetKey(KeyCode.E))
			{
				transform.position += transform.up * cameraSpeed * Time.deltaTime;
			}
			if (Input.GetKey(KeyCode.Q))
			{
				transform.position -= transform.up * cameraSpeed * Time.deltaTime;
			}

            // Rotation around the target
            Vector3 rotationPoint = transform.position;
            // With no target the camera turns in place around its own position.
            if (target != null)
            {
                rotationPoint = target.position;
            }

            // GetKeyDown fires once per press, so each press turns exactly 90 degrees, not 90 per
            // frame.
            if (Input.GetKeyDown(KeyCode.A))
            {
                transform.RotateAround(rotationPoint, Vector3.up, 90);
            }
            if (Input.GetKeyDown(KeyCode.D))
            {
                transform.RotateAround(rotationPoint, Vector3.up, -90);
            }

            // Camera rotation around the vertical axis via horizontal mouse movement
            // For example, 50 px at a speed of 0.10 turn the camera 5 degrees, whatever the frame
            // rate.
            Vector3 deltaMouse = Input.mousePosition - previousMousePos;
            transform.RotateAround(rotationPoint, Vector3.up, -cameraRotateSpeed * deltaMouse.x);
		}

		// Save mouse position until next frame
		previousMousePos = Input.mousePosition;		
	}
	
}
