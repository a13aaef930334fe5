/*
 * Draws a value-over-time curve from a RecursiveTCBSpline each frame, with a cross at every key;
 * each Vector2 holds a value in x and a time in y. The saved start state is restored and the
 * spline is stepped from key to key in fixed time increments, with each step drawn as a line
 * segment and everything scaled by 1/400.
 */
using UnityEngine;
using RennoVex;
public class SplineTest : MonoBehaviour {
	public float t;
	public float linearMix;
	public Vector2[] valuesAndTimes = new Vector2[] {
		new Vector2(0.0f, 0.0f), new Vector2(0.0f, 80.0f), new Vector2(200, 100.0f), new Vector2(100.0f, 200.0f), new Vector2(300.0f, 300.0f), new Vector2(0.0f, 500.0f)
	};
	RecursiveTCBSpline spline=new RecursiveTCBSpline();
	public float step=10.0f;

	// Use this for initialization
	void Start () {
		spline.setState(valuesAndTimes[0].x,0.0f);
		spline.save();
	}
	
	// Update is called once per frame
	void Update () {
		step=Mathf.Max(step,1.0f);
		spline.restore();
		spline.t=t;
		spline.linearMix=linearMix;
		int currentIndex=1;
		float currentTime=0.0f;
		float prevValue=spline.currentValue;
		float prevTime=0.0f;
		float scale=1.0f/400;
		bool finished=false;
		foreach	(Vector2 v in valuesAndTimes) {

			float vy=v.y*scale;
			float vx=v.x*scale;
			Debug.DrawLine(new Vector2(vy-0.1f,vx),new Vector2(vy+0.1f,vx));
			Debug.DrawLine(new Vector2(vy,vx-0.1f),new Vector2(vy,vx+0.1f));
		}
		while (!finished) {
			// Each step gets the current target key and the one after it, with times relative to
			// now. When the step reaches the key, the leftover goes toward the next pair: step 30
			// at time 60 reaches key 80 after 20, then steps 10 toward key 100.
			float dist=valuesAndTimes[currentIndex].y-currentTime;
			float d=Mathf.Min(dist,step);
			spline.step(d,valuesAndTimes[currentIndex].x,valuesAndTimes[currentIndex].y-currentTime,valuesAndTimes[currentIndex+1].x,valuesAndTimes[currentIndex+1].y-currentTime);
			currentTime+=d;
			if (step>=dist) {
				currentIndex++;
				if (currentIndex> valuesAndTimes.Length-2)
					finished=true;
				float remaining=step-d;
				if (remaining>0.0001f && !finished)
					spline.step(remaining,valuesAndTimes[currentIndex].x,valuesAndTimes[currentIndex].y-currentTime,valuesAndTimes[currentIndex+1].x,valuesAndTimes[currentIndex+1].y-currentTime);
				currentTime+=remaining;
			}
			Debug.DrawLine (new Vector3(prevTime,prevValue,0.0f)*scale,new Vector3(currentTime,spline.currentValue,0.0f)*scale);
			prevValue=spline.currentValue;
			prevTime=currentTime;
		}
	}
}
