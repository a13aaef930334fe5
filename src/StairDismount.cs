/*
 * Pressing Space waits for the optimizer threads, aims a force of 1000·(0,1,−1) at the chest body
 * and sets a temporary limit. The optimizer's between-frames callback then applies that force on
 * each of the next four calls and saves the ODE state after each.
 */
using UnityEngine;

public class StairDismount : MonoBehaviour {
	MotionOptimizer optimizer;
	int impactTarget;
	int nImpactFrames;
	Vector3 impactForce;
	// Use this for initialization
	void Start () {
		optimizer=GameObject.Find("Wrestler").GetComponent<MotionOptimizer>();
		optimizer.betweenFrames=new MotionOptimizerBetweenFramesHandler(onBetweenOptimizerFrames);
	}
	void onBetweenOptimizerFrames() {
		if (nImpactFrames>0) {
			nImpactFrames--;
			UnityOde.odeBodyAddForce(impactTarget,impactForce);
			UnityOde.saveOdeState();
		}
	}
	// Update is called once per frame
	void Update () {
		if (Input.GetKeyDown(KeyCode.Space)) {
			optimizer.waitForThreadsDone();
			UnityOde.setCurrentOdeContext(0);
			impactTarget=optimizer.rig.mecanimBoneToBoneData[HumanBodyBones.Chest].rb.BodyId;
			impactForce=1000*new Vector3(0.0f,1.0f,-1.0f);
			nImpactFrames=4;
			optimizer.setTemporaryFmaxLimit(10.0f,0.33f);
			UnityOde.saveOdeState();
		}
	}
}
