using UnityEngine;

public class ZombieInstructionScript : MonoBehaviour {

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
		// Pressing H hides the instruction overlay by deactivating this object.
		if (Input.GetKeyDown (KeyCode.H)) {
			this.active=false;
		}
	}
}
