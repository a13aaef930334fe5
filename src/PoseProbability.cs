/*
 * Scores how close a simulated pose is to a set of animation clips. Each clip is sampled frame by
 * frame at the optimizer's time step, each frame becomes a flat feature vector, and a
 * nearest-neighbour index is learned over all of them. flannErrorSquared builds the same kind of
 * vector from a result frame and returns the distance to the nearest sample. Every feature is
 * divided by an inspector standard deviation. When the checked ones change, the next query
 * rebuilds the index under a mutex.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Threading;
using RennoVex;

public class PoseProbability : MonoBehaviour {

	ReferenceMotionOptimizer motionOptimizer;
	Animator animator;
	public List<AnimationClip> clips;
	public List<PreCalculatedAnimation> allPreCalculated = new List<PreCalculatedAnimation>();
	public PoseProbabilityFLANN flann;
	public float flannErrorDisplay;
	/// <summary>
	/// Each feature is divided by its standard deviation, so a smaller value weighs that feature
	/// more in the distance. A zero in any of the first three stops the build.
	/// </summary>
	public float jointAngleDiffSd = 0.2f;
	public float angularVelErrorSd = 0.2f;
	public float rootAngleDiffSd = 0.05f;
	public float heightDiffSd = 10000;
	public float relativeCOMDiffSd = 10000;
	public float comVelocitySd = 100000;

	/// <summary>
	/// Values captured at the last successful build; parametersChanged compares the current
	/// settings against them.
	/// </summary>
	float previousJointAngleDiffSd, previousAngularVelErrorSd, previousRootAngleDiffSd, previousHeightDiffSd, previousRelativeCOMDiffSd;

	List<int> endEffectorIndices;

	Mutex mutex;
	public bool updateDisplays;
	public float upHeightDisplay;
	public float forwardHeightDisplay;

	public bool parametersChanged() {
		return previousJointAngleDiffSd != jointAngleDiffSd || previousAngularVelErrorSd != angularVelErrorSd || previousRootAngleDiffSd != rootAngleDiffSd || previousHeightDiffSd!=heightDiffSd || previousRelativeCOMDiffSd!=relativeCOMDiffSd;
	}

	/// <summary>
	/// Counts the freedoms, three angular-velocity values and one height per bone, twelve
	/// end-effector COM values, and six root values (three tilt, three COM velocity). Both fill
	/// loops write three values per end effector, so the layout matches them when the rig has four
	/// end effectors. Example: 20 freedoms and 15 bones give 20 + 45 + 15 + 12 + 6 = 98.
	/// </summary>
	public int getSampleDim() {
		//motor angles, angular velocities, bone heights
		int motorAngles = motionOptimizer.rig.GetRigNumFreedoms ();
		int bones = motionOptimizer.rig.bones.Count;
		return motorAngles + 3 * bones + 1 * bones + 12 + 3 + 3;
	}

	/// <summary>
	/// initialize runs here, so sampling and the index build happen once at start; the mutex is
	/// created first because queries use it.
	/// </summary>
	public void Start () {
		animator = GetComponent<Animator> ();
		motionOptimizer = GetComponent<ReferenceMotionOptimizer> ();
		endEffectorIndices = motionOptimizer.rig.getEndEffectorIndices ();
		mutex = new Mutex ();
		initialize ();
	}

	bool initialized;

	/// <summary>
	/// Runs only when updateDisplays is set. It reads the optimizer's current state and shows that
	/// state's distance in the inspector.
	/// </summary>
	public void FixedUpdate() {
		if (!updateDisplays) {
			return;
		}
		MotionGoal.ResultFrame frame = motionOptimizer.constructEmptyResultFrame();
		motionOptimizer.readStateToResults (frame);
		flannErrorDisplay = flannErrorSquared (frame);
	}

	public void preCalculateAnimation() {
		totalFramesPreCalculated = 0;
		allPreCalculated.Clear ();
		foreach (AnimationClip clip in clips) {
			AnimationUtilities.setSingleStateAnimation (animator, clip, true, false);
			animator.Update(0.0f);
			var startFrameInfo = animator.GetCurrentAnimationClipState (0) [0];
			float animationLength = startFrameInfo.clip.length;
			// Rounds clip length over timeStep to the nearest whole number: a 1.0 s clip at 0.03 s
			// gives 33.83, truncated to 33.
			int sampleCount = (int)(0.5f + animationLength/motionOptimizer.timeStep);

			// The running total sizes the flat sample buffer in constructFLANN.
			totalFramesPreCalculated += sampleCount;


			AnimationSampler sampler = new AnimationSampler (motionOptimizer, animator);
			PreCalculatedAnimation preCalculated = sampler.sampleAnimation (sampleCount);

			allPreCalculated.Add (preCalculated);

		}
	}

	public void initialize() {
		preCalculateAnimation ();
		constructFLANN ();

	}

	/// <summary>
	/// Returns without building when nothing was sampled or a divisor is zero, leaving the previous
	/// values and initialized untouched. Each group is also divided by its element count (freedoms,
	/// bones or end effectors), so a group's weight does not grow with its size. The query in
	/// flannErrorSquared must repeat this layout exactly.
	/// </summary>
	public void constructFLANN() {
		if (totalFramesPreCalculated == 0) {
			return;
		}
		if (jointAngleDiffSd==0 || angularVelErrorSd==0 || rootAngleDiffSd==0) {
			return;
		}

		// Built aside and published once learned, since other threads query the current index.
		PoseProbabilityFLANN flann = new PoseProbabilityFLANN ();

		int motorAngles = motionOptimizer.rig.GetRigNumFreedoms ();
		int bones = motionOptimizer.rig.bones.Count;
		int rootidx = motionOptimizer.rig.getRootIndex ();

		int sampleDim = getSampleDim ();
		PinnedArray<float> flatSamples = new PinnedArray<float>(totalFramesPreCalculated * sampleDim);
		int j = 0;

		foreach (PreCalculatedAnimation pre in allPreCalculated) {
			for (int frame = 0; frame != pre.framesAmount; ++frame) {
				//MotorAngle
				for (int i=0;i!=motorAngles;++i) {
					// Deg2Rad is applied to both sample and query angles, so the two vectors use
					// the same units.
					flatSamples.arr[j++] = Mathf.Deg2Rad * pre.angles[frame][i] / jointAngleDiffSd/motorAngles;
				}
				//angular velocity
				for (int i=0;i!=bones;++i) {
					flatSamples.arr[j++] = Mathf.Deg2Rad * pre.angularVelocities[frame][i].x / angularVelErrorSd/bones;
					flatSamples.arr[j++] = Mathf.Deg2Rad * pre.angularVelocities[frame][i].y / angularVelErrorSd/bones;
					flatSamples.arr[j++] = Mathf.Deg2Rad * pre.angularVelocities[frame][i].z / angularVelErrorSd/bones;
				}
				//bone world y pos
				for (int i=0;i!=bones;++i) {
					// The height scale is floored at 0.00001, so a zero setting does not divide by
					// zero.
					flatSamples.arr[j++] = pre.positions[frame][i].y / Math.Max(heightDiffSd,0.00001f)/bones;
				}
				int endEffectorsCount = endEffectorIndices.Count;
				foreach (int endeff in endEffectorIndices) {
					float charHeight = motionOptimizer.rig.getCharacterHeight ();
					Vector3 com = pre.comPositions [frame];
					// Takes the horizontal offset of the COM from each end effector, scaled by
					// character height. Because y is zeroed, the middle slot of each triple is
					// always 0.
					Vector3 relcom = com - pre.positions[frame][endeff];
					relcom.y = 0;
					flatSamples.arr[j++] = relcom.x/relativeCOMDiffSd/endEffectorsCount/charHeight;
					flatSamples.arr[j++] = relcom.y/relativeCOMDiffSd/endEffectorsCount/charHeight;
					flatSamples.arr[j++] = relcom.z/relativeCOMDiffSd/endEffectorsCount/charHeight;
				}
				//root component y direction
				Quaternion rootQuat = pre.rotations[frame][rootidx];
				// World y components of the root's local x, y and z axes measure tilt; a root with
				// no rotation gives (0, 1, 0).
				float rootlocaly1 = (rootQuat * new Vector3 (1.0f, 0.0f, 0.0f)).y;
				float rootlocaly2 = (rootQuat * new Vector3 (0.0f, 1.0f, 0.0f)).y;
				float rootlocaly3 = (rootQuat * new Vector3 (0.0f, 0.0f, 1.0f)).y;
				flatSamples.arr[j++] = rootlocaly1 /rootAngleDiffSd;
				flatSamples.arr[j++] = rootlocaly2 /rootAngleDiffSd;
				flatSamples.arr[j++] = rootlocaly3 /rootAngleDiffSd;
				//com velocity relative to root
				Vector3 comVel = pre.comLinearVelocities[frame];
				// Rotates the COM velocity into the root's frame, so heading does not change it.
				Vector3 comVelRootspace = Quaternion.Inverse(rootQuat) * comVel;
				flatSamples.arr[j++] = comVelRootspace.x/comVelocitySd;
				flatSamples.arr[j++] = comVelRootspace.y/comVelocitySd;
				flatSamples.arr[j++] = comVelRootspace.z/comVelocitySd;
				}
		}

		// Publishes the index only after learning completes. Saving the values below makes
		// parametersChanged report false until the next edit.
		flann.learn(totalFramesPreCalculated,sampleDim,(SWIGTYPE_p_float)flatSamples);
		this.flann = flann;


		previousJointAngleDiffSd = jointAngleDiffSd;
		previousAngularVelErrorSd = angularVelErrorSd;
		previousRootAngleDiffSd = rootAngleDiffSd;
		previousHeightDiffSd = heightDiffSd;
		previousRelativeCOMDiffSd = relativeCOMDiffSd;

		initialized = true;
	}


	/// <summary>
	/// One buffer per thread, so concurrent queries do not overwrite each other; it is allocated on
	/// first use with the current sample size.
	/// </summary>
	[ThreadStatic]
	public static PinnedArray<float> query = null;


	/// <summary>
	/// Returns 0 until a build has succeeded. The mutex lets only one thread at a time run the
	/// change check and rebuild; the query itself runs outside the lock.
	/// </summary>
	public float flannErrorSquared(MotionGoal.ResultFrame frame){
		if (!initialized) {
			return 0;
		}
		mutex.WaitOne ();
		if (parametersChanged ()) {
			constructFLANN ();

		}
		mutex.ReleaseMutex ();

		int motorAngles = motionOptimizer.rig.GetRigNumFreedoms ();
		int bones = motionOptimizer.rig.bones.Count;
		int rootidx = motionOptimizer.rig.getRootIndex ();
		int sampleDim = getSampleDim ();

		if (query == null) {
			query = new PinnedArray<float>(sampleDim);
		}

		int j = 0;
		for (int i=0;i!=motorAngles;++i ) {
			query.arr[j++] = Mathf.Deg2Rad * frame.motorAngles[i]/ jointAngleDiffSd/motorAngles;
		}
		//angular velocity
		for (int i=0;i!=bones;++i) {
			query.arr[j++] = Mathf.Deg2Rad * frame.angularVelocities[i].x / angularVelErrorSd/bones;
			query.arr[j++] = Mathf.Deg2Rad * frame.angularVelocities[i].y / angularVelErrorSd/bones;
			query.arr[j++] = Mathf.Deg2Rad * frame.angularVelocities[i].z / angularVelErrorSd/bones;
		}
		//bone world y pos
		for (int i=0;i!=bones;++i) {
			query.arr[j++] = frame.positions[i].y / Math.Max(heightDiffSd,0.00001f)/bones ;
		}
		int endEffectorsCount = endEffectorIndices.Count;
		foreach (int endeff in endEffectorIndices) {
			float charHeight = motionOptimizer.rig.getCharacterHeight ();
			Vector3 com = getCOM (frame);
			Vector3 relcom = com - frame.positions[endeff];
			relcom.y = 0;
			query.arr[j++] = relcom.x/relativeCOMDiffSd/endEffectorsCount/charHeight;
			query.arr[j++] = relcom.y/relativeCOMDiffSd/endEffectorsCount/charHeight;
			query.arr[j++] = relcom.z/relativeCOMDiffSd/endEffectorsCount/charHeight;
		}
		//root component y direction
		Quaternion rootQuat = frame.rotations[rootidx];
		// The frame's root rotation is converted with physicsToUnityRotation before the tilt and
		// velocity features are taken, while the samples use pre.rotations directly.
		Quaternion rootunityQuat = frame.odeBodies [rootidx].physicsToUnityRotation (rootQuat);
		float rootlocaly1 = (rootunityQuat * new Vector3 (1.0f, 0.0f, 0.0f)).y;
		float rootlocaly2 = (rootunityQuat* new Vector3 (0.0f, 1.0f, 0.0f)).y;
		float rootlocaly3 = (rootunityQuat* new Vector3 (0.0f, 0.0f, 1.0f)).y;
		query.arr[j++] = rootlocaly1 /rootAngleDiffSd ;
		query.arr[j++] = rootlocaly2 /rootAngleDiffSd ;
		query.arr[j++] = rootlocaly3 /rootAngleDiffSd ;
		//com velocity relative to root
		Vector3 comVel = getCOMVelocity (frame);
		Vector3 comVelrootspace = Quaternion.Inverse(rootunityQuat) * comVel;
		query.arr[j++] = comVelrootspace.x/comVelocitySd;
		query.arr[j++] = comVelrootspace.y/comVelocitySd;
		query.arr[j++] = comVelrootspace.z/comVelocitySd;

		// Distance from the query to its nearest learned sample, returned as is.
		float dist = flann.distanceToNearest ((SWIGTYPE_p_float)query);
		return dist;
	}

	/// <summary>
	/// Takes the mass-weighted mean of body positions: masses 1 and 3 at x = 0 and x = 4 give x =
	/// 3. Total mass must be non-zero.
	/// </summary>
	private Vector3 getCOM(MotionGoal.ResultFrame frame) {
		//COM of the system
		float totalMass = 0.0f;
		Vector3 com = Vector3.zero;
		for (int b = 0; b != frame.odeBodies.Length; ++b) {
			OdeBody odeBody = frame.odeBodies [b];
			totalMass += odeBody.mass;
			com += odeBody.mass * frame.positions[b];
	
		}
		com *= 1.0f / totalMass;

		return com;
	}
	/// <summary>
	/// Applies the same mass weighting to body velocities.
	/// </summary>
	private Vector3 getCOMVelocity(MotionGoal.ResultFrame frame) {
		//COM of the system
		float totalMass = 0.0f;
		Vector3 comVelocity = Vector3.zero;
		for (int b = 0; b != frame.odeBodies.Length; ++b) {
			OdeBody odeBody = frame.odeBodies [b];
			totalMass += odeBody.mass;
			comVelocity += odeBody.mass * frame.velocities[b];

		}
		comVelocity *= 1.0f / totalMass;

		return comVelocity;
	}
	/// <summary>
	/// Sum of sampled frames across all clips; zero makes constructFLANN skip the build.
	/// </summary>
	int totalFramesPreCalculated;
}
