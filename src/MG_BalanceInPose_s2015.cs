/*
 * Scores how far a simulated rig is from balancing in a pose read from a file, and returns a
 * per-frame squared cost for an optimizer. Init resolves the bone indices and reads the pose file,
 * which fills targetAngles, localUp, defaultComDisp and poseBones. Init must run before any cost
 * is computed. Each cost call first copies the bone positions into cachedPositions, and the
 * center-of-mass and position terms read that copy. The cost adds squared, deviation-scaled
 * penalties for foot lift and spacing, center-of-mass placement and speed, hip spin and tilt, head
 * motion and height, and a pose match on joint angles or on hip-relative positions.
 */
using UnityEngine;
using RennoVex;
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

public class MG_BalanceInPose_s2015 : MotionGoal2 {

	//two different modes for this: pose-driven and IK-driven

	private int leftFootIdx;
	private int rightFootIdx;
	private int leftHandIdx;
	private int rightHandIdx;
	private int hipBody;
	private int neckIdx;
	private int upperArm1;
	private int upperArm2;
	private int leftThigh;
	private int rightThigh;
	
	private RennoVex.Rig rig;

	private const int windowSize = 3;
	private List<List<Vector3>> paths = new List<List<Vector3>>();
	private List<Color> pathColors = new List<Color>();
	
	public bool ikMode;
	public string poseFile;
	[HideInInspector]
	public bool onTheBack;
	public double costDisplay;

	public double lowVarianceLevelCost = 20;
	public double highVarianceLevelCost = 40;
	public float recoveryPoseCostMult = 0.5f;
	public double getupCostBias = 2.0;
	
	public float poseAngleStd = 20;
	public float poseIkStd = 0.1f;
	
	[HideInInspector]
	public float[] targetAngles;
	[HideInInspector]
	public float[] angles;
	
	public float comDispStd = 0.05f;
	public Vector3 comDispDisplay;
	public Vector3 defaultComDisp;
	
	public float velStd = 1.0f;
	[HideInInspector]
	public bool scoreVelocity = true;
	public double poseCostDisplay;
	public double velCostDisplay;
	public double comVelCostDisplay;
	public double comDispCostDisplay;
	public double upDiffCostDisplay;
	public double footYCostDisplay;
	public double footDistCostDisplay;
	
	public float upVectorStd = 0.1f;
	
	[HideInInspector]
	public Vector3 localUp;
	
	public float footYSd = 0.1f;
	
	public float footMaxDist = 0.8f;
	public float footMaxDistSd = 0.05f;
	
	[HideInInspector]
	public bool scoreUp = true;
		
	public float fwdDiffStd = 0.1f;
	[HideInInspector]
	public bool scoreComDisp = true;
	
	public float handMinY = 0.5f;
	public float handYStd = 0.1f;
	
	public float headMinY = 0.2f; //lower value = allow bending
	public float headYStd = 0.01f;
	
	public float hipAngVelSd = 1.0f;
	
	public Vector3 targetDir;
	
	public bool scorePose = true;
	
	public float minPlanningHorizon = 0.5f;
	
	public string debugs;
	
    /// <summary>
    /// Joints compared in angle mode. The number multiplies poseAngleStd, so the chest at 0.5 is
    /// held twice as tightly as the neck, and the right arm at 2.0 half as tightly.
    /// </summary>
    private BoneMatchData[] matchedBones = new MG_BalanceInPose_s2015.BoneMatchData[]{new MG_BalanceInPose_s2015.BoneMatchData(HumanBodyBones.Neck, 1.0f),
                                                     new MG_BalanceInPose_s2015.BoneMatchData(HumanBodyBones.Chest, 0.5f),
                                                     new MG_BalanceInPose_s2015.BoneMatchData(HumanBodyBones.RightUpperArm, 2.0f),
                                                     new MG_BalanceInPose_s2015.BoneMatchData(HumanBodyBones.RightLowerArm, 2.0f)};

	/// <summary>
	/// Bones compared in ikMode by their position in bone 0's local frame, each against the
	/// poseBones entry at the same array position.
	/// </summary>
	private HumanBodyBones[] matchedIKBones = new HumanBodyBones[]{HumanBodyBones.Neck,
		                                                        HumanBodyBones.Hips,
		                                                        HumanBodyBones.LeftHand,
		                                                        HumanBodyBones.RightHand,
		                                                        HumanBodyBones.LeftFoot,
		                                                        HumanBodyBones.RightFoot};
	
	public Vector3[] poseBones;
	
	private Vector3[] cachedPositions = null;
	
	private float[] currentAngles;

    private HashSet<HumanBodyBones> notAllowed;

	public MG_BalanceInPose_s2015()
	{

        notAllowed = new HashSet<HumanBodyBones>();
        notAllowed.Add(HumanBodyBones.Hips);
        notAllowed.Add(HumanBodyBones.Neck);
    }
	
	public override void Init (RennoVex.Rig rig)
	{		
		this.rig = rig;

		neckIdx = rig.getBoneDataIdxForMecanimPart(HumanBodyBones.Neck);
		leftFootIdx = rig.getBoneDataIdxForMecanimPart(HumanBodyBones.LeftFoot);
		rightFootIdx = rig.getBoneDataIdxForMecanimPart(HumanBodyBones.RightFoot);
		leftHandIdx = rig.getBoneDataIdxForMecanimPart(HumanBodyBones.LeftHand);
		rightHandIdx = rig.getBoneDataIdxForMecanimPart(HumanBodyBones.RightHand);
		
		hipBody = rig.getBoneDataIdxForMecanimPart(HumanBodyBones.Hips);
        upperArm1 = rig.getBoneDataIdxForMecanimPart(HumanBodyBones.LeftUpperArm);
        upperArm2 = rig.getBoneDataIdxForMecanimPart(HumanBodyBones.RightUpperArm);
        leftThigh = rig.getBoneDataIdxForMecanimPart(HumanBodyBones.LeftUpperLeg);
        rightThigh = rig.getBoneDataIdxForMecanimPart(HumanBodyBones.RightUpperLeg);

		// A failed load is logged and rethrown, so Init fails as a whole.
		try
		{
			loadTargetAnglesAndUpVector(poseFile);
		} catch (Exception ex)
		{
			Debug.LogError("MotionGoalBalanceInPose pose loading failed!");
			throw ex;
		}
	}
	
	/// <summary>
	/// Allocates the array once, sized from the rig's bone count on the first call, then overwrites
	/// it with the current body positions on every call.
	/// </summary>
	private void cachePositions(Rig rig)
	{
		if (cachedPositions==null)
		{
			cachedPositions = new Vector3[rig.bones.Count];
		}
		
		for (int i=0; i<rig.bones.Count; i++)
		{
			cachedPositions[i] = rig.bones[i].rb.position;
		}
	}
	
	/// <summary>
	/// Use if really needed. Uses cached mass, not actual odeMass.
	/// </summary>
	/// <returns>The center of mass.</returns>
	/// <param name="rig">Rig.</param>
	public Vector3 centerOfMass(Rig rig)
	{
		// Reads cachedPositions, so cachePositions must already have run for the current state;
		// the result is the mean position weighted by each bone's cachedMass.
		float totalMass = 0;
		Vector3 totalMoment = Vector3.zero;
		for (int i=0;i<rig.bones.Count;i++)
		{
			float mass = rig.bones[i].cachedMass;
			totalMass += mass;
			totalMoment += mass * cachedPositions[i];
		}
		totalMoment *= (1.0f/totalMass);
		return totalMoment;
	}
	
	/// <summary>
	/// Weights live body velocities by mass, unlike centerOfMass, which uses the position snapshot.
	/// </summary>
	private Vector3 centerOfMassVel(Rig rig)
	{
		float totalMass = 0;
		Vector3 totalMoment = Vector3.zero;
		for (int i=0;i<rig.bones.Count;i++)
		{
			float mass = rig.bones[i].cachedMass;
			OdeBody rb = rig.bones[i].rb;
			totalMass += mass;
			totalMoment += mass * rb.velocity;
		}
		totalMoment *= (1.0f/totalMass);
		return totalMoment;
	}
	
	private static float errf(float val) { return val*val; }
	private static float errv(ref Vector3 val) { return val.sqrMagnitude; }
	
	/// <summary>
	/// Calculates the squared cost at one point in time. Assuming motion goal .cs files have been updated to work with the framework.
	/// </summary>
	/// <param name="rig">The related rig</param>
	/// <param name="timeSeconds"> Time of rig to evaluate the cost. Usually rig.time, but can also be better time offset from data interpolation</param>
	/// <param name="outputDebug">If true, outputs some debug variables in the motion goal script. This may be slow. </param>
	/// <param name="varianceLevel"> Output for the "noise level" used for gradientfree optimizer. Does not need to be the same spatially as the cost itself. </param>
	/// <returns></returns>
	public override double computeFrameSquaredCost(RennoVex.Rig rig, float timeSeconds, out float varianceLevel, bool outputDebug=false)
	{
		double sum = 0;
		
		cachePositions(rig);
		
		Vector3 com = centerOfMass(rig);
		// get com ankle pos offset diff from mid feet
		Vector3 leftFoot = cachedPositions[leftFootIdx];
		Vector3 rightFoot = cachedPositions[rightFootIdx];
		
		// Each foot may rise up to hLim before it costs anything; a foot at y 0.5 gives 0.3, which
		// squares to 0.09.
		float hLim = 0.2f;
		
		float belowLeftY = Mathf.Max(0, leftFoot.y-hLim);
		float belowRightY = Mathf.Max(0, rightFoot.y-hLim);
		
		// The neck should stay at least 0.25 above the center of mass; any shortfall is divided by
		// footYSd and added to the foot term before the whole is squared.
		float aboveHips = com.y+0.25f;
		float aboveHeadY = Mathf.Max(0, aboveHips - cachedPositions[neckIdx].y);		
		
		float footY = belowLeftY*belowLeftY+belowRightY*belowRightY;
		footY += aboveHeadY/footYSd;
		sum += errf(footY);
		
		Vector3 diffVec = rightFoot-leftFoot;
		
		// Uses the full 3D distance between the feet; with footMaxDist 0.8 and footMaxDistSd 0.05,
		// a gap of 0.9 gives 2, adding 4.
		float diffVecXZDist = diffVec.magnitude;
		float diffVecXZError = Mathf.Max(0, diffVecXZDist-footMaxDist)/footMaxDistSd;
		sum += errf(diffVecXZError);
		
		Vector3 leftFootXZ = leftFoot;
		leftFootXZ.y = 0;
		
		Vector3 rightFootXZ = rightFoot;
		rightFootXZ.y = 0;
		
		Vector3 comPlaneProjection = GeometryUtils.closestPointOnLineSegmentWithBuffer(com, leftFoot, rightFoot, 0.1f);
		
		// The horizontal part is the center of mass's offset from the nearest point between the
		// feet; the vertical part is replaced by the hip height above that point, less the pose's
		// hip height above mid-feet.
		Vector3 comToSupport = com - comPlaneProjection;
		comToSupport.y = (cachedPositions[hipBody].y - comPlaneProjection.y);
		
		//Make the hip height difference relative instead of absolute (to the feet)
		comToSupport.y -= (poseBones[hipBody].y - 0.5f*(poseBones[leftFootIdx].y + poseBones[rightFootIdx].y)); 

		// Only hips lower than in the pose are penalized; a hip higher than the pose clamps to
		// zero.
		comToSupport.y = Mathf.Min(0, comToSupport.y);
		
		if (outputDebug)
		{
			// Stored before dividing by comDispStd, so the display is in world units.
			comDispDisplay = comToSupport;
		}
		comToSupport /= comDispStd;
		
		if (scoreComDisp)
		{
			sum += errv(ref comToSupport);
		}
		
		if (scoreVelocity)
		{
			// Only horizontal speed counts; vertical speed is dropped.
			Vector3 comVel = centerOfMassVel(rig);
			comVel.y = 0;
			comVel /= velStd;
			sum += errv(ref comVel);
			if (outputDebug)
			{
				comVelCostDisplay = comVel.sqrMagnitude;
			}
		}
		
		
		// Bone 0 supplies the angular velocity and also the rotation used by the up, facing and
		// ikMode terms.
		Vector3 hipAngularVel = rig.bones[0].rb.angularVelocity;
		hipAngularVel /= hipAngVelSd;
		sum += errf(hipAngularVel.magnitude);
		Quaternion hipRot = rig.bones[0].rb.rotation;
		
		// The difference is zero when bone 0's rotation carries the normalized localUp from the
		// pose file onto world up.
		Vector3 rotatedUp = hipRot*localUp;
		Vector3 rotatedUpDiff = rotatedUp-Vector3.up;
		
		rotatedUpDiff /= upVectorStd;
		if (scoreUp)
		{
			sum += errv(ref rotatedUpDiff);
		}
		
		// Runs only when targetDir is longer than 0.5, so a zero vector turns it off; bone 0's
		// local down axis is compared with targetDir in the horizontal plane.
		if (targetDir.sqrMagnitude > 0.5f*0.5f)
		{
			Vector3 rotatedFwd = hipRot*-Vector3.up;
			Vector3 rotatedFwdDiff = rotatedFwd-targetDir;
			rotatedFwdDiff.y = 0;
			rotatedFwdDiff /= fwdDiffStd;
			
			sum += errv(ref rotatedFwdDiff);
		}
		
		// Upward head speed is discarded, so only sinking or sideways head motion faster than 1
		// unit per second asks the chest's up axis to point along the head's motion horizontally.
		Vector3 headVel = rig.bones[neckIdx].rb.velocity;
		headVel.y = Mathf.Min(0, headVel.y);
		float headVelSq = headVel.sqrMagnitude;
		float moveThresh = 1.0f;
		if (headVelSq > moveThresh*moveThresh) 
		{
			Vector3 neckRotatedUpGlobal = rig.mecanimBoneToBoneData[HumanBodyBones.Chest].rb.rotation * Vector3.up;
			Vector3 neckRotatedUpDiff = neckRotatedUpGlobal-headVel.normalized;
			neckRotatedUpDiff.y = 0;
			neckRotatedUpDiff /= fwdDiffStd;
			sum += errv(ref neckRotatedUpDiff);
		}
		
		float dev = 0.0f;
		if (ikMode)
		{
			// Positions are made relative to bone 0 and rotated into its frame, so the match
			// ignores where the body stands and which way it faces.
			Quaternion globalToHip = Quaternion.Inverse(hipRot);
			Vector3 hipPos = cachedPositions[0];
			for (int i=0; i<matchedIKBones.Length; i++)
			{
				int boneIndex = rig.mecanimBoneToBoneData[matchedIKBones[i]].index; 
				Vector3 localSpace = globalToHip * (cachedPositions[boneIndex] - hipPos);
				dev += (localSpace - poseBones[i]).sqrMagnitude / (poseIkStd*poseIkStd);
			}
		}
		else
		{
			if (currentAngles == null )currentAngles = new float[rig.GetRigNumFreedoms()];
			rig.getCurrentSteppedPoseFromCharacter(ref currentAngles);
			for (int i=0; i<matchedBones.Length; i++)
			{
				Rig.BoneData currentBone = rig.mecanimBoneToBoneData[matchedBones[i].bone];
				for (int j=currentBone.firstAngleIndex; j<currentBone.firstAngleIndex+currentBone.numFreedoms; j++)
				{
					// Example: a target of 30, a current value of 10, poseAngleStd 20 and
					// tolerance 2 give an error of 0.5, adding 0.25.
					float error = (targetAngles[j]-currentAngles[j])/(poseAngleStd*matchedBones[i].tolerance);
					dev += error*error;
				}
			}
		}
				
		if (scorePose)
		{
			sum += dev;
		}
		
		// Applies only when the neck is below headMinY; headYStd 0.01 makes it steep, since 0.05
		// too low adds 25.
		sum += errf(Math.Max(0, (headMinY - cachedPositions[neckIdx].y))/headYStd);
		
		if (outputDebug)
		{
			poseCostDisplay = dev;
			upDiffCostDisplay = rotatedUpDiff.sqrMagnitude;
			comDispCostDisplay = comToSupport.sqrMagnitude;
			footYCostDisplay = footY;
			footDistCostDisplay = diffVecXZError;
			
			costDisplay = sum;
		}
		
		// Maps the cost linearly between the two levels and clamps it to 0..1. With the defaults
		// 20 and 40, a cost of 30 gives 0.5; 20 or less gives 0, and 40 or more gives 1.
		varianceLevel = Mathf.Clamp01((float)((sum-lowVarianceLevelCost)/(highVarianceLevelCost-lowVarianceLevelCost)));
		
		return sum;
	}
	
	/// <summary>
	/// Reads one value per line, parsed with the invariant culture so a period is the decimal
	/// separator. The order is: a skipped header, the freedom count, that many target angles, three
	/// local up components, seven unused lines, three default center-of-mass offset components,
	/// then three coordinates for every rig bone. A freedom count that differs from the rig is only
	/// logged, and reading goes on.
	/// </summary>
	private void loadTargetAnglesAndUpVector(string fileName)
	{
		FileStream fileToLoad = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
		System.IO.StreamReader fromFile= new System.IO.StreamReader(fileToLoad);
		
		fromFile.ReadLine();
		int numFreedoms = int.Parse(fromFile.ReadLine());
		
		if (rig.GetRigNumFreedoms() != numFreedoms)
		{
			Debug.LogError("Incompatible rig!");
		}
		
		angles = new float[numFreedoms];
		targetAngles = new float[numFreedoms];
		for (int i=0; i<numFreedoms; i++)
		{
			targetAngles[i] = float.Parse(fromFile.ReadLine(), CultureInfo.InvariantCulture);
        }
		
		
		localUp.x = float.Parse(fromFile.ReadLine(), CultureInfo.InvariantCulture);
		localUp.y = float.Parse(fromFile.ReadLine(), CultureInfo.InvariantCulture);
		localUp.z = float.Parse(fromFile.ReadLine(), CultureInfo.InvariantCulture);
		localUp.Normalize();
		
		// Skip the values that are not used here
		fromFile.ReadLine();
		fromFile.ReadLine();
		fromFile.ReadLine();
		fromFile.ReadLine();
		fromFile.ReadLine();
		fromFile.ReadLine();
		fromFile.ReadLine();
		
		defaultComDisp.x = float.Parse(fromFile.ReadLine(), CultureInfo.InvariantCulture);
		defaultComDisp.y = float.Parse(fromFile.ReadLine(), CultureInfo.InvariantCulture);
		defaultComDisp.z = float.Parse(fromFile.ReadLine(), CultureInfo.InvariantCulture);
		
		// Parse the local coordinates of bones
		poseBones = new Vector3[rig.bones.Count];
		// poseBones is indexed like rig.bones, which is how the cost reads the hip and foot
		// heights from it.
		for (int i = 0; i < rig.bones.Count; i++)
		{
			poseBones[i].x = float.Parse(fromFile.ReadLine(), CultureInfo.InvariantCulture);
			poseBones[i].y = float.Parse(fromFile.ReadLine(), CultureInfo.InvariantCulture);
			poseBones[i].z = float.Parse(fromFile.ReadLine(), CultureInfo.InvariantCulture);
		}
		fromFile.Close();
	}
	
	private class BoneMatchData
	{
		public float tolerance;
		public HumanBodyBones bone;
		public BoneMatchData(HumanBodyBones _bone, float _tolerance)
		{
			tolerance = _tolerance;
			bone = _bone;
		}
	}
}
