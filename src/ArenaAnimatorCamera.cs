/*
 * Moves and orbits a camera from keyboard and mouse input while the activate key is held. Each
 * frame it first turns toward the target, if one is set. W/S and E/Q then move it along its own
 * forward and up axes, scaled by frame time. A/D and horizontal mouse motion turn it about world
 * up.
 */
using UnityEngine;
using RennoVex;

public class ArenaAnimatorCamera: MonoBehaviour
{
	public UnityEngine.Transform target;
	private Vector3 previousMousePos;
	public KeyCode activateKey=KeyCode.LeftShift;
	public float cameraSpeed = 5;
	public float cameraRotateSpeed = .1f;//1 seems too fast, by default at least
	// Use this for initialization
	void Start ()
	{
		// Seeding here keeps the first held frame from measuring mouse travel from the screen
		// origin.
		previousMousePos = Input.mousePosition;
	}
	
	// Update is called once per frame
	void Update ()
	{
		if (target != null)
			transform.LookAt(target.position);
		if (Input.GetKey(activateKey))
		{
			if (Input.GetKey(KeyCode.W))
			{
				transform.position += transform.forward * cameraSpeed* Time.deltaTime;
			}
			if (Input.GetKey(KeyCode.S))
			{
				transform.position -= transform.forward * cameraSpeed* Time.deltaTime;
			}
			if (Input.GetKey(KeyCode.E))
			{
				transform.position += transform.up * cameraSpeed* Time.deltaTime;
			}
			if (Input.GetKey(KeyCode.Q))
			{
				transform.position -= transform.up * cameraSpeed* Time.deltaTime;
			}
			// With no target, the camera turns in place about its own position.
			Vector3 center = transform.position;
			if (target != null)
				center = target.position;
			if (Input.GetKeyDown(KeyCode.A))
			{
				transform.RotateAround(center,Vector3.up,90);
			}
			if (Input.GetKeyDown(KeyCode.D))
			{
				transform.RotateAround(center,Vector3.up,-90);
			}
			
			// The turn follows the mouse movement, whatever the frame rate.
			Vector3 mouseDelta2D = Input.mousePosition - previousMousePos;
			// With the default speed of 0.1, a 50-pixel move to the right turns the camera -5
			// degrees about world up.
			transform.RotateAround(center,Vector3.up, -cameraRotateSpeed * mouseDelta2D.x);
		}
		// This runs even when the key is up, so pressing it again ignores mouse travel made while
		// it was released.
		previousMousePos = Input.mousePosition;
	}
}
