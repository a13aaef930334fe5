/*
 * Lets the user push a simulated character with the mouse and keyboard while its motion optimizer
 * keeps it balanced. Update reads input: holding the right button aims an arrow at a picked body,
 * and releasing it queues an impact. Holding the left button picks a body to drag, Enter shoots an
 * ODE sphere and Tab removes all spheres. Forces are applied in two optimizer callbacks registered
 * in Start: the between-frames callback caches the mouse ray, updates the drag arrow and balance
 * goal, drives the reach target while left Ctrl is held and spends the queued impact, and the
 * before-step callback pulls the dragged body toward the mouse ray. Input paths that touch ODE
 * state first call WaitThreads.
 */
using UnityEngine;
using System.Linq;
using RennoVex;
using static RennoVex.Rig;


public class BalanceDemo_s2015 : MonoBehaviour 
{
    public GameObject targetCharacter;
	
	// The motion optimizer of the character to control
	private MotionOptimizer3 optimizer;

	// The last ball thrown. Used when aiming.
    public OdeBody lastBall;
    public GameObject arrow;

	/// <summary>
	/// Number of between-frames callbacks left in which the queued impact force is applied;
	/// AddImpact sets it to 4 and each callback decrements it.
	/// </summary>
	private int nImpactFrames = 0;
	private OdeBody impactTarget;
	
	private OdeBody dragTarget;
	private Vector3 dragTargetPos;	
	private Vector3 impactPos;
	private Vector3 impactForce;
	/// <summary>
	/// Hit point in the picked body's local space, so the arrow and the impact point follow the
	/// body as it moves.
	/// </summary>
	private Vector3 dragStartLocal;
    private Vector3 dragStart;
    private Vector3 dragEnd;
	
    /// <summary>
    /// Receives the camera-to-hit distance from FindClosestBodyToRay.
    /// </summary>
    private float dragDepth;
    private Vector3 dragStartMousePos;
    private Quaternion dragStartRotation;
	
	/// <summary>
	/// Mouse ray cached by the between-frames callback and reused by the before-step callback,
	/// which does not rebuild it.
	/// </summary>
	private Ray mouseRay;
	
	private bool leftDragging = false;
	
	private MG_BalanceInPose_s2015 goal;
	
    private BalanceDemoCamera cameraScript;

	private MG_AvoidDamage_s2015 avoidDamage;

    private MG_Reach_s2015 reachGoal;
    private GameObject avoidSphere;
	
	/// <summary>
	/// Body that the queued impact force is applied to; it stays set after the impact frames run
	/// out.
	/// </summary>
	private OdeBody followImpactTarget = null;
	/// <summary>
	/// Vertical plane facing the camera through the first rig bone, built when left Ctrl goes down;
	/// the mouse ray is cast onto it to place the reach target.
	/// </summary>
	private Plane spherePlane;

	/// <summary>
	/// True if left Ctrl was held in the previous callback, so the plane is built only on the first
	/// callback of a press.
	/// </summary>
	private bool ctrlDown = false;
	
	private bool showInstructions = true;
    public float rayHitDistanceThreshold = 0.1f;
	public float impactScale = 1.0f;
    public float torsoImpactScale = 1.0f;
    public float rotationScale = 10.0f;
    public float dragForceScale = 1.0f;

    void Start() 
    {
        if (targetCharacter == null)
        {
            Debug.LogError("Target character not set for BalanceDemo");
        }
        optimizer = targetCharacter.transform.root.GetComponent<MotionOptimizer3>();
        goal = targetCharacter.transform.root.GetComponent<MG_BalanceInPose_s2015>();
        avoidDamage = targetCharacter.transform.root.GetComponent<MG_AvoidDamage_s2015>();
        reachGoal = targetCharacter.transform.root.GetComponent<MG_Reach_s2015>();
        cameraScript = GameObject.Find("SimulationCamera").GetComponent<BalanceDemoCamera>();
        avoidSphere = GameObject.Find("AvoidSphere");

        // Forces and goal changes happen in these optimizer callbacks rather than in Update.
        optimizer.betweenFrames = onBetweenOptimizerFrames;
        optimizer.beforeEachStep = onBeforeEachOptimizationStep;
        arrow.SetActive(false);
    }

    void Update() 
    {
        if (Input.GetKeyDown(KeyCode.I))
        {
            showInstructions = !showInstructions;
        }

		if (Input.GetKeyDown(KeyCode.Return))
		{
            optimizer.WaitThreads();	// Wait for other threads
            CreateRandomSphere(targetCharacter.transform.position);
		}

		if (Input.GetKeyDown(KeyCode.Tab))
		{
            optimizer.WaitThreads();	// Wait for other threads
            UnityOde.setCurrentOdeContext(0);
			DestroyAllBalls();
			UnityOde.saveOdeState();
		}
			
		if (Input.GetMouseButton(1))
		{
			if (impactTarget == null)
			{
                optimizer.WaitThreads();	// Wait for other threads
                UnityOde.setCurrentOdeContext(0);
				Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                // impactTarget stays null when no capsule lies within rayHitDistanceThreshold of
                // the ray, so picking is retried every frame while the button is held.
                impactTarget = FindClosestBodyToRay(ray, out dragDepth, out dragStart);
				
				if (impactTarget != null)
				{
					BoneData bone = optimizer.rig.startTransformToBoneData[impactTarget.transform];
					// Except for the pelvis and the chest, the impact is applied at the body's center
					if (bone.mecanimBone != HumanBodyBones.Chest && bone.mecanimBone != HumanBodyBones.Hips)
					{
						dragStart = impactTarget.position;
					}
					
					// Stored in local space so that the arrow and the later impact point track the
					// body.
					dragStartLocal = impactTarget.transform.InverseTransformPoint(dragStart);

                    arrow.SetActive(true);

                    // The arrow's forward starts out pointing back toward the camera, so the
                    // applied direction, its negated forward, starts out pointing away from the
                    // camera.
                    arrow.transform.rotation = Camera.main.transform.rotation * Quaternion.Euler(20, 180, 0);
                    
                    arrow.transform.localScale = Vector3.one;
                    dragStartRotation = arrow.transform.rotation;
                    
                    // Later mouse movement is measured from this position to steer the arrow.
                    dragStartMousePos = Input.mousePosition;

                    // Hide the cursor
                    Screen.showCursor = false;
				}
			}
			
			if (impactTarget != null)
            {
                Vector3 mouseOffset = Input.mousePosition - dragStartMousePos;
                
                mouseOffset *= rotationScale;
                // The pixel offset times rotationScale becomes pitch and yaw in degrees relative
                // to the start rotation; moving 3 pixels right with rotationScale 10 yaws the
                // arrow by -30 degrees.
                arrow.transform.rotation = dragStartRotation * Quaternion.Euler(-mouseOffset.y, -mouseOffset.x, 0);
				arrow.transform.position = impactTarget.transform.TransformPoint(dragStartLocal);
			}
		}
		else if (impactTarget != null)
		{
			optimizer.WaitThreads();	// Wait for other threads
            UnityOde.setCurrentOdeContext(0);
			// Releasing the button queues the impact along the arrow's negated forward, at the hit
			// point stored in dragStartLocal.
			AddImpact(impactTarget, -arrow.transform.forward);
            arrow.SetActive (false);
            arrow.transform.rotation = Quaternion.identity;

            // Show the cursor again
            Screen.showCursor = true;
				
			impactTarget = null;
		}
		
		if (Input.GetMouseButton(0))
		{
			// LMB overrides a pending RMB impact; dropping impactTarget here means it is not
			// applied on release, so its aiming ends here.
			if (impactTarget != null)
			{
				arrow.SetActive(false);
				Screen.showCursor = true;
			}
			impactTarget = null;
			
			if (dragTarget == null)
			{
				Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
				
				optimizer.WaitThreads();	// Wait for other threads
                UnityOde.setCurrentOdeContext(0);
                dragTarget = FindClosestBodyToRay(ray, out dragDepth, out dragStart);
				
				if (dragTarget != null)
				{
                    arrow.SetActive(true);
                    // Zero length along z until the between-frames callback scales the arrow to
                    // the drag offset.
                    arrow.transform.localScale = new Vector3(arrow.transform.localScale.x, arrow.transform.localScale.y, 0);
                    arrow.transform.position = dragTarget.position;
				}
			}
		}
		else if (dragTarget != null)
		{
			optimizer.WaitThreads();	// Wait for other threads
            UnityOde.setCurrentOdeContext(0);
			dragTarget = null;
            arrow.SetActive(false);
		}
		
		// The before-step callback pushes only while this flag is set; the camera holds still
		// while dragging or while left Ctrl is down.
		leftDragging = (dragTarget != null);
		
		cameraScript.pauseCamera = leftDragging || Input.GetKey(KeyCode.LeftControl);
    }

    void onBetweenOptimizerFrames()
    {
		mouseRay = Camera.main.ScreenPointToRay(Input.mousePosition);
		
		if (dragTarget != null)
		{
			// Nearest point to the body on a 100-unit stretch of the mouse ray; the arrow is
			// placed there and stretched to the body.
			dragTargetPos = GeometryUtils.closestPointOnLineSegment(
				dragTarget.position, mouseRay.origin, mouseRay.origin + mouseRay.direction * 100);
			arrow.transform.position = dragTargetPos;
			
			Vector3 dragTargetVector = dragTargetPos - dragTarget.position;
			
            arrow.transform.localScale = new Vector3(1, 1, dragTargetVector.magnitude);
            arrow.transform.rotation = Quaternion.FromToRotation(Vector3.forward, -dragTargetVector.normalized);
			
			// The balance goal gets the unit drag direction, or zero when nothing is dragged.
			goal.targetDir = dragTargetVector.normalized;
		}
		else
		{
			goal.targetDir = Vector3.zero;
		}
		
		if (Input.GetKey(KeyCode.LeftControl))
		{
			Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
			
			if (!ctrlDown)
			{
				// mouseNormal works out to the negated horizontal part of the camera's forward,
				// which gives a vertical plane facing the camera.
				Vector3 mouseSide = Vector3.Cross(Vector3.up, Camera.main.transform.forward);
				Vector3 mouseNormal = Vector3.Cross(Vector3.up, mouseSide);
				
				spherePlane = new Plane(mouseNormal, optimizer.rig.bones[0].rb.position);
			}
			
			float rayDistance = 0;
			
			// When the ray misses the plane, the sphere and the reach target keep their previous
			// values.
			if (spherePlane.Raycast(ray, out rayDistance))
			{
				avoidSphere.SetActive(true);
				avoidSphere.transform.position = ray.origin + rayDistance * ray.direction;
				reachGoal.reaching = true;
				reachGoal.reachTarget = avoidSphere.transform.position;
                // Holding Ctrl raises leftArmSdScale to 20, and releasing it restores 1.
                optimizer.leftArmSdScale = 20f;
			}
			
			ctrlDown = true;
		}
		else
		{
			avoidSphere.SetActive(false);
			ctrlDown = false;
			reachGoal.reaching = false;
            optimizer.leftArmSdScale = 1.0f;
		}
		
		if (nImpactFrames > 0)
		{
			// With impactScale 1 the queued force has magnitude 500: chest or hips get 500 times
			// torsoImpactScale, an arm bone gets 250 and its parent 125, and any other bone gets
			// 500 and its parent 250, on each of the 4 frames.
			nImpactFrames--;

			BoneData bone = optimizer.rig.startTransformToBoneData[
				followImpactTarget.transform];
			
			if (bone.mecanimBone == HumanBodyBones.Chest || bone.mecanimBone == HumanBodyBones.Hips)
			{
                UnityOde.odeBodyAddForce(followImpactTarget.BodyId, impactForce * torsoImpactScale);
			}
			else
			{
				Vector3 tempForce = impactForce;
			
				if (bone.category == BoneData.Category.LEFTARM ||
					bone.category == BoneData.Category.RIGHTARM)
					tempForce *= 0.5f;
						
                UnityOde.odeBodyAddForce(followImpactTarget.BodyId, tempForce);
				
				BoneData parentBone = bone.parent;
				
				if (parentBone != null)
				{
                    UnityOde.odeBodyAddForce((parentBone.rb).BodyId, tempForce * 0.5f);
				}
			}
			
            UnityOde.saveOdeState();
		}
	}
	
	void onBeforeEachOptimizationStep()
	{
		if (leftDragging)
		{
			// Recomputed before every step from the cached ray, because the dragged body moves
			// between steps.
			dragTargetPos = GeometryUtils.closestPointOnLineSegment(
				dragTarget.position, mouseRay.origin, mouseRay.origin + mouseRay.direction * 100);
			
			// The force grows linearly with the offset: an offset of 0.5 with dragForceScale 1
			// gives a force of 0.5 toward the ray.
			Vector3 forceToApply = (dragForceScale * (dragTargetPos - dragTarget.position));
            UnityOde.odeBodyAddForce(dragTarget.BodyId, forceToApply);
		}
	}
	
    // Create a random sphere targeted near the body
    void CreateRandomSphere(Vector3 target)
    {
        // The spawn point sits 5 units out and 2 up from the character at a random heading, and
        // velocity (-5, 3, 0) under the same rotation sends the sphere back toward the character.
        float randAngle = Random.Range(0.0f, 360.0f);
        Quaternion randRot = Quaternion.AngleAxis(randAngle, Vector3.up);

        Vector3 position = targetCharacter.transform.position + randRot * new Vector3(5.0f, 2.0f, 0.0f);
        Vector3 velocity = randRot * new Vector3(-5.0f, 3.0f, 0.0f);

        float radius = Random.Range(0.3f, 0.3f); 

        CreateSphere(position, velocity, radius);
    }

    // Creates a sphere on the camera's side of the target, moving towards the target
    void CreateSphereFromCamera(Vector3 target)
    {
        // Flattened to the horizontal; if the camera is straight above the target the vector
        // normalizes to zero, and the sphere appears above the character with no velocity.
        Vector3 dirToCamera = Camera.main.transform.position - target;
        dirToCamera.y = 0;
        dirToCamera.Normalize();

        Vector3 position = targetCharacter.transform.position + dirToCamera * 3f + Vector3.up * 2f;
        Vector3 velocity = -5.0f * dirToCamera;
        float radius = 0.3f;
        CreateSphere(position, velocity, radius);
    }

    void CreateSphere()
    {
		// Fixed shot that starts 2 units to the -x side and 2 up, flying along +x at 5 units per
		// second.
		Vector3 position = targetCharacter.transform.position;
		position.x -= 2;
		position.y += 2;
		Vector3 velocity = new Vector3(5.0f, 0.0f, 0);

		float radius = 0.2f;
        CreateSphere(position, velocity, radius);
	}

    //Recibe la posición, velocidad y el radio y crea la bala.
    void CreateSphere(Vector3 position, Vector3 velocity, float radius)
	{
        // The sphere is created in the context selected by ALLTHREADS, and context 0 is restored
        // at the end.
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);

        // Create the rigidbody
		GameObject odeBall = new GameObject();
		odeBall.tag = "Ball";

        // Create the OdeBody and OdeGeomSphere components
        OdeBody ballBody = odeBall.AddComponent<OdeBody>();
        OdeGeomSphere ballGeom = odeBall.AddComponent<OdeGeomSphere>();
		ballGeom.radius = radius;
        ballGeom.SetDensity(400);

		// Set position
		ballBody.position = position;
        ballBody.updateTransfromFromPhysics();

        // Set initial velocity
        UnityOde.odeBodySetLinearVel(ballBody.BodyId, velocity.x, velocity.y, velocity.z);
        UnityOde.saveOdeState();

		lastBall = ballBody;

        UnityOde.setCurrentOdeContext(0);
	}

	// The next function just wraps the AddImpact 
	void AddImpact(OdeBody body, Vector3 forceDirection)
	{
		// The impact point is the stored local hit point mapped back into world space at release
		// time.
		AddImpact(
			body, 
			body.transform.TransformPoint(this.dragStartLocal), 
			forceDirection);
	}
	
	// The real function that adds the impact
	void AddImpact(OdeBody body, Vector3 pos, Vector3 forceDirection)
    {
        UnityOde.setCurrentOdeContext(0);

        // Calculate the impulse to add.  
        float mass = UnityOde.odeBodyGetMass(body.BodyId);
		// No force is applied here: impactScale times 500 along forceDirection is queued and spent
		// by the between-frames callback over its next 4 calls.
		float fixedImpactScale = impactScale * 500f;
		impactPos = pos;
		followImpactTarget = body;
		impactForce = fixedImpactScale * forceDirection;
		
		BoneData targetBone = optimizer.rig.startTransformToBoneData[impactTarget.transform];
		
		nImpactFrames = 4;
		optimizer.setTemporaryFmaxLimit(15.0f, 0.25f);
    }

    // Destroys all balls in the scene
    void DestroyAllBalls()
	{
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
		// Every GameObject tagged Ball, the tag that CreateSphere sets, is destroyed at once
		// rather than at frame end.
		foreach (GameObject go in GameObject.FindGameObjectsWithTag("Ball"))
			GameObject.DestroyImmediate(go);
		UnityOde.saveOdeState();
        UnityOde.setCurrentOdeContext(0);
    }

    void OnGUI()
    {
        GUILayout.BeginVertical();
		if (showInstructions)
		{
			GUILayout.Label("Press enter to shoot a sphere. Tab to delete spheres.");
			GUILayout.Label("Drag with LMB to add forces, RMB to add a large impulse.");
			GUILayout.Label("Hold left CTRL and move mouse to define a reach target.");
			GUILayout.Label("Use arrow keys to rotate camera.");
			GUILayout.Label("Press 'i' to show/hide instructions");
		}
		GUILayout.EndVertical();	
    }
	
	//**************************************************************
	// Helper method that finds the closest body point in distance to ray
	//**************************************************************
	private OdeBody FindClosestBodyToRay(Ray ray, out float distance, out Vector3 point)
	{
		// Get THE distance threshold for a hit
        float threshold = rayHitDistanceThreshold;
		
		// Test hits to all bodies
		var hits = optimizer.rig.bones
			.Select(bone => {
				// Bones whose collider is not an OdeGeomCapsule map to null and are dropped by the
				// Where filter.
				var cap = bone.c as OdeGeomCapsule;
				if (cap != null)
				{
					Vector3 p;
					float d = cap.DistanceToSurface(ray, out p);
					return new { body = cap.Body, distance = d, point = p };
				}
				return null;
			})
			.Where(r => r != null && r.distance <= threshold);
					
		// Go through hits and select closest
		OdeBody closestBodyToRay = null;
        float closestDistanceToRay = float.MaxValue;
		float closestDistanceToCamera = float.MaxValue;
        point = Vector3.zero;
		
		foreach (var q in hits)
		{
			// The `<=` lets hits at an equal ray distance reach the tie branch instead of being
			// skipped.
			if (q.distance <= closestDistanceToRay)
			{
				if (q.distance == closestDistanceToRay)
				{
					// On an exact tie, the later hit replaces the held one only if its camera
					// distance is below the smallest one recorded in earlier ties, which starts at
					// MaxValue.
					float distanceToCamera = Vector3.Distance(Camera.main.transform.position, q.point);
					
            		if (distanceToCamera < closestDistanceToCamera)
            		{
						closestDistanceToCamera = distanceToCamera;
                		closestBodyToRay = q.body;
                		point = q.point;
					}
				}
        		else
        		{
           		 	closestBodyToRay = q.body;
            		point = q.point;
        		}
			
       			closestDistanceToRay = q.distance;
			}
		}
		
		// The out distance is measured from the camera to the chosen point; with no hit, point
		// stays at the origin and null is returned.
		distance = Vector3.Distance(Camera.main.transform.position, point);
		
        return closestBodyToRay;
	}
}
