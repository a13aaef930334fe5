/*
 * Interactive ragdoll demo driving a MotionOptimizer. A left press on a capsule bone shows an
 * arrow at a grab point, mouse movement while held turns the arrow, and release queues a push
 * opposite the arrow's forward; a right or middle click queues an explosion where the mouse ray
 * meets the plane y=0. Both only store forces and frame counts, and the optimizer's between-frames
 * callback applies them on later calls and saves the ODE state. OnGUI handles the R restart key, a
 * hover label showing the bone name and a status line.
 */
using UnityEngine;
using System.Linq;
using RennoVex;

public class StairDismount3 : MonoBehaviour {
	MotionOptimizer optimizer;
	MotionGoalBalanceInPose2 balanceGoal;
	GameObject arrow;
	int nImpactFrames;
	OdeBody impactTarget=null;
	Vector3 impactPos;
	Vector3 impactForce;
	Vector3 dragStartLocal;
	Vector3 dragStart;
	Vector3 dragEnd;
	float dragDepth;
	bool dragging=false;
	public float rayHitDistanceThreshold=0.1f;
	public bool useAddForceAtPos=false;
	Vector3 dragStartMousePos;
	Quaternion dragStartRotation;
	public float rotationScale=10.0f;
	public float impactScale=1.0f;
	public float torsoImpactScale=1.0f;
	public GameObject explosionTemplate;
	int nExplosionFrames;
	public float explosionIntensity=1500.0f;
	Vector3 explosionPos;

	public Font fontTemplate;
	Font font;
	Font shadowFont;
	Vector3 oldMousePosition;
	OdeBody labelBody;
	float lastMouseMovedTime;
	GUIStyle labelStyle=new GUIStyle();
	GUIStyle labelShadowStyle=new GUIStyle();

	public bool unevenTerrain=false;
	// Use this for initialization
	void Start () {
		optimizer=GameObject.Find("Wrestler").GetComponent<MotionOptimizer>();
		optimizer.betweenFrames=new MotionOptimizerBetweenFramesHandler(onBetweenOptimizerFrames);
		balanceGoal=optimizer.gameObject.GetComponent<MotionGoalBalanceInPose2>();
		optimizer.initialize();
		if (unevenTerrain) {
			createTerrain();
		}
		arrow=GameObject.Find("arrow");
		arrow.SetActive(false);
	}
	void CreateCube(Vector3 position,Quaternion rotation, Vector3 size) {
		GameObject entity=new GameObject("Box");
		OdeBody b=entity.AddComponent<OdeBody>();
		OdeGeomBox c=entity.AddComponent<OdeGeomBox>();					
		b.position=position;	
		b.rotation=rotation;
		c.SetDensity(5.0f);				
		c.lengths=size;
	}
	void createTerrain() {
		GameObject entity=new GameObject("Box");
		OdeGeomBox box=entity.AddComponent<OdeGeomBox>();				
		// A 10-unit box geometry with no OdeBody, centred at y=−4.8, puts its top face at y=0.2
		// before the 10 degree tilt about z.
		box.position=new Vector3(0,-4.8f,0);				
		box.lengths=new Vector3(10,10,10);
		box.rotation=Quaternion.Euler(0,0,10);
	}
	void onBetweenOptimizerFrames() {
		// Impact frames are used up before explosion frames, so an explosion queued during an
		// impact waits until the impact's frames run out.
		if (nImpactFrames>0) {
			nImpactFrames--;
			Rig.BoneData data=optimizer.rig.startTransformToBoneData[impactTarget.transform];
			// Chest and hips take three times the force times torsoImpactScale and pass none to a
			// parent. Other bones pass half of their own force to the parent bone: with
			// impactScale 1, an arm bone gets 250 and its parent 125.
			if (data.mecanimBone==HumanBodyBones.Chest || data.mecanimBone==HumanBodyBones.Hips) {
				UnityOde.odeBodyAddForce(impactTarget.BodyId,3.0f*torsoImpactScale*(impactForce));
			} else {					
				Vector3 force=impactForce;
				if (data.category==Rig.BoneData.Category.LEFTARM || data.category==Rig.BoneData.Category.RIGHTARM) {
					force*=0.5f;
				}				
				UnityOde.odeBodyAddForce(impactTarget.BodyId,  force);
				//parent gets some of the force
				Rig.BoneData parentData=data.parent;
				if (parentData!=null) {
					UnityOde.odeBodyAddForce(parentData.rb.BodyId,  0.5f*force);
				}
			}
			UnityOde.saveOdeState();
		} else if (nExplosionFrames>0) {
			nExplosionFrames--;
			foreach (Rig.BoneData data in optimizer.rig.bones) {
				Vector3 p=data.rb.position-explosionPos;
				// Falloff with distance from the blast: a bone 0.5 away gets 0.5, which is 750
				// with the default intensity and impactScale 1. frac exceeds 0.1 only within 4.5
				// units, and that test uses the value before the arm and torso scaling.
				float frac=0.5f/(0.5f+p.magnitude);
				if (frac>0.1f) {
					optimizer.setTemporaryFmaxLimit(10,0.4f);
				}
				if (data.category==Rig.BoneData.Category.LEFTARM || data.category==Rig.BoneData.Category.RIGHTARM)
					frac*=0.5f;
				if (data.category==Rig.BoneData.Category.TORSO)
					frac*=torsoImpactScale;
				UnityOde.odeBodyAddForce(data.rb.BodyId,explosionIntensity*frac*p.normalized*impactScale);
			}
			UnityOde.saveOdeState();
		}
	}
	void AddImpact(OdeBody body, Vector3 forceDirection) {
		AddImpact(body, body.transform.TransformPoint(dragStartLocal), forceDirection);
	}
	void AddImpact(OdeBody body, Vector3 pos, Vector3 forceDirection) {
		UnityOde.setCurrentOdeContext(0);
		float mass=UnityOde.odeBodyGetMass(body.BodyId);
		// The magnitude does not depend on mass; with the arrow's unit forward as direction, the
		// base push is 500·impactScale.
		float forceMagnitude=impactScale*500.0f;
		impactPos=pos;
		impactTarget=body;
		impactForce=forceMagnitude*forceDirection;
		Rig.BoneData data=optimizer.rig.startTransformToBoneData[impactTarget.transform];
		nImpactFrames=4;
		optimizer.setTemporaryFmaxLimit(10,0.4f);
	}
	void triggerExplosion() {
		Ray r=Camera.main.ScreenPointToRay(Input.mousePosition);
		Plane plane=new Plane(Vector3.up,Vector3.zero);		
		float distance=0.0f;
		// If the ray does not hit the plane in front of the camera, nothing happens; the effect is
		// spawned 0.1 above the hit while the force centre stays on the plane.
		if (plane.Raycast(r,out distance)) {
			Vector3 p=r.GetPoint(distance);
			explosionPos=p;
			p.y+=0.1f;
			Instantiate(explosionTemplate,p,Quaternion.identity);
			nExplosionFrames=3;
		}
	}
	void Update () {
		if (Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)) {
			triggerExplosion();
			labelBody=null;
		}
		if (Input.GetMouseButtonUp(0)) {
			if (dragging && impactTarget!=null) {
				AddImpact(impactTarget,-arrow.transform.forward);		
			} 
			arrow.SetActive(false);
			arrow.transform.rotation=Quaternion.identity;
			dragging=false;			
			Screen.showCursor=true;
		} else if (Input.GetMouseButtonDown(0)) {
			UnityOde.setCurrentOdeContext(0);
			Ray r=Camera.main.ScreenPointToRay(Input.mousePosition);	
			// A press that hits no bone sets the target to null, which also stops the held-button
			// arrow update below.
			impactTarget=FindClosestBodyToRay(r,out dragDepth,out dragStart);
			if (impactTarget!=null) {
				Rig.BoneData data=optimizer.rig.startTransformToBoneData[impactTarget.transform];
				if (data.mecanimBone!=HumanBodyBones.Hips && data.mecanimBone!=HumanBodyBones.Chest) {
					// Limb pushes anchor at the body's origin; only chest and hips keep the exact
					// surface hit point.
					dragStart=impactTarget.position;
				}
				dragStartLocal=impactTarget.transform.InverseTransformPoint(dragStart);
				
				
				
				arrow.SetActive(true);
				// The 180 degree turn makes the arrow face the camera, so −forward, the push
				// direction, starts out pointing away from it, tipped by 20 degrees; later mouse
				// offsets rotate from this base.
				arrow.transform.rotation=Camera.main.transform.rotation*Quaternion.Euler(20.0f,180.0f,0.0f);
				dragStartRotation=arrow.transform.rotation;
				dragging=true;		

				dragStartMousePos=Input.mousePosition;
				Screen.showCursor=false;
			}			
		}
		if (Input.GetMouseButton(0) && impactTarget!=null) {
			arrow.transform.position=impactTarget.transform.TransformPoint(dragStartLocal);
			Vector3 offset=Input.mousePosition-dragStartMousePos;
			offset*=rotationScale;
			// The mouse offset in pixels times rotationScale becomes degrees: with the default 10,
			// moving 3 pixels right yaws the arrow by −30 degrees, and vertical motion pitches it.
			arrow.transform.rotation=dragStartRotation*Quaternion.Euler(-(offset).y,-offset.x,0.0f);
		}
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
			// A strictly smaller surface distance always wins; a tie wins only if its hit point is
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
		distance=Vector3.Distance(Camera.main.transform.position,point);
		return closestBody;
	}
	void shadowedLabel(float x, float y, string s) {
		GUI.Label(new Rect(x+1,y+1,200,20),s,labelShadowStyle);
		GUI.Label(new Rect(x,y,200,20),s,labelStyle);
	}
	public void OnGUI() {
				if (Input.GetKeyDown(KeyCode.R)) {
						optimizer.waitForThreadsDone ();
						optimizer.Restart (1);
				}
				if (font == null) {
						font = Instantiate (fontTemplate) as Font;
						labelStyle.normal.textColor = Color.white;
						labelStyle.font = font;
						shadowFont = Instantiate (fontTemplate) as Font;
						labelShadowStyle.font = shadowFont;
						labelShadowStyle.normal.textColor = new Color (0.3f, 0.3f, 0.3f);
				}
				// Picks a body for the hover label only when the mouse has moved, and records the
				// time of that move.
				if (Input.mousePosition != oldMousePosition) {
						oldMousePosition = Input.mousePosition;
						UnityOde.setCurrentOdeContext (0);
						Ray r = Camera.main.ScreenPointToRay (Input.mousePosition);	
						labelBody = FindClosestBodyToRay (r, out dragDepth, out dragStart);
						lastMouseMovedTime = Time.realtimeSinceStartup;
				}
				// The label disappears one second after the mouse last moved.
				if (Time.realtimeSinceStartup > lastMouseMovedTime + 1.0f) {
						labelBody = null;
				}
				if (labelBody != null && !dragging) {
						// GUI rectangles count y from the top while mousePosition counts from the
						// bottom, hence Screen.height − y. The label sits 10 pixels right of and
						// above the cursor, with the grey shadow drawn first, one pixel down and
						// right.
						Vector3 ss = Input.mousePosition + 10.0f * new Vector3 (1, 0, 0);
						GUI.Label (new Rect (ss.x + 1, Screen.height - ss.y - 10 + 1, 200, 20), labelBody.transform.name, labelShadowStyle);
						GUI.Label (new Rect (ss.x, Screen.height - ss.y - 10, 200, 20), labelBody.transform.name, labelStyle);
				}
				
				shadowedLabel (20, 20, "Selected mode:" + balanceGoal.debugs);
		}
}
