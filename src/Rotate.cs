using UnityEngine;

public class Rotate : MonoBehaviour {
	public float initial=0.0f;
	public float speed=10.0f;
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		// Uses real time, so the rotation continues even when time scale is zero.
		transform.localRotation=Quaternion.Euler(0.0f,0.0f,initial+Time.realtimeSinceStartup*speed);
	}
}
