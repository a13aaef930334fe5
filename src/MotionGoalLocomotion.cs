/*
 * Drives a locomotion goal toward a target velocity and facing, and turns a clip into a single
 * fitness value. Each FixedUpdate can re-aim the target from a mouse click, then rotates
 * dampedVelocityTarget toward velocityTarget at no more than maxAngularVelocity, and optionally
 * refreshes display values from the live state. calculateFitnessThreadSafe reads those damped
 * targets and combines pose error from PoseProbability, center-of-mass velocity error and chest
 * heading error into Gaussian-style exponentials. Start must run first, because it initializes the
 * ReferenceMotionOptimizer and reads the root and chest indices that the scoring uses.
 */
using UnityEngine;
using RennoVex;

public class MotionGoalLocomotion : MotionGoal {

	private ReferenceMotionOptimizer motionOptimizer;
	private PoseProbability poseProbability;

	int rootIndex;
	int chestIndex;

	public bool ignoreTargetSpeed = false;
	public bool changeDirectionInteractively = false;

	public float balanceVelDiffDisplay;
	public float flannDiffDisplay;
	public float rootHorizontalAngleDisplay;
	public float rootHorizontalAngleDiffDisplay;

	public Vector3 actualVelocityDisplay;  // actual COM velocity

	public float horizonMinTime = 0.5f;

	public float averagePoseErrorSd = 1.0f;
	public float poseErrorSd = 1.0f;

	public float targetVelocityErrorSd = 0.2f; // error sd in average balance/velocity target

	/// <summary>
	/// The huge default makes the heading term in the horizon search almost zero.
	/// </summary>
	public float targetHorizontalAngleErrorSd = 100000;
	public Vector3 originalVelocityTarget = new Vector3();

	public bool ignoreTargetSpeedWhenTurning = true;
	public float interactiveTargetSpeed = 2;
	public float turnFitnessThreshold = 0.1f; // disable rotation if fitness is below threshold
	public float maxAngularVelocity = 45; // maximum angular velocity for turning (in degrees per second)

	/// <summary>
	/// Weights the alternative score that drops the velocity error. It wins only when velocity
	/// error makes the main score tiny.
	/// </summary>
	public float relaxedRatio = 0.00001f; // ratio of favoring relaxed alternative, as distinct from the matching alternative  

	public bool updateDisplays = false;

	private bool firstUpdate = true;
	

	void Start()
	{
		motionOptimizer = GetComponent<ReferenceMotionOptimizer>();
		poseProbability = GetComponent<PoseProbability>();
		// The optimizer is initialized before its rig is queried for indices.
		motionOptimizer.initialize();
		rootIndex = motionOptimizer.rig.getRootIndex();
		chestIndex = motionOptimizer.rig.getChestIndex();		

		// Stored so reset can restore the starting target.
		originalVelocityTarget = velocityTarget;
	}

	public void FixedUpdate()
	{
        
        updateInteractiveDirection();

		// Red shows the requested velocity and green the damped one, both drawn from the center of
		// mass at ground height.
		drawVelocityArrow(velocityTarget, Color.red);
		drawVelocityArrow(dampedVelocityTarget, Color.green);

		if (!updateDisplays){
			return;
		}

		// show current fitness of current state
		ResultFrame currentFrame = motionOptimizer.constructEmptyResultFrame();
		motionOptimizer.readStateToResults(currentFrame);
		
		flannDiffDisplay = Mathf.Sqrt(poseProbability.flannErrorSquared(currentFrame));
		actualVelocityDisplay = currentFrame.getCOMVelocity();
		
		// Uses dampedVelocityTarget, the same target the fitness uses.
		balanceVelDiffDisplay = Mathf.Sqrt(balanceVelDiffSquared(currentFrame, dampedVelocityTarget));
		
		rootHorizontalAngleDisplay = currentFrame.findHorizontalAngle(chestIndex);
		rootHorizontalAngleDiffDisplay = horizontalAngleDiffSquared(currentFrame);
		
	}

	public void reset()
	{
		this.velocityTarget = originalVelocityTarget;
		// The next update snaps the damped targets straight to the restored target.
		firstUpdate = true;
	}

	void drawVelocityArrow(Vector3 velocity, Color color){
		float arrowMultiplier = 0.5f;
		float arrowPlusMinus = 0.25f;
		float arrowFront = 1.0f;
		Vector3 arrowDelta = arrowMultiplier * velocity;
		Vector3 com = motionOptimizer.rig.getCOM();
		com.y = 0;
		// This is a horizontal vector perpendicular to the arrow. For a velocity of (2,0,0), the
		// arrow runs to com+(1,0,0) and the heads end at the tip plus (-0.25,0,±0.25).
		Vector3 right = new Vector3(-arrowDelta.z, 0, arrowDelta.x).normalized;
		Vector3 arrowTip = com + arrowDelta;
		Debug.DrawLine(com, arrowTip, color);
		Debug.DrawLine(arrowTip, arrowTip - arrowPlusMinus * (arrowFront * arrowDelta.normalized - right), color);
		Debug.DrawLine(arrowTip, arrowTip - arrowPlusMinus * (arrowFront * arrowDelta.normalized + right), color);
	}

    public Vector3 velocityTarget;
	public float horizontalAngleTarget;

    public Vector3 dampedVelocityTarget;
    public float dampedHorizontalAngleTarget;

    void updateInteractiveDirection()
    {
		if (!changeDirectionInteractively){
			return;
		}

        if (Input.GetMouseButton(0))
        {
            Ray mouseRay = Camera.main.ScreenPointToRay(Input.mousePosition);

			RaycastHit hit;
            if (Physics.Raycast(mouseRay, out hit))
            {
                Vector3 com = motionOptimizer.rig.getCOM();
                com.y = 0;
                // The COM is dropped to y 0 while the hit point keeps its height, so the
                // normalized direction can tilt out of the horizontal.
                Vector3 rayTargetDiff = hit.point - com;
 
                velocityTarget = interactiveTargetSpeed * rayTargetDiff.normalized;
				// atan2(x, z) in degrees: 0 faces +z and 90 faces +x, matching
				// findHorizontalAngle's heading convention as used below.
				float angle = Mathf.Rad2Deg * Mathf.Atan2(rayTargetDiff.x, (rayTargetDiff.z));
				horizontalAngleTarget = angle;
            }
        }

		// The turn limit is per physics step. For example, 45 degrees per second with a 0.02 time
		// step allows 0.9 degrees per step.
		float maxRotationDegrees = maxAngularVelocity * motionOptimizer.timeStep;
		
		// While the optimizer's fitness is below the threshold, the damped heading is frozen.
		if (motionOptimizer.resultFitnessDisplay < turnFitnessThreshold){
			maxRotationDegrees = 0;			
		}

        float maxRotationRadians = maxRotationDegrees * Mathf.Deg2Rad;

		float speed = velocityTarget.magnitude;
		if (speed < 0.1f){
			// hard to compute angle if speed is close to 0
			dampedVelocityTarget = velocityTarget;
		}else{
			Vector3 velocityTargetNormalized = velocityTarget / speed;        
			float targetTurningAngle = Mathf.Atan2(velocityTargetNormalized.x, velocityTargetNormalized.z);
			float dampedTurningAngle = Mathf.Atan2(dampedVelocityTarget.x, dampedVelocityTarget.z);

			// MoveTowardsAngle takes the shorter way around and never overshoots the target.
			float newDampedAngleDeg = Mathf.MoveTowardsAngle(Mathf.Rad2Deg * dampedTurningAngle, Mathf.Rad2Deg * targetTurningAngle, maxRotationDegrees);
			float newDampedAngleRad = Mathf.Deg2Rad * newDampedAngleDeg;

			// Rebuilds the damped vector in the horizontal plane at the full target speed, so only
			// its direction lags.
			dampedVelocityTarget = speed * new Vector3(Mathf.Sin(newDampedAngleRad), 0, Mathf.Cos (newDampedAngleRad));
			dampedHorizontalAngleTarget = newDampedAngleDeg;
		}
		

		if (ignoreTargetSpeedWhenTurning){
			// While the damped heading still differs from the target by more than 0.01 degrees,
			// speed is ignored and only direction is scored.
			ignoreTargetSpeed = (Mathf.Abs(Mathf.DeltaAngle(dampedHorizontalAngleTarget, horizontalAngleTarget)) > 0.01f);
		}


        // jump towards target direction if no time has passed yet
        if (firstUpdate)
        {
            dampedHorizontalAngleTarget = horizontalAngleTarget;
            dampedVelocityTarget = velocityTarget;
        }

        firstUpdate = false;
    }

	public override void Init(RennoVex.Rig rig)
	{
		// Only the fitness is scored; the goal pushes no outputs.
		outputVariables = new float[0];
	}

	public override void updateOutputs(Rig rig, ResultFrame[] frames, int nFrames){
		// calculate fitness and assign to output field
		this.fitness = calculateFitnessThreadSafe(rig, frames, nFrames);
	}

	public override float calculateFitnessThreadSafe(Rig rig, MotionGoal.ResultFrame[] frames, int nFrames)
	{
		float fitness = 0.0f;

		if (nFrames == 0)
		{
			return 0.0f;
		}

		// The final frame is left out of both loops.
		int lastFrame = nFrames - 1; // last frame is buffer

		// The best pose match is searched only from this frame on. For example, 0.5 seconds at a
		// 0.02 time step gives frame 25, capped at lastFrame.
		int horizonMinFrame = System.Math.Min(lastFrame, (int)(horizonMinTime / motionOptimizer.timeStep));
		
		float avgBalanceErrorSquared = 0; 
		float avgFlannMatchErrorSquaredNoBalance = 0; 

		for (int f = 0; f != lastFrame; f++)
		{
			ResultFrame frame = frames[f];

			// Both errors are squared distances divided by squared sds, so each term is a squared
			// z-score.
			float velocityDiff = balanceVelDiffSquared(frame, dampedVelocityTarget) / (targetVelocityErrorSd * targetVelocityErrorSd);
			float poseDiff = poseProbability.flannErrorSquared (frame) / (averagePoseErrorSd  * averagePoseErrorSd);
			
			avgBalanceErrorSquared += poseDiff + velocityDiff;
			avgFlannMatchErrorSquaredNoBalance += poseDiff;
		}

		avgBalanceErrorSquared /= lastFrame;
		avgFlannMatchErrorSquaredNoBalance /= lastFrame;
		
		float minPoseDiff = float.MaxValue;
		// If horizonMinFrame equals lastFrame, the loop does not run, minPoseDiff stays at
		// float.MaxValue, and both exponentials below become 0.
		for (int f = horizonMinFrame; f != lastFrame; f++)
		{
				ResultFrame frame = frames[f];
				float poseDiff = poseProbability.flannErrorSquared (frame) / (poseErrorSd * poseErrorSd);		

				float horizontalAngleDiff = horizontalAngleDiffSquared(frame)
						/ (targetHorizontalAngleErrorSd * targetHorizontalAngleErrorSd);

				float thisFrameMatch = poseDiff + horizontalAngleDiff;
				if (thisFrameMatch < minPoseDiff){
					minPoseDiff = thisFrameMatch;
				}				

		}
		
		float balanceAndPoseAvgFitness = Mathf.Exp (-0.5f * avgFlannMatchErrorSquaredNoBalance) * Mathf.Exp (-0.5f * minPoseDiff);
		float balanceAndPoseFitness = Mathf.Exp (-0.5f * avgBalanceErrorSquared) * Mathf.Exp (-0.5f * minPoseDiff);
		// For example, avgBalanceErrorSquared 40 and avgFlannMatchErrorSquaredNoBalance 1 give
		// exp(-20), about 2e-9, against 1e-5 times exp(-0.5), about 6e-6, before the shared
		// minPoseDiff factor. In that case the relaxed alternative wins.
		fitness = System.Math.Max (balanceAndPoseFitness, relaxedRatio * balanceAndPoseAvgFitness);		


		return fitness;
	}

	float balanceVelDiffSquared(ResultFrame frame, Vector3 target)
	{
		Vector3 actual = frame.getCOMVelocity();

		if (ignoreTargetSpeed){
			// Compares unit directions only, so the result runs from 0 to 4, with 4 meaning
			// opposite directions. A zero vector normalizes to zero in Unity, so standing still
			// against a moving target gives 1.
			Vector3 actualNormalized = actual.normalized;
			Vector3 targetNormalized = target.normalized;
			return (actualNormalized - targetNormalized).sqrMagnitude;
		}else{
			return (actual - target).sqrMagnitude;
		}
	}

	float horizontalAngleDiffSquared(ResultFrame frame)
	{
		float actualY = frame.findHorizontalAngle(chestIndex);
		// DeltaAngle wraps the difference into ±180. For example, 350 against 10 gives 20 degrees,
		// about 0.349 rad, squared about 0.122.
		float diffDegrees = Mathf.DeltaAngle(actualY, dampedHorizontalAngleTarget);		
		float diffRadians = diffDegrees * Mathf.Deg2Rad;
		return diffRadians * diffRadians;
	}
}
