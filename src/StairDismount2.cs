/*
 * Lets the user push ragdoll bones with the mouse. A left press picks the capsule bone nearest the
 * mouse ray and keeps the grab point in that body's local space; dragging moves an end point at
 * the same camera distance, and release stores an impact along the drag vector. A right click
 * stores an impact along the ray. The optimizer's between-frames callback applies the stored force
 * at the stored position for three calls, saving the ODE state after each, while OnRenderObject
 * draws the drag as a red line.
 */
using UnityEngine;
using System.Linq;
using RennoVex;

public class StairDismount2 : MonoBehaviour {
	MotionOptimizer optimizer;
	int nImpactFrames;
	OdeBody impactTarget;
	Vector3 impactPos;
	Vector3 impactForce;
	Vector3 dragStartLocal;
	Vector3 dragStart;
	Vector3 dragEnd;
	float dragDepth;
	bool dragging=false;
	public float rayHitDistanceThreshold=0.1f;
	// Use this for initialization
	void Start () {
		optimizer=GameObject.Find("Wrestler").GetComponent<MotionOptimizer>();
		optimizer.betweenFrames=new MotionOptimizerBetweenFramesHandler(onBetweenOptimizerFrames);
	}
	void onBetweenOptimizerFrames() {
		if (nImpactFrames>0) {
			nImpactFrames--;
			UnityOde.odeBodyAddForceAtPos(impactTarget.BodyId,impactForce,impactPos);
			UnityOde.saveOdeState();
		}
	}
	void AddImpact(OdeBody body, Vector3 forceDirection) {
		// Turns the grab point back into world space so the impact lands where the body was
		// grabbed, even after the body has moved.
		AddImpact(body, body.transform.TransformPoint(dragStartLocal), forceDirection);
	}
	void AddImpact(OdeBody body, Vector3 pos, Vector3 forceDirection) {
		UnityOde.setCurrentOdeContext(0);
		float mass=UnityOde.odeBodyGetMass(body.BodyId);
		// The force grows with the square root of mass and with the length of the direction, which
		// is not normalized: mass 4 and a drag of length 0.5 give 200·2·0.5 = 200.
		float forceMagnitude=200.0f*Mathf.Sqrt(mass);
		impactPos=pos;
		impactTarget=body;
		impactForce=forceMagnitude*forceDirection;				
		nImpactFrames=3;
	}
	void Update () {
		if (Input.GetMouseButtonUp(0)) {
			if (dragging && impactTarget!=null) {
				AddImpact(impactTarget,dragEnd-dragStart);		
			} 
			dragging=false;
		} else if (Input.GetMouseButtonDown(0)) {
			UnityOde.setCurrentOdeContext(0);
			Ray r=Camera.main.ScreenPointToRay(Input.mousePosition);	
			// A click on empty space keeps the earlier impact target.
			OdeBody clicked=FindClosestBodyToRay(r,out dragDepth,out dragStart);
			if (clicked!=null) {
				impactTarget=clicked;
				dragStartLocal=impactTarget.transform.InverseTransformPoint(dragStart);
				dragEnd=dragStart;
				dragging=true;			
			}
		} else if (Input.GetMouseButton(0)) {
			if (impactTarget!=null) {
				Ray r=Camera.main.ScreenPointToRay(Input.mousePosition);	
				dragEnd=r.origin+dragDepth*r.direction;			
			}
		} else if (Input.GetMouseButtonDown(1)) {
			UnityOde.setCurrentOdeContext(0);
			Ray r=Camera.main.ScreenPointToRay(Input.mousePosition);	
			OdeBody clicked=FindClosestBodyToRay(r,out dragDepth,out dragStart);
			if (clicked!=null) {
				impactTarget=clicked;
				AddImpact(impactTarget,dragStart,r.direction*5.0f);
			}
		}
	}
	void OnRenderObject() {
		if (dragging) {
			Vector3 s=impactTarget.transform.TransformPoint(dragStartLocal);
			Vector3 e=dragEnd;
			
			RennoVex.GraphUtils.setLineMaterialPass(0,true);
			GL.Begin(GL.LINES);
			GL.Color(Color.red);
			GL.Vertex(s);
			GL.Vertex(e);
			GL.End();
		};
	}
	OdeBody FindClosestBodyToRay(Ray ray,out float distance, out Vector3 point) {
		float threshold=rayHitDistanceThreshold;
		var shapes=optimizer.rig.bones.Select((Rig.BoneData bone)=>{
			var c=bone.c as OdeGeomCapsule;
			if (c!=null) {
				Vector3 ip;						
				float d=c.DistanceToSurface(ray, out ip);
				return new {body=c.Body, distance=d, point=ip};
			};
			return null;
		}).Where ((r)=>(r!=null && r.distance<=threshold));
		OdeBody closestBody=null;
		float smallestDistance=float.MaxValue;
		float smallestDistanceToCamera=float.MaxValue;
		point=Vector3.zero;
		foreach (var pair in shapes) {
			// A strictly closer surface always wins; an equal one wins only if its hit point is
			// nearer the camera.
			if (pair.distance<=smallestDistance) {
				if (pair.distance==smallestDistance) {//happens e.g. with terrain: the bone is as close as it can get
					float distanceToCamera=Vector3.Distance(Camera.main.transform.position,pair.point);
					if (distanceToCamera<smallestDistanceToCamera) {
						smallestDistanceToCamera=distanceToCamera;
						closestBody=pair.body;	
						point=pair.point;
					}
				} else {
					smallestDistanceToCamera=Vector3.Distance(Camera.main.transform.position,pair.point);
					closestBody=pair.body;	
					point=pair.point;
				}
				smallestDistance=pair.distance;
			}
		}			
		// Returns the camera-to-hit distance so a later drag end can be placed at the same depth
		// along a new ray; with no hit, point stays zero and this measures to the world origin.
		distance=Vector3.Distance(Camera.main.transform.position,point);
		return closestBody;
	}
}
