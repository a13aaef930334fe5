/*
 * Searches for a keyframed control sequence that drives an ODE-simulated copy of the target
 * character's rig toward the MotionGoal components on it, then plays the best motion back.
 * StartSimulating fills the shared samples matrix with guess rows, StartNewBatch appends rows
 * drawn from the RandomForestSampler, and AdvanceSimulation hands rows to thread contexts that run
 * SimulateSampleThreaded in their own ODE context and record per-frame results. FinalizeBatch
 * scores finished rows through evaluateSample and returns inputs, outputs and fitness to the
 * sampler. Once a round has at least nSamples scored rows, the best row's frames are stored and
 * RunResults replays them from FixedUpdate. initialize (from Start) must run first, since it
 * builds the rig, the ODE contexts and every buffer the search uses.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Linq;

using RennoVex;

public class BackgroundMotionOptimizer : MonoBehaviour {

	public Rig rig = new Rig();
	/// <summary>
	/// When null at initialize, this component's own transform is used; the MotionGoal components
	/// enabled on it when initOptimizer runs become goals.
	/// </summary>
	public Transform targetCharacter;
	/// <summary>
	/// Requested keyframe count; StartSimulating compares it with nKeyFrames, the count in use (-1
	/// until initKeyframes), and rebuilds the layout when they differ.
	/// </summary>
	public int nSetKeyFrames = 7;
	public int nKeyFrames = -1;
	/// <summary>
	/// Row capacity of samples and of the per-row result buffers; generatedSampleIdx counts rows
	/// within one round and must stay below this.
	/// </summary>
	const int maxSamples = 1000;
	RandomForestSampler opt = new RandomForestSampler(); // an instance of SWIG-generated RandomForestSampler.cs

	//Optimizer state
	//datax = <current params, nSamples x nValuesPerFrame x nKeyFrames>
	//datay = <nOutputValues>
	int nInputs;
	int nOutputs;
	int dim;
	int nFull;
	int nPoseParams;
	int nExtraParams;
	/// <summary>
	/// Per keyframe: nPoseParams joint values (one per rig freedom), nExtraParams values bounded to
	/// [0, maxForce], then one duration. A rig with 20 freedoms gives 20 + 4 + 1 = 25 values, so 7
	/// keyframes make nInputs 175.
	/// </summary>
	int nValuesPerFrame;
	/// <summary>
	/// Per-input bounds built by initKeyframes; the sampler is initialized with them and
	/// addSampleToSimulateAndEvaluate clamps every new row into them.
	/// </summary>
	PinnedArray<float> minValues;
	PinnedArray<float> maxValues;
	/// <summary>
	/// Filled in goal order in StartSimulating, so index i matches output column nInputs + i of a
	/// row, the order evaluateSample writes outputs in.
	/// </summary>
	PinnedArray<float> targetOutputs;
	PinnedArray<float> targetOutputStdevs;
	//preallocate one float array* and pinned handle for each evaluation job
	//doing so avoids garbage collection every frame
	PinnedArray<float> storedInputs;
	/// <summary>
	/// Allocated on the first FinalizeBatch and reused to hand one row at a time to opt.putSample.
	/// </summary>
	PinnedArray<float> storedOutputs;
	/// <summary>
	/// Flat matrix of maxSamples rows of dim floats: row r has its inputs at r*dim .. r*dim +
	/// nInputs - 1 and its goal outputs after them. Jobs read their row's inputs and zero its
	/// outputs; evaluateSample fills the outputs on the main thread.
	/// </summary>
	float[] samples;
	/// <summary>
	/// One worker per processor; ODE is given nContexts + 1 contexts so context 0 stays with the
	/// main thread.
	/// </summary>
	int nContexts;
	/// <summary>
	/// At the default 25 fps this caps a recorded simulation at 12 s; computeTime stops there even
	/// when the row's durations sum to more.
	/// </summary>
	const int maxFrames = 300; //for best result storage
	[HideInInspector]
	public float[] currentPose;

	//Component state
	float timeStep;
	public bool constrainTo2d;
	/// <summary>
	/// Built in rig bone order; this order fixes where each bone's values sit in a pose vector and
	/// in every keyframe.
	/// </summary>
	List<Rig.BoneData> motoredBones = new List<Rig.BoneData>();
	List<Quaternion> initialPose = new List<Quaternion>();
	/// <summary>
	/// AdvanceSimulation takes entry currentSimulatedSample - evaluatedSampleIdx, so jobs start in
	/// this order rather than in row order.
	/// </summary>
	List<int> sortedSampleIndices = new List<int>(maxSamples); //for simulation queue
	//store best result for playback
	List<MotionGoal.ResultFrame[]> results = new List<MotionGoal.ResultFrame[]>();
	/// <summary>
	/// Frames recorded per row; 0 marks a row whose simulation failed, which evaluateSample scores
	/// as fitness 0.
	/// </summary>
	int[] nResultFrames = new int[maxSamples];
	
	public float minTimeS;
	public float maxTimeS = 4;
	public float timeStdevS = 1;
	public float chestThicknessMul = 1;
	public float armsThicknessMul = 1;
	public float neckThicknessMul = 1;
	
	/// <summary>
	/// paused stops the search in Update; physicsPaused selects between stepping live physics and
	/// replaying results in FixedUpdate.
	/// </summary>
	public bool paused = true;
	public bool physicsPaused = true;
	public MotionGoal[] goals { get; protected set; }
	public bool mirroredPlayback = true;
	public bool halfLoop = true;
	public MotionPlaybackStyle motionPlaybackStyle;
	public PlaybackMode playbackMode = PlaybackMode.LoopOnly;
	/// <summary>
	/// Number of final frames of a loop that RunResults blends toward frame 0; 0 disables blending.
	/// </summary>
	public int playbackTransitionSmoothing = 0; //interpolate between loops' ends

	/// <summary>
	/// Per-Update time budget for starting jobs in AdvanceSimulation; the default is about 33 ms.
	/// </summary>
	public double frameSimulateRunTimeS = 1.0 / 30.0; 
	/// <summary>
	/// A changed value flags the keyframes for rebuilding, because the extra per-keyframe values
	/// are bounded by maxForce; an equal value is ignored.
	/// </summary>
	public float maxForce {
		get { return maxForceVal; }
		set { 
			if(maxForceVal == value) return;
			maxForceVal = value; 
			keyframesInvalidated = true;
		}
	}

	bool initialized = false;
	[HideInInspector]
	public float simulationProgress = 0; //just for showing progress in GUI

	// Set this to true when simulation information becomes invalid
	// (for example the target character changes or the user draws a new curve)
	// The internal state then knows to recompute.
	bool requestSimulation = true;
	/// <summary>
	/// True from StartSimulating until StoreSimulationResults; requestSimulation asks Update to
	/// begin a new round.
	/// </summary>
	bool simulating = false;
	Win32.HiPerfTimer timer = new Win32.HiPerfTimer();

	int currentSimulatedSample = 0; //the next sample to start simulation for (all previous ones are being simulated or have already been simulated)
		
	IntPtr pSamples;

	[HideInInspector]
	public bool isResults = false;
	//play back the results
	[HideInInspector]
	public int displayedResultsFrameIndex = 0;
	/// <summary>
	/// StartSimulating sets both to 1 at a new round and then decrements numRunsLeft; both feed
	/// simulationProgress.
	/// </summary>
	int numRunsLeft = 0;
	int numTotalRuns = 0;
	bool isResultsPending = false;
	/// <summary>
	/// Incremented after each stored result until maxSimulationAccuracyLevel when that is
	/// non-negative; the displayed level follows when pending results are shown.
	/// </summary>
	[HideInInspector]
	public int currentSimulationAccuracyLevel = 1;
	[HideInInspector] 
	public int displayedSimulationAccuracyLevel = 0; 
	public int maxSimulationAccuracyLevel = -1;
	/// <summary>
	/// A round ends only after whole batches, once at least this many rows are scored: with 20,
	/// batches of 16 and no guesses, 32 rows are simulated.
	/// </summary>
	public int nSamples = 20;
	int sampleBatchSize = 16;
	int generatedSampleIdx = 0;
	int evaluatedSampleIdx = 0;
	/// <summary>
	/// nSamples * 50 / 100 (10 for the default 20) goes to opt.prune at the end of a round;
	/// randomInitPercentage gives nSamples * 20 / 100 (4) to opt.setParams.
	/// </summary>
	int prunedSamplesPercentage = 50;
	int randomInitPercentage = 20;
	public bool loopDistanceFromLegDistance = true;


	/// <summary>
	/// Public field: assigning it directly skips the maxForce setter and so does not flag the
	/// keyframes for rebuilding.
	/// </summary>
	public float maxForceVal = 10000; // due to some bug in ODE, should rather be float.MaxValue
	double prevFitness = 0;
	/// <summary>
	/// Used once in initialize for Time.fixedDeltaTime and timeStep; 25 gives 0.04 s per simulated
	/// and replayed frame.
	/// </summary>
	public float fixedFps = 25f;
	[HideInInspector]
	public int simulationImprovementDisplay = 0;

	//result buffers for playback
	MotionGoal.ResultFrame[] displayedResults;
	[HideInInspector]
	public int numDisplayedResults;
	MotionGoal.ResultFrame[] pendingDisplayedResults;
	int numPendingDisplayedResults;
	int pendingPlaybackStartIndex;
	int playbackStartIndex;
	public Camera playbackCamera;
	public Camera playbackFrontCamera;
	Vector3? cameraOriginalPos;
	Vector3? frontCameraOriginalPos;

	int resultIndex;
	/// <summary>
	/// resultFitness tracks the best row of the current round; highestFitness rises only when a
	/// round's best is not below the previous round's.
	/// </summary>
	public double resultFitness;
	public double highestFitness;
	public int bestResultIndex;
	public float distToGuess;
	/// <summary>
	/// Applied in initialize; when it differs from currentSimulationContactSoftCFM at
	/// StartSimulating, the new value is set and the ODE start state is saved again.
	/// </summary>
	public float targetContactSoftCFM;
	public float currentSimulationContactSoftCFM;
	float[] checkPrevPose;
	bool odeStateSaved;

	[HideInInspector]
	public int prevBestSampleKeyframes = -1;
	[HideInInspector]
	public float[] prevBestSample = null; // the previous saved best sample, for initial guess

	public bool estimateStartingVelocities = true;
	/// <summary>
	/// Rig bone indices whose hinge targets computeTime resets each step from the body rotation
	/// captured at StartSimulating; Awake sizes bonesToDefaultRotations to match.
	/// </summary>
	public int[] bonesToDefault = new int[1] {2};
	/// <summary>
	/// Added to every bone's estimated linear velocity in findStartingVelocitiesFromSpline.
	/// </summary>
	public Vector3 targetRootVelocity = new Vector3(0.5f, 0, 0);
	/// <summary>
	/// Keys into each ThreadContext.cachedObjects for the scratch arrays of
	/// findStartingVelocitiesFromSpline.
	/// </summary>
	string keyStartingVelPositions = "fsv_pos";
	string keyStartingVelRotations = "fsv_rot";
	string keyStartingVelPose = "fsv_pose";

	/// <summary>
	/// Strengths of the 2D soft force and torque on bone 0; computeTime applies them only when
	/// constrainTo2d is false.
	/// </summary>
	public float softConstrainPositionTo2D = 10;
	public float softConstrainRotationTo2D = 0.1f;
	public float defaultedBonesStiffness = 0.5f;
	public float globalStdMultiplier = 1;
	public int stepCount = 6;
	
        /// <summary>
        /// Set by GenerateInitialGuessFromPoses and returned unchanged on later calls until
        /// initKeyframes clears it.
        /// </summary>
        PinnedArray<float> backgroundSimulationInitialGuesses = null;
        [HideInInspector]
        public float[] backgroundGuessSample = null; //Keyframe guesses in loaded file, used for initial guess (used in pose model)

	Pose startingPoseVal = null;
	[HideInInspector]
	public Pose startingPose
	{
		get { return startingPoseVal; }
		set { startingPoseVal = value; }
	}

	bool optimizeFmax = false;

	/// <summary>
	/// Indexed by the pool index manager.allocateThread returns; the index also picks the job's ODE
	/// context.
	/// </summary>
	ThreadContext[] threadContexts;
	WorkerThreadManager manager;
	/// <summary>
	/// Static, so only the very first job of the application, across all instances, runs on the
	/// main thread.
	/// </summary>
	static bool firstFrame = true;
	
	/// <summary>
	/// Jobs may still be stepping their ODE contexts, so all are waited for before ODE is shut
	/// down.
	/// </summary>
	void OnApplicationQuit()
	{
		manager.waitAll();
		UnityOde.uninitOde();		
	}

	/// <summary>
	/// The thickness multipliers must reach the rig before initialize builds physics bodies from
	/// it.
	/// </summary>
	void Awake()
	{
		rig.chestThicknessMul = chestThicknessMul;
		rig.armsThicknessMul = armsThicknessMul;		
		rig.neckThicknessMul = neckThicknessMul;
		bonesToDefaultRotations = new Quaternion[bonesToDefault.Length];
	}
		
	/// <summary>
	/// Rebuilds bone lists, sizes and frame buffers from the built rig, collects goals and calls
	/// initKeyframes; it must follow rig building in initialize.
	/// </summary>
	void initOptimizer()
	{
		motoredBones.Clear();
		for(int i = 0; i < rig.bones.Count; ++i)
		{
			if(rig.bones[i].isMotored)
				motoredBones.Add(rig.bones[i]);
		}
		initialPose.Clear();
		for(int i = 0; i < motoredBones.Count; ++i)
		{
			initialPose.Add(motoredBones[i].controlTransform.rotation);
		}
		// The first value is overwritten below; the result is nPoseParams = freedoms and
		// nValuesPerFrame = freedoms + nExtraParams + 1.
		nValuesPerFrame = rig.GetRigNumFreedoms() + 1;
		nPoseParams = nValuesPerFrame - 1;
		nExtraParams= 4;
		nValuesPerFrame = nPoseParams + nExtraParams + 1;
		nFull = rig.GetRigNumFreedoms();
		// currentPose holds the freedoms then the extra values, matching the first nPoseParams +
		// nExtraParams entries of a keyframe that AdvanceSampleSingleStep moves toward.
		currentPose = new float[nFull+nExtraParams];

		//preallocate result (frame) buffers
		results.Clear();

		// One 300-frame buffer per possible row, so the job for row r writes only results[r].
		for(int i = 0; i < maxSamples; ++i)
		{
			results.Add (new MotionGoal.ResultFrame[maxFrames]);
			for(int ii = 0; ii < maxFrames; ++ii)
			{ 
				results[i][ii] = new MotionGoal.ResultFrame(rig.bones.Count, currentPose.Length);
			}
		}
		displayedResults = new MotionGoal.ResultFrame[maxFrames];
		pendingDisplayedResults = new MotionGoal.ResultFrame[maxFrames];
		for(int ii = 0; ii < maxFrames; ++ii)
		{ 
			displayedResults[ii] = new MotionGoal.ResultFrame(rig.bones.Count, currentPose.Length);
			pendingDisplayedResults[ii] = new MotionGoal.ResultFrame(rig.bones.Count, currentPose.Length);
		}
		for(int i = 0; i < rig.bones.Count; ++i) {
			if(rig.bones[i].rb!=null) 
				Debug.Log("Bone " + i + ": " + rig.bones[i].rb.name);
		}
		
		//These cannot be initialized in Awake() because goals can disable their goal flag at Awake
		//and would not be accounted for in the SWIG arrays.
		
		opt.setSize(10, maxSamples);
		// Only goals enabled at this moment count; enabling a goal later does not add columns for
		// it.
		goals = targetCharacter.GetComponents<MotionGoal>().Where(g=>g.enabled).ToArray();

		// Reset keyframes to make sure that the number of output variables is not zero for submitted jobs.
		initKeyframes();
	}

	/// <summary>
	/// Rebuilds the keyframe layout: bounds, output count, the samples matrix and the sampler. All
	/// stored rows are discarded, so it runs only from initOptimizer or at the start of a round.
	/// </summary>
	void initKeyframes() {
		Debug.Log("Set max force: " + maxForce);
		keyframesInvalidated = false;
		nKeyFrames = nSetKeyFrames;
		nInputs = nKeyFrames * nValuesPerFrame;
		minValues = new PinnedArray<float>(nInputs);
		maxValues = new PinnedArray<float>(nInputs);
		//min and max values for each keyframe's each value, and also keyframe lengths
		for(int j = 0; j < nKeyFrames; j++) {
			// k walks this keyframe's pose slots in motoredBones order, one slot per freedom, with
			// each joint's stops as limits.
			int k = j * nValuesPerFrame;
			for(int i = 0; i < motoredBones.Count; ++i) {
				Rig.BoneData bone = motoredBones[i];
				// One value per freedom; the check after the loop logs an error when the count
				// does not equal `nPoseParams`.
				{
					if (bone.numFreedoms>0) {
						minValues[k] = bone.joint.def.lostop; maxValues[k] = bone.joint.def.histop;
						Debug.Log("Setting min " + minValues[k] + ", max " + maxValues[k] + " bone " + bone.name + "param 1"); 
						k++;
					}
					if (bone.numFreedoms>1) {
						minValues[k] = bone.joint.def.lostop2; maxValues[k] = bone.joint.def.histop2;
						Debug.Log("Setting min " + minValues[k] + ", max " + maxValues[k] + " bone " + bone.name + "param 2"); 
						k++;
					}
					if (bone.numFreedoms>2) {
						minValues[k] = bone.joint.def.lostop3; maxValues[k] = bone.joint.def.histop3;
						Debug.Log("Setting min " + minValues[k] + ", max " + maxValues[k] + " bone " + bone.name + "param 3"); k++;
					}
				}
			}
			if (k!=j*nValuesPerFrame+nPoseParams) Debug.LogError("Wrong number of min/max values");

			// Each keyframe's nExtraParams values range from 0 to maxForce.
			for(int l = 0; l < nExtraParams; ++l) {
				minValues[j*nValuesPerFrame+nPoseParams+l] = 0; maxValues[j*nValuesPerFrame+nPoseParams+l] = maxForce;
			}
			// Each keyframe duration is limited to [`minTimeS`, `maxTimeS`] / `nKeyFrames`. For
			// example, 4 s over 7 keyframes allows at most about 0.571 s per keyframe.
			minValues[j*nValuesPerFrame+nPoseParams+nExtraParams] = minTimeS / nKeyFrames; maxValues[j*nValuesPerFrame+nPoseParams+nExtraParams] = maxTimeS / nKeyFrames;
		}

		// A cached pose guess has the old keyframe count.
		backgroundSimulationInitialGuesses = null;

		// Output count is the sum of goal target counts; a goal with no targets adds no columns.
		nOutputs = 0;
		foreach(MotionGoal goal in goals) {
			nOutputs += goal.nTargets;
		}

		// Row width; the matrix is reallocated, so earlier rows are lost.
		dim = nOutputs + nInputs;
		samples = new float[maxSamples * dim];//preallocate matching storage for evaluation
		tempSampleBuffer = new float[dim];
		targetOutputs = new PinnedArray<float>(nOutputs);
		targetOutputStdevs = new PinnedArray<float>(nOutputs);

		//Optimizer (re)initialization so that changed setup could take effect. This makes it possible to change e.g. nKeyFrames in runtime
		opt.init(nInputs, nOutputs, minValues, maxValues);

		// Tells StartSimulating to seed the new sampler with the previous best row, remapped to
		// the new layout.
		optimizerInvalidated = true;

		Debug.Log("Initialized: poseParams: " + nPoseParams +
		          " maxfreedom: " + motoredBones.Count*3 +
		          ", valuesPerFrame: " + nValuesPerFrame + ", keyFrames: " + nKeyFrames + ", in: " + nInputs + ", out: " + nOutputs + 
		          ", dim: " + dim);
	}

   void Start()
   {
   	initialize();
   }

	/// <summary>
	/// Runs once; later calls return at once. It sets the fixed step, ODE contexts and ground,
	/// builds the rig, saves its state, then sets up the optimizer and the worker pool.
	/// </summary>
	public void initialize() 
	{  
		if(initialized) return;
		//first clone the rig hierarchy to a dynamic rig of ODE bodies and joints
		//get the root. The root of the rig is specified to be the transform this script is attached to.

                goalCombiner = GetComponent<MotionGoalCombiner>();
		if (goalCombiner != null) goalCombiner.init();

		//Beware, this value is copied at Start(). Later changes in Time.fixedDeltaTime have no effect.
		Time.fixedDeltaTime = 1f / fixedFps;
		// timeStep is used for every simulated and replayed step afterward.
		timeStep = Time.fixedDeltaTime;

		nContexts = Environment.ProcessorCount;

		//create an ode world
		UnityOde.initOde(nContexts + 1);	// one context for each available job thread in the worker thread manager
		// Seeded from the clock, so runs differ; Restart reseeds the same way.
		UnityOde.odeRandSetSeed((uint)DateTime.Now.Ticks);
		UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);	// default context (no need for worker manager lock since we are activating it directly for all contexts)
		UnityOde.odeSetContactSoftCFM (targetContactSoftCFM);
		currentSimulationContactSoftCFM = targetContactSoftCFM;
		gravity = gravityVal;

		// Under ODE's plane convention a*x + b*y + c*z = d, these values give the horizontal
		// ground y = 0.
		float a = 0, b = 1, c = 0, d = 0;
		
		int groundPlaneId = UnityOde.odeCreatePlane(0, a, b, c, d);
		Debug.Log("Ground plane: " + groundPlaneId);

		if(targetCharacter == null)
			targetCharacter = this.transform;	
		rig.targetCharacter = targetCharacter;

		rig.createPhysicsObjects = true;
		// Only Animator rigs are built; otherwise an error is logged and initialization still
		// continues.
		if (targetCharacter.GetComponent<Animator>() != null) {
			Debug.Log("MotionOptimizer: The target character rig type appears to be a Mecanim Biped, building...");
			rig.buildMecanimBipedRig(constrainTo2d); //assumes that this transform has a Mecanim internal structure (e.g. imported for a Mecanim model from a 3D modeling package)
			rig.printRig();
			rig.setKinematic(false);
			rig.initJointMotors(0.04f, 10000f, 100f, 1.0f, maxForce);

			// The built state is saved as slot 1 from context 0; Restart restores that slot for
			// all contexts.
			UnityOde.setCurrentOdeContext(0);
			UnityOde.saveOdeState(1); // ode state should be ok by now
		} else {
			Debug.LogError("The target character hierarchy is not recognized!");
		}
		initOptimizer();

		manager = new WorkerThreadManager(nContexts);
		threadContexts = new ThreadContext[nContexts];
		for(int i = 0; i < nContexts; ++i)
		{
			threadContexts[i] = new ThreadContext();
			threadContexts[i].threadIdx = i;
		}

		initialized = true;
	}

	/// <summary>
	/// Returns every context to slot 1, the just-built rig state, and leaves context 0 current for
	/// the main thread.
	/// </summary>
	public void Restart()
	{
		//restore default context and reset optimizer to restart
		UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
		UnityOde.restoreOdeState(1);
		UnityOde.odeRandSetSeed((uint)DateTime.Now.Ticks);
		UnityOde.setCurrentOdeContext(0);
	}

	/// <summary>
	/// Estimates starting body velocities for a job: it records body positions and rotations,
	/// advances the keyframe targets by one timeStep, passes that pose to rig.motorAnglesToPose and
	/// reads the bodies back, taking the change over timeStep. It then restores the saved ODE
	/// state, sets the velocities, and puts back the inputs and pose it consumed so the real run
	/// starts from the same targets.
	/// </summary>
	void findStartingVelocitiesFromSpline(ThreadContext threadContext, bool debug = false)
	{
		int nBones = rig.bones.Count;
		Vector3[] startingPositions;
		// Scratch arrays are cached per thread context and sized on first use, so later jobs
		// assume the same bone count and pose length.
		if (threadContext.cachedObjects.ContainsKey (keyStartingVelPositions)) {
			startingPositions = (Vector3[])threadContext.cachedObjects[keyStartingVelPositions];
		} else {
			startingPositions = new Vector3[nBones];
			threadContext.cachedObjects.Add(keyStartingVelPositions, startingPositions);
		}
		Quaternion[] startingRotations;
		if(threadContext.cachedObjects.ContainsKey(keyStartingVelRotations)) {
			startingRotations = (Quaternion[])threadContext.cachedObjects[keyStartingVelRotations];
		} else {
			startingRotations = new Quaternion[nBones];
			threadContext.cachedObjects.Add(keyStartingVelRotations, startingRotations);
		}
		float[] currentPose;
		if(threadContext.cachedObjects.ContainsKey(keyStartingVelPose)) {
			currentPose = (float[])threadContext.cachedObjects[keyStartingVelPose];
		} else {
			currentPose = new float[threadContext.pose.Length];
			threadContext.cachedObjects.Add (keyStartingVelPose, currentPose);
		}
		for(int i = 0; i < nBones; ++i)
		{
			OdeBody b = rig.bones[i].rb;
			startingPositions[i] = b.position;
			startingRotations[i] = b.rotation;
		}
		//invoke ode step
		Array.Copy(threadContext.pose, currentPose, threadContext.pose.Length);
		// Moves the pose targets only; ODE is not stepped here.
		AdvanceSample(timeStep, ref threadContext.inputs, 0, ref threadContext.pose, threadContext);
		// A NaN anywhere skips velocity setting and leaves the bodies untouched.
		bool poseValid = true;
		for(int i = 0; i < threadContext.pose.Length; ++i) {
			if(Single.IsNaN(threadContext.pose[i])) {
				poseValid = false;
				break;
			}
		}
		if(poseValid) {
			//convert angle diff to axis-angle representation
			rig.motorAnglesToPose(threadContext.pose, false);
			for(int i = 0; i < nBones; ++i)
			{
				Rig.BoneData bone = rig.bones[i];
				OdeBody b = bone.rb;
				Vector3 startingPos = startingPositions[i];
				Quaternion startingRot = startingRotations[i];
				Vector3 currentPos = b.position;
				Quaternion currentRot = b.rotation;
				// Displacement over one step plus targetRootVelocity: 0.02 m in 0.04 s is 0.5 m/s
				// before the offset.
				startingPositions[i] = (currentPos - startingPos) / timeStep;
				//Offset by root velocity (assume all bones have the same)
				startingPositions[i] += targetRootVelocity;
				Quaternion targetDifference = currentRot * Quaternion.Inverse(startingRot);
				startingRotations[i] = targetDifference;
			}
			// Bodies return to the saved state before velocities are applied, so only the
			// velocities carry over.
			ODEUtils.restoreOdeStateCheckValue();
			for(int i = 0; i < nBones; ++i)
			{
				Rig.BoneData bone = rig.bones[i];
				OdeBody b = bone.rb;
				b.velocity = startingPositions[i];
				Quaternion rot = startingRotations[i];
				float ang;
				Vector3 axis;
				rot.ToAngleAxis(out ang, out axis);
				// ToAngleAxis yields degrees: a 2 degree turn in 0.04 s is 2 * 0.01745 / 0.04,
				// about 0.87 rad/s about the axis.
				Vector3 angularVelocity = Mathf.Deg2Rad / timeStep * ang * axis;
				b.angularVelocity = angularVelocity;
				if(debug) { 
					Debug.Log("Setting velocity: " + startingPositions[i] + " for " + bone.name + " pose: " + threadContext.pose[i]);
					Debug.Log("Setting angular velocity: " + angularVelocity + " for " + bone.name + " diffAA: " + ang + ", " + axis);
				}
			}
		}	
		// AdvanceSample consumed keyframe time in inputs, so they are reloaded from the row.
		int sampleBaseIdx = threadContext.sampleIdx * dim;
		for(int j = 0; j < nInputs; j++) {
			threadContext.inputs[j] = samples[sampleBaseIdx + j];
		}
		//make sure the output params are zero
		for(int j = nInputs; j < dim; j++) {
			samples[sampleBaseIdx + j] = 0;
		}
		// Puts back the pose from before the look-ahead step.
		Array.Copy (currentPose, threadContext.pose, currentPose.Length);
	}

	/// <summary>
	/// Moves currentPose toward the current keyframe by the share of its remaining time that
	/// timeStep covers, so it arrives exactly when the keyframe ends: with 0.2 s left and 0.04 s
	/// steps the shares are 0.2, 0.25, 0.333, 0.5, 1. Returns the time left after the step,
	/// negative when the step overran.
	/// </summary>
	float AdvanceSampleSingleStep(float timeStep, ref float[] sample, int sampleBaseIdx, ref float[] currentPose, ThreadContext ctx) {
		float remainingKeyframeTime = sample[sampleBaseIdx + nPoseParams + nExtraParams];
		float finalKeyframeTime = Math.Min(timeStep, remainingKeyframeTime);
		// Under 1 ms left the target is taken directly, avoiding division by a near-zero time.
		float lerpVal = (remainingKeyframeTime<0.001f) ? 1 : finalKeyframeTime / remainingKeyframeTime;
		//compute current param targets
		for(int i = 0; i < nPoseParams + nExtraParams; i++) {
			currentPose[i] += lerpVal * (sample[i + sampleBaseIdx] - currentPose[i]);
		}			
		remainingKeyframeTime-=timeStep;
		// The stored time is clamped at 0, while the caller gets the overrun.
		sample[sampleBaseIdx + nPoseParams + nExtraParams] = Math.Max(0, remainingKeyframeTime);
		return remainingKeyframeTime;
	}

	/// <summary>
	/// Advances the keyframe sequence held at the front of sample. On overrun keyframes shift left
	/// by one and the leftover time goes to the new first keyframe: 0.01 s left with a 0.04 s step
	/// leaves 0.03 s for it. One call shifts at most one keyframe.
	/// </summary>
	void AdvanceSample(float timeStep, ref float[] sample, int sampleBaseIdx, ref float[] currentParams, ThreadContext ctx) {
		//find the current pose and params based on keyframe sequence
		float remainingKeyframeTime = AdvanceSampleSingleStep(timeStep, ref sample, sampleBaseIdx, ref currentParams, ctx);
		if (remainingKeyframeTime>=0) return;
		float overTime = -remainingKeyframeTime;
		for(int i = 0; i < nValuesPerFrame * (nKeyFrames - 1); i++) {
			sample[i + sampleBaseIdx] = sample[i + sampleBaseIdx + nValuesPerFrame];
		}
		// After the shift the last slot still holds the old final keyframe; with base 0, as all
		// callers pass, this sets its duration to 0.5 s, so the final target keeps being held once
		// the sequence runs out.
		sample[sampleBaseIdx + nInputs-1] = 0.5f;
		AdvanceSampleSingleStep(overTime, ref sample, sampleBaseIdx, ref currentParams, ctx);
	}

	/// <summary>
	/// Drives the motors toward targetPose and steps the current ODE context once; returns false
	/// when stepOde reports failure.
	/// </summary>
	bool AdvanceOde(float timeStep, ref float[] targetPose, bool breakOnErrors = true) {
		//advance ODE to the next time step
		if(optimizeFmax) {
			rig.setFMaxForEachCategory(targetPose, rig.GetRigNumFreedoms());
		}
		rig.driveMotorsToTarget(timeStep, targetPose);			
		if(UnityOde.stepOde(timeStep, breakOnErrors)) {
			return true;
		} else {
			return false;
		}
	}
		
	//make simulateSample a separate thread-spawnable function
	void SimulateSampleThreaded(object o)
	{
		// Job body: replays one row from the saved start state in this thread's ODE context and
		// records its frames into results[ctx.sampleIdx]. The pose copied in by AdvanceSimulation
		// is replaced by one read from the restored character.
		ThreadContext ctx = (ThreadContext)o;
		int sampleBaseIdx = ctx.sampleIdx * dim;
		if(ctx.threadIdx > nContexts || ctx.threadIdx < 0) throw new Exception("Invalid thread idx " + ctx.threadIdx);
		// Worker i uses context i + 1; context 0 belongs to the main thread.
		UnityOde.setCurrentOdeContext(ctx.threadIdx + 1);
		ODEUtils.restoreOdeStateCheckValue();
		getCurrentParamsFromCharacter(ref ctx.pose);
		//reuse per-job cached float array*  buffers
		for(int j = 0; j < nInputs; j++) {
			ctx.inputs[j] = samples[sampleBaseIdx + j];
		}
		//make sure the output params are zero
		for(int j = nInputs; j < dim; j++) {
			samples[sampleBaseIdx + j] = 0;
		}
		if(estimateStartingVelocities) {
			//Compute the pose delta using spline delta and ODE
			findStartingVelocitiesFromSpline(ctx);
		}
		//run a full sequence of key frames
		float totalTime = computeSampleLength(ctx.sampleIdx);
		// Simulated time is the sum of the row's keyframe durations.
		computeTime(ctx, totalTime);
	}
		
	//return sim time
	int computeTime(ThreadContext threadContext, float totalTime, int nFrames = 0) {
		// Records up to nFrames frames (maxFrames when 0 or less) while simulated time remains and
		// returns the count; 0 after a failed ODE step.
		int runIdx = 0;
		if (nFrames<=0) nFrames = maxFrames;
		else nFrames = Mathf.Min (nFrames, maxFrames);
		// With timeStep 0.04, a 2.0 s row runs about 50 iterations.
		while(totalTime > 0 && runIdx < nFrames) {
			//save frame
			MotionGoal.ResultFrame frame = results[threadContext.sampleIdx][runIdx];
			frame.readGlobalState(rig);
			frame.time = timeStep;
			for(int i = 0; i < rig.bones.Count; ++i)
			{
				Rig.BoneData bone = rig.bones[i];
				frame.readFrom(bone, i, true);
			}
			if (threadContext.sampleIdx>=nResultFrames.Length) {
				Debug.LogError("Not enough result frames");	
				break;
			}
			// Updated every iteration, so a loop cut off by maxFrames still leaves the count of
			// frames written.
			nResultFrames[threadContext.sampleIdx]=runIdx+1;
			AdvanceSample(timeStep, ref threadContext.inputs, 0, ref threadContext.pose, threadContext);
			//set keyframe thing
			for(int i = 0; i < bonesToDefault.Length; ++i)
			{
				// Each listed hinge bone's motor target in the pose is set through
				// setHingeAngleToMotorAngles from its rotation captured at StartSimulating, using
				// defaultedBonesStiffness.
				int boneIdx = bonesToDefault[i];
				Rig.BoneData bone = rig.bones[boneIdx];
				if(bone.jointDef.type == OdeJointDefinition.Type.Hinge)
				{
					Quaternion targetDifference = bonesToDefaultRotations[i];
					float hingeAngle = rig.boneTargetToHingeAngle(boneIdx, targetDifference);
					rig.setHingeAngleToMotorAngles(boneIdx, hingeAngle, ref threadContext.pose, defaultedBonesStiffness);
				}
			}
			
			if(!constrainTo2d) {
				rig.add2DSoftConstraintForce(rig.bones[0], softConstrainPositionTo2D);
				rig.add2DSoftConstraintTorque(rig.bones[0], softConstrainRotationTo2D, rootDefaultRotation);
			}
			// A failed step discards the whole row: its frame count becomes 0, so evaluateSample
			// gives it fitness 0.
			if(!AdvanceOde(timeStep, ref threadContext.pose, false)) {
				Debug.Log ("Ignored sample #" + threadContext.sampleIdx);
				runIdx = nResultFrames[threadContext.sampleIdx] = 0;
				break;
			}
			getCurrentParamsFromCharacter(ref threadContext.pose);
			runIdx++;
			totalTime -= timeStep;
		}
		return runIdx;
	}
		
	
		
	/// <summary>
	/// Each frame runs at most one slice of the search, and only while unpaused and either
	/// simulating or asked to start.
	/// </summary>
	void Update()
	{
		if(paused) return;
		if (simulating || requestSimulation)
		{
			if(!paused) AdvanceSimulation();
		}
	}

	public void clearResultsDisplay() {
		isResults = false;
		rig.updateFromOde = true;
	}
		
	/// <summary>
	/// Live physics and replay exclude each other: results replay only while physicsPaused is set.
	/// </summary>
	void FixedUpdate()
	{
		if (!physicsPaused) {
			// With slowMotionPlaybackFactor 3, two calls return early and the third steps, one
			// step per three fixed updates; 0 steps every time.
			if (slowMotionPlaybackFactor!=0) {
				runFrameCounter++;
				if (runFrameCounter >= slowMotionPlaybackFactor) {
					runFrameCounter = 0;
				}
				else {
					return;
				}
			}
			stepPhysics();
		}
		else if (isResults) {
			RunResults();
		}
	}
	
	public void stepPhysics()
	{
		UnityOde.setCurrentOdeContext(0);
		UnityOde.stepOde(timeStep, true);
	}

	/// <summary>
	/// Builds one keyframe guess from the active pose goals: each sets its own keyframes, and
	/// interpolateRemaningGuesses fills the remaining ones.
	/// </summary>
	PinnedArray<float> GenerateInitialGuessFromPoses(ref float[] currentPose)
	{
		//Pose model
		// Create an initial guess from the poses
		if (backgroundSimulationInitialGuesses != null)
			return backgroundSimulationInitialGuesses;
		// Room for one guess only. The result is cached in `backgroundSimulationInitialGuesses`
		// until `initKeyframes`, so later calls return the first guess even if the poses changed.
		PinnedArray<float> initialGuesses = new PinnedArray<float>(1 * nInputs);//assume maximum one guess for now
		//initialize
		float timeGuess = (minTimeS + maxTimeS) / (2 * nKeyFrames); // initialize global time guess for all keyframes
		// Each keyframe starts at the midpoint of the loop time range split evenly: 0 to 4 s over
		// 7 keyframes gives 4 / 14, about 0.286 s.
		Debug.Log ("Guess keyframe length: " + timeGuess);
		foreach(MotionGoal goal in goals) {
			MotionGoalPoseNew poseMotionGoal = goal as MotionGoalPoseNew;
			if(poseMotionGoal==null || !poseMotionGoal.active) continue;
			poseMotionGoal.setInitialGuess(initialGuesses, rig, motoredBones, nValuesPerFrame, timeGuess, nKeyFrames, nExtraParams);
		}
		MotionGoalPoseNew.interpolateRemaningGuesses(goals, initialGuesses, rig, motoredBones, nValuesPerFrame, nKeyFrames, nExtraParams, currentPose, timeGuess, halfLoop);
		
		backgroundSimulationInitialGuesses = initialGuesses;
		return initialGuesses;
	}

	/// <summary>
	/// Resets guess rounds and the improvement counter; results and sampler state are kept.
	/// </summary>
	public void resetSimulation() {
		resetGuessRounds();
		simulationImprovementDisplay = 0;
	}

	/// <summary>
	/// Each later StartSimulating consumes one round, and loaded or pose guesses are seeded only
	/// while rounds remain.
	/// </summary>
	public void resetGuessRounds() {
		initialGuessRoundsLeft = initialGuessRounds;
	}

	/// <summary>
	/// Prepares a round: rebuilds the layout if needed, loads goal targets, restores the start
	/// state and reads its pose, seeds guess rows, re-saves ODE state when the contact setting
	/// changed and captures reference rotations. Both row indices restart at 0, so earlier rows are
	/// forgotten.
	/// </summary>
	void StartSimulating()
	{
		generatedSampleIdx = 0;
		evaluatedSampleIdx = 0;
		// Runs before initKeyframes and the guesses, since it can reinitialize the sampler with
		// new duration bounds.
		updateLoopTargetTimes();

		//starting a new level?
		if (!simulating) {
			numTotalRuns = numRunsLeft = 1;
			// The rows of the previous level are overwritten, so its best is not kept.
			resultFitness = 0;
			resultIndex = 0;
			Debug.Log ("Simulating with " + goals.Length + " goals with level " + currentSimulationAccuracyLevel);
		};
		numRunsLeft--;
		// A new keyframe count or a changed maxForce rebuilds everything sized by nInputs.
		if (nKeyFrames != nSetKeyFrames || keyframesInvalidated)
		{
			Debug.Log ("Init keyframes");
			initKeyframes();
		}
		//initialize goals (all needed ode was initialized in initOptimizer)
		int idx = 0;
		foreach(MotionGoal goal in goals) {
			goal.updateTargets(rig);
			for(int i = 0; i < goal.nTargets; ++i) {
				targetOutputs[idx] = goal.targets[i];
				// The spread is the product of three factors: 0.2 * 1.5 * 1 gives 0.3.
				targetOutputStdevs[idx] = goal.targetStdevs[i] * goal.stdMultiplier * globalStdMultiplier;
				idx++;
			}
		}
		//setting sampler params must be done after initKeyframes, where the sizes are set
		opt.setParams(0.5f,1,0.01f,(nSamples*randomInitPercentage)/100,50,0.001f);
		
		// Restoring context 0 first makes the pose read next the saved start pose, which
		// checkPrevPose compares across rounds.
		UnityOde.setCurrentOdeContext(0);
		ODEUtils.restoreOdeStateCheckValue();

		//this has an unfortunate side effect of moving the character when the nKeyFrames is changed
		rig.poseToMotorAngles(rig, ref currentPose);

		if(optimizerInvalidated)
		{
			Debug.Log ("Optimizer invalidated");
		}
		// While the layout is unchanged the start pose should repeat between rounds; each
		// differing index is warned about.
		if(checkPrevPose != null && !optimizerInvalidated) {
			for(int i = 0; i < checkPrevPose.Length; ++i) {
				if(currentPose[i] != checkPrevPose[i])
					Debug.LogWarning("Pose index " + i + " starts different now");
			}
		}
		if(checkPrevPose==null) checkPrevPose = new float[currentPose.Length];
		Array.Copy (currentPose, checkPrevPose, currentPose.Length);
		
		//add mirrored and shifted best sample

		int backgroundNGuesses = 0;
		PinnedArray<float> backgroundInitialGuesses = null;
		// A loaded sample takes precedence over pose guesses.
		if (initialGuessRoundsLeft>0) {
			initialGuessRoundsLeft--;
			// Only the first nInputs values are read, so a loaded sample must be at least that
			// long and match the current layout.
			if (backgroundGuessSample!=null && backgroundGuessSample.Length>0) {
				Debug.Log ("Background guess sample: " + backgroundGuessSample);
				backgroundNGuesses = 1;
				backgroundInitialGuesses = new PinnedArray<float>(backgroundNGuesses * nInputs);
				for(int i = 0; i < nInputs; ++i)
				{
					backgroundInitialGuesses[i] = backgroundGuessSample[i];
				}
			}
			else if (poseInitialGuesses) {
				// Any pose goal counts here, active or not; GenerateInitialGuessFromPoses then
				// skips inactive ones.
				foreach(MotionGoal goal in goals) {
					MotionGoalPoseNew poseMotionGoal = goal as MotionGoalPoseNew;
					if(poseMotionGoal==null) continue;
					backgroundNGuesses = 1;
					break;
				}
				
				if(backgroundNGuesses > 0) {
					backgroundInitialGuesses = GenerateInitialGuessFromPoses(ref currentPose);
				}
			}
		}
		// After a layout change the previous round's best is appended as one more guess, remapped
		// to the new keyframe count.
		if(optimizerInvalidated && prevBestSample != null && prevBestSample.Length > 0)
		{
			backgroundNGuesses++;
			PinnedArray<float> oldArray = backgroundInitialGuesses;
			backgroundInitialGuesses = new PinnedArray<float>(backgroundNGuesses * nInputs);
			int offs = (backgroundNGuesses - 1) * nInputs;
			if(backgroundNGuesses > 1) {
				for(int i = 0; i < offs; ++i) {
					backgroundInitialGuesses[i] = oldArray[i];
				}
			}
			// Same or fewer old keyframes: they are copied as they are.
			if(prevBestSampleKeyframes <= nKeyFrames)
			{
				//copy directly..
				for(int i = 0; i < prevBestSampleKeyframes*nValuesPerFrame; ++i) {
					float val = prevBestSample[i];
					backgroundInitialGuesses[offs + i] = val;
				}
				//extrapolate last
				for(int i = prevBestSampleKeyframes; i < nKeyFrames; ++i) {
					// For the added keyframes prevBestSampleKeyframes - i is 0 or below, so all
					// repeat old keyframe 0: 5 old and 7 new fill keyframes 5 and 6 from keyframe
					// 0.
					int srcIdx = 
						prevBestSampleKeyframes - i;
					if(srcIdx<0) srcIdx = 0;
					for(int j = 0; j < nValuesPerFrame; ++j) {
						float val = prevBestSample[srcIdx*nValuesPerFrame + j];
						backgroundInitialGuesses[offs + i*nValuesPerFrame + j] = val;
					}
				}
			} else {
				//now prevBestSamples longer, source keyframes
				for(int i = 0; i<nKeyFrames;++i) {
					// More old keyframes: they are picked evenly with integer division, so 10 old
					// into 7 new takes old keyframes 0, 1, 2, 4, 5, 7, 8.
					int srcIdx = 
						i*prevBestSampleKeyframes / nKeyFrames;
					for(int j = 0; j < nValuesPerFrame; ++j) {
						float val = prevBestSample[srcIdx*nValuesPerFrame + j];
						backgroundInitialGuesses[offs + i*nValuesPerFrame + j] = val;
					}
				}
			}
		}
		optimizerInvalidated = false;
		
		// Guess rows pass through the same clamping as sampled rows.
		for (int i=0;i<backgroundNGuesses;i++) {
			Array.ConstrainedCopy(backgroundInitialGuesses.arr, i*nInputs, tempSampleBuffer, 0, nInputs);
			addSampleToSimulateAndEvaluate(tempSampleBuffer);
		}
		// Guess rows are queued longest first like any batch; with no guesses the list is empty
		// and the first jobs come from StartNewBatch.
		sortSamples(evaluatedSampleIdx, generatedSampleIdx - 1);
		currentSimulatedSample = evaluatedSampleIdx;
		
		
		//remember the start state
		if(currentSimulationContactSoftCFM != targetContactSoftCFM) {
			odeStateSaved = false;
		}
		if(!odeStateSaved) {
			UnityOde.odeSetContactSoftCFM(targetContactSoftCFM);
			currentSimulationContactSoftCFM = targetContactSoftCFM;
			
			UnityOde.saveOdeState();
			
			odeStateSaved = true;
		}
		// Reference rotations for computeTime's root torque and defaulted bones, taken from the
		// start state.
		rootDefaultRotation = rig.bones[0].rb.rotation;
		for (int i = 0; i < bonesToDefault.Length; i++)
		{
			int boneIdx = bonesToDefault[i];
			bonesToDefaultRotations[i] = rig.bones[boneIdx].rb.rotation;
		}
		
		simulating = true;
		requestSimulation = false;
		BeforeBackgroundAnimation();
	}
	
	//start a new batch of computation (not yet simulating, just sampling)
	void BeforeBackgroundAnimation() {
		// While jobs move bodies in worker contexts the rig stops following ODE;
		// clearResultsDisplay turns this back on.
		rig.updateFromOde = false;
	}
	
	/// <summary>
	/// Draws sampleBatchSize rows from the sampler, clamps and appends them, then queues the new
	/// rows longest first.
	/// </summary>
	void StartNewBatch() {
		for(int i = 0; i < sampleBatchSize; ++i) {
			// The sample is read as native memory; only its first nInputs floats are copied.
			IntPtr samplePtr = OdeWrapper.ToIntPtr(opt.getSample());
			Marshal.Copy(samplePtr, tempSampleBuffer, 0, nInputs);
			addSampleToSimulateAndEvaluate(tempSampleBuffer);
		}
		//sort from evaluatedSampleIdx to generatedSampleIdx
		sortSamples(evaluatedSampleIdx, generatedSampleIdx - 1);
		currentSimulatedSample = evaluatedSampleIdx;
	}
	
	/// <summary>
	/// Scores every simulated row not yet scored, in row order, returns each one's inputs, outputs
	/// and fitness to the sampler, and tracks the round's best. Both callers run it only when no
	/// worker is busy, so all frames are complete.
	/// </summary>
	void FinalizeBatch() {
		//for now, simulate all samples before computing the fitness
		while(evaluatedSampleIdx < generatedSampleIdx) {
			double fitness;
			fitness = evaluateSample(evaluatedSampleIdx);
			//store current input/output
			if (storedInputs==null) {
				storedInputs = new PinnedArray<float>(nInputs);
			}
			if (storedOutputs==null) {
				storedOutputs = new PinnedArray<float>(nOutputs);
			}
			Array.Copy(samples, evaluatedSampleIdx*dim, storedInputs.arr, 0, nInputs);
			Array.Copy(samples, evaluatedSampleIdx*dim+nInputs, storedOutputs.arr, 0, nOutputs);
			opt.putSample(storedInputs, storedOutputs, fitness);
			// Strictly greater, so on a tie the earliest sample is kept. `resultFitness` is reset
			// at each level, so the best can come from an earlier batch of the level.
			if(fitness > resultFitness) {
				resultIndex = evaluatedSampleIdx;
				resultFitness = fitness;
			}
			evaluatedSampleIdx++;
		}
	}
	
	/// <summary>
	/// One time-limited slice of a round. When every queued row has started and no worker is busy,
	/// it either ends the round (enough rows scored) or scores the batch and draws another. It then
	/// starts jobs while threads are free and the budget lasts; once the round is over it stores
	/// the best row's frames, keeps that row for reseeding and prunes the sampler.
	/// </summary>
	void AdvanceSimulation() {
		if(!simulating) //simulation initialization and first threaded update
			StartSimulating();
		
		//compute something interactively: main sample computation point
		double startTime = timer.getCurrentTime();
		bool isUpdateBatch = true; //this batch has not been finished
		// All queued samples have been simulated. Either the run is complete or the finished
		// batch is scored and a new one is sampled.
		if(currentSimulatedSample >= generatedSampleIdx && !manager.isWorking()) { //previous have been started and finished, but we don't have enough:
			// Guess rows count toward nSamples, as do all rows of a batch.
			if(evaluatedSampleIdx >= nSamples) {
				//all finished, can stop
				isUpdateBatch = false;
			} else {
				//finalize previous batch:
				FinalizeBatch();
				//sample a new batch of samples
				StartNewBatch();
			}
		}
		//simulate all specified samples for now
		while(currentSimulatedSample < generatedSampleIdx) {
			double elapsed = timer.getCurrentTime() - startTime;
			//if a new process can't be taken, yield for now
			if(!manager.isThreadsAvailable()) break;
			// The slot index picks the thread context, and with it the ODE context, that the job
			// uses.
			int poolIndex = manager.allocateThread();
			//simulate each trajectory as its own job
			ThreadContext tc = threadContexts[poolIndex];
			for(int k=0; k<currentPose.Length;k++) {
				tc.pose[k] = currentPose[k];
			}
			// Offset k from evaluatedSampleIdx gives the k-th longest row of the batch.
			tc.sampleIdx = sortedSampleIndices[currentSimulatedSample - evaluatedSampleIdx];
			if (firstFrame)
			{	// First job run synchronously (to Main thread) in order to mimic the interactive
				// behaviour of the algorithm, showing the progress visually from first job to last.
				SimulateSampleThreaded(tc);
				firstFrame = false;
			}
			else 
			{
 				// The other ones can be added to the worker manager
			    manager.submit(new WaitCallback(this.SimulateSampleThreaded), tc, poolIndex);
			}

			//update the progress bar with the number of already processed samples
			simulationProgress = ((numTotalRuns - numRunsLeft - 1) + (float)(currentSimulatedSample) / nSamples) / numTotalRuns;
			// With one run per round the progress set above is currentSimulatedSample / nSamples:
			// 10 of 20 gives 0.5.
			elapsed = (timer.getCurrentTime() - startTime);
			if(elapsed > frameSimulateRunTimeS) {
				//break to allow UI to update
				break;
			}
			currentSimulatedSample++;
		}

		// The round continues while a worker is busy or fewer than nSamples rows have been scored.
		if(manager.isWorking() || isUpdateBatch) {
			manager.checkErrors();
			return;
		}
		// Scores the last batch before the round's best is taken.
		FinalizeBatch();
		bestResultIndex = resultIndex;
		
		if (resultFitness == 0) Debug.LogWarning("Zero fitness!");
		if (resultFitness < prevFitness) {
			Debug.LogWarning("Lower fitness than earlier! (earlier: " + prevFitness + ", now: " + resultFitness + ")");
		} else if (resultFitness != prevFitness) {
			highestFitness = resultFitness;
		}

		if (nResultFrames[bestResultIndex]==0) Debug.LogError("Included a skipped sample");
		
		prevFitness = resultFitness;
		if (!odeStateSaved) {
			Debug.LogError("Ode state not saved!");
		}
		if (numRunsLeft>0) {
			if (resultFitness==0) Debug.LogWarning("Zero fitness");
			UnityOde.setCurrentOdeContext(0);
			ODEUtils.restoreOdeStateCheckValue();
			StartSimulating();//restart
			return;
		}
		else {
			foreach(MotionGoal goal in goals) {
				if(!goal.active) continue;
				goal.displayErrorsPhase2(rig, results[bestResultIndex], nResultFrames[bestResultIndex]);
			}
		}
		
		// Reallocated when missing or when dim changed; the whole best row, outputs included, is
		// copied so StartSimulating can reseed from it.
		if(prevBestSample == null || prevBestSample.Length == 0 || prevBestSample.Length != dim) {
			prevBestSample = new float[dim];
			prevBestSampleKeyframes = nKeyFrames;
		}
		//keep optimizer ready for next frame
		Array.Copy(samples, resultIndex*dim, prevBestSample, 0, dim);
		// Passes nSamples * 50 / 100 to the sampler's prune, 10 for the default 20.
		opt.prune(nSamples*prunedSamplesPercentage/100);
		opt.landscapeUpdated();
		StoreSimulationResults(resultIndex);
	}
	
	/// <summary>
	/// Copies the chosen row's frames into the pending buffer, ends the search state, records
	/// original positions once, and may queue the next accuracy round. The pending frames are shown
	/// only through activatePendingResults.
	/// </summary>
	void StoreSimulationResults(int bestIdx) {
		MotionGoal.ResultFrame[] wantedResult = results[bestIdx];
		
		isResultsPending = true; //activate only when full display rounds finished
		int nPendingResults = numPendingDisplayedResults = nResultFrames[bestIdx];
		for(int i = 0; i < numPendingDisplayedResults; i++) {
			pendingDisplayedResults[i].copyFrom(wantedResult[i]);
		}	
		isResults = true;
		simulating = false;
		
		if (originalCharacterPosition==null) originalCharacterPosition = transform.position;
		if (origPlaybackRotations==null) {
			origPlaybackRotations = new Quaternion[rig.bones.Count];
			for(int i = 0; i < rig.bones.Count; ++i)
			{
				Rig.BoneData bone = rig.bones[i];
				if(bone.joint != null) {
					origPlaybackRotations[i] = bone.joint.transform.rotation;
				}
			}
		}
		pendingPlaybackStartIndex = 0;
		// In LoopOnly mode an active end-pose goal cuts the pending frames at its start frame:
		// start index 39 keeps 40 frames.
		if (playbackMode==PlaybackMode.LoopOnly) {
			foreach(MotionGoal goal in goals) {
				MotionGoalPoseNew poseMotionGoal = goal as MotionGoalPoseNew;
				if(poseMotionGoal==null || !poseMotionGoal.active) continue;
				int startInd = poseMotionGoal.selectedFrame;
				if (startInd<0) startInd = poseMotionGoal.getStartFrameIndex(nPendingResults, halfLoop);
				if(MotionGoalPoseNew.isEndPose(poseMotionGoal.mode)) {
					numPendingDisplayedResults = startInd + 1;
					if(numDisplayedResults >= nPendingResults)
						numDisplayedResults = nPendingResults - 1;
				}
			}
		}
		
		// A negative maxSimulationAccuracyLevel means no limit; while paused for screenshots the
		// next round waits for continueAfterScreenshots.
		if(maxSimulationAccuracyLevel < 0 || currentSimulationAccuracyLevel < maxSimulationAccuracyLevel) {
			//display one screenshot per round
			if (!pausedForScreenshot) {
				requestSimulation = true;
				currentSimulationAccuracyLevel++;
			}
		}

		// Captured once, at the first stored result; the front camera is expected whenever
		// playbackCamera is set.
		if (!cameraOriginalPos.HasValue && playbackCamera != null)
		{
			cameraOriginalPos = playbackCamera.transform.position;
			frontCameraOriginalPos = playbackFrontCamera.transform.position;
		}
	}

	/// <summary>
	/// Shows a guess without searching: writes the loaded or pose-based guess into row 0 of
	/// samples, then either sets up only the start (velocities or a point in the keyframes) or
	/// simulates it on the main thread and replays it like a result.
	/// </summary>
	public void PlaybackGuess(bool onlyStartingSituation = false, float showComputedTime = 0) {
		//init pose from optimizer
		rig.poseToMotorAngles(rig, ref currentPose);
		// Row 0 of samples is overwritten here, and the full simulation writes results[0].
		if (backgroundGuessSample!=null && backgroundGuessSample.Length!=0) {
			Debug.Log ("Displaying loaded guess");
			for (int i = 0; i < nInputs; i++) {
				samples[i] = backgroundGuessSample[i];
			}
		}
		else {
			Debug.Log("Displaying pose guess");
			//guess displayed but no file loaded, generate guess from pose
			PinnedArray<float> poseGuess = null;
			foreach(MotionGoal goal in goals) {
				MotionGoalPoseNew poseMotionGoal = goal as MotionGoalPoseNew;
				if(poseMotionGoal==null) continue;
				poseGuess = GenerateInitialGuessFromPoses(ref currentPose);
				break;
			}
			if (poseGuess==null) {
				Debug.LogError("No guess loaded");
				return;
			}
			for (int i = 0; i<nInputs; i++) {
				samples[i] = poseGuess[i];
			}
		}
		int poolIndex = manager.allocateThread();
		ThreadContext thr = threadContexts[poolIndex];
		UnityOde.setCurrentOdeContext(0);
		// findStartingVelocitiesFromSpline restores the saved state, so the current bodies are
		// saved first.
		UnityOde.saveOdeState();
		for(int k=0; k<currentPose.Length;k++) {
			thr.pose[k] = currentPose[k];
		}
		thr.sampleIdx = 0;
		if (onlyStartingSituation) {
			for (int i = 0; i < nInputs; i++) {
				thr.inputs[i] = samples[i];
			}
			for (int i = nInputs; i < dim; i++) {
				samples[i] = 0;	
			}
			// showComputedTime 0 estimates and logs starting velocities; a positive time places
			// the bones at that point of the keyframe sequence.
			if (showComputedTime == 0) {
				findStartingVelocitiesFromSpline(thr, true);
			} else {
				setRigToSplineTime (thr, showComputedTime);
			}
		}
		else {
			BeforeBackgroundAnimation();
			// Runs synchronously; it switches to this context's ODE context, which the restore
			// below then acts on.
			SimulateSampleThreaded(thr);
			ODEUtils.restoreOdeStateCheckValue();
			
			StoreSimulationResults(0);
			activatePendingResults();
			isResults = true;
		}
	}

	/// <summary>
	/// Starts a loop from zero translation with the loop count cleared and any pending result
	/// shown.
	/// </summary>
	void resetPlaybackLoop() {
		playbackTranslation = new Vector3();
		playbackLoopCounter = 0;
		activatePendingResults();
	}

	/// <summary>
	/// Forward x distance between two displayed frames. In leg mode each frame uses the smaller x
	/// of bones 4 and 7: 0.2 at the first frame and 1.0 at the second gives 0.8. Otherwise bone 0's
	/// x is compared.
	/// </summary>
	float getTranslationDifference(int fromFrame, int toFrame) {
		if (loopDistanceFromLegDistance) {
			float effectiveXFrom =  Mathf.Min (displayedResults[fromFrame].positions[4].x, displayedResults[fromFrame].positions[7].x);
			float effectiveXTo =  Mathf.Min (displayedResults[toFrame].positions[4].x, displayedResults[toFrame].positions[7].x);			
			return effectiveXTo - effectiveXFrom;
		} else {
			return displayedResults[toFrame].positions[0].x - displayedResults[fromFrame].positions[0].x;			
		}
	}

	/// <summary>
	/// Carries the finished loop's distance into playbackTranslation so the next loop starts where
	/// this one ended.
	/// </summary>
	void nextPlaybackLoop() {
		if (numDisplayedResults==0) return;
		if (numDisplayedResults<0) {
			Debug.LogError("Bad results");
			return;
		}
		playbackTranslation.x += getTranslationDifference(playbackStartIndex, numDisplayedResults - 1); 
	}

	/// <summary>
	/// Pending frames replace the displayed ones only when a result is pending and screenshots are
	/// not paused.
	/// </summary>
	void activatePendingResults() {
		if(isResultsPending && !pausedForScreenshot) {
			numDisplayedResults = numPendingDisplayedResults;
			for(int i=0; i<numDisplayedResults ;i++) {
				displayedResults[i].copyFrom(pendingDisplayedResults[i]);
			}
			playbackStartIndex = pendingPlaybackStartIndex;
			displayedSimulationAccuracyLevel = currentSimulationAccuracyLevel;
		}
	}

	/// <summary>
	/// The first call freezes replay at the loop start; each later call moves ahead a stepCount-th
	/// of the loop: 60 frames from 0 with stepCount 6 move 10 frames.
	/// </summary>
	public void showNextScreenshotFrame() {
		if (!pausedForScreenshot) {
			pausedForScreenshot = true;
			displayedResultsFrameIndex = playbackStartIndex;
		}
		else {
			displayedResultsFrameIndex += (numDisplayedResults - playbackStartIndex) / stepCount;
		}	
	}

	/// <summary>
	/// Ends screenshot mode, shows pending results and asks Update for the next accuracy round.
	/// </summary>
	public void continueAfterScreenshots() {
		pausedForScreenshot = false;
		activatePendingResults();
		requestSimulation = true;
		currentSimulationAccuracyLevel++;
	}
	
	/// <summary>
	/// Shows one frame of the displayed result: advances the index, handles loop ends by playback
	/// style, places ODE bodies at the frame to read joint angles, blends and mirrors them, sets
	/// the root transform, applies the pose, moves the cameras and restores ODE state.
	/// </summary>
	void RunResults()
	{
		//acquire a new result or take from cyclic buffer
		if (!pausedForScreenshot) {
			if (slowMotionPlaybackFactor!=0) {
				runFrameCounter++;
				if (runFrameCounter >= slowMotionPlaybackFactor) {
					runFrameCounter = 0;
					displayedResultsFrameIndex++;
				}
				else {
					return; //skip duplicate frame
				}
			}
			else {
				displayedResultsFrameIndex++;
			}
		}
		// Frames from playbackStartIndex to numDisplayedResults - 2 are shown before wrapping;
		// with none displayed yet, pending results are loaded.
		if(displayedResultsFrameIndex >= numDisplayedResults - 1) {
			playbackLoopCounter++;
			if(numDisplayedResults == 0) {
				activatePendingResults(); //just loaded now
			} else {
				// With mirroredPlayback, every other loop plays the mirrored pose.
				if(mirroredPlayback) {//mirroring ok, but if start and end are mirrored, there is a glitch
					playbackLoopMirrored = !playbackLoopMirrored;
				}
				// PlayAndReturn and StayStill restart from zero translation each loop,
				// PlayTwiceAndReturn after two loops, and KeepMotion keeps moving forward and
				// takes new results at each loop end.
				switch(motionPlaybackStyle) {
				case MotionPlaybackStyle.PlayAndReturn:
					resetPlaybackLoop();
					break;
				case MotionPlaybackStyle.PlayTwiceAndReturn:
					if(playbackLoopCounter >= 2) {
						resetPlaybackLoop();
					} else {
						nextPlaybackLoop ();
					}
					break;
				case MotionPlaybackStyle.KeepMotion:
					nextPlaybackLoop();
					activatePendingResults();
					
					break;
				case MotionPlaybackStyle.StayStill:
					resetPlaybackLoop();
					break;
				default:
					Debug.LogError("Unknown motion playback style: " + motionPlaybackStyle);
					break;
				}
			}
			displayedResultsFrameIndex = playbackStartIndex;
		}
		
		MotionGoal.ResultFrame actualFrame = displayedResults[displayedResultsFrameIndex];
		
		Vector3 playbackTranslationUsed = playbackTranslation;
		Vector3 playbackTranslationIncrease = new Vector3(getTranslationDifference(playbackStartIndex, displayedResultsFrameIndex), 0, 0);
		// StayStill subtracts the distance covered so far in this loop, cancelling the forward
		// motion.
		if(motionPlaybackStyle == MotionPlaybackStyle.StayStill) {
			playbackTranslationUsed = playbackTranslation - playbackTranslationIncrease;
		}
		
		float iterationLerpVal = 0;
		// Blending starts playbackTransitionSmoothing frames before the end: with 4 and 50 frames,
		// frame 47 has 3 left and weight 1 - 3/5 = 0.4.
		if(numDisplayedResults - displayedResultsFrameIndex < playbackTransitionSmoothing && numDisplayedResults > 0) {
			iterationLerpVal = 1 - (float)(numDisplayedResults - displayedResultsFrameIndex) / (playbackTransitionSmoothing  + 1);
		}
		
		//update current rig based on numbers
		if(defaultBodyDirections == null) {
			// Built once, on the first replayed frame, from the current bodies and joints.
			defaultBodyDirections = new Vector3[rig.bones.Count];
			defaultJointDirections = new Quaternion[defaultBodyDirections.Length];
			for(int it = 0; it < rig.bones.Count; ++it)
			{
				Rig.BoneData bone = rig.bones[it];
				OdeBody b = bone.rb;
				defaultBodyDirections[it] = b.transform.TransformDirection(b.LocalOffset).normalized;
				if(bone.joint != null) {
					defaultJointDirections[it] = bone.joint.transform.rotation;
				}
			}
		}
		Vector3 playbackTranslationDelta = Vector3.zero;
		// Bodies go to the frame's stored positions plus the loop translation so poseToMotorAngles
		// can read joint angles from them.
		UnityOde.setCurrentOdeContext(0);
		ODEUtils.restoreOdeStateCheckValue();
		for(int i = 0; i < rig.bones.Count; ++i)
		{
			Rig.BoneData bone = rig.bones[i];
			OdeBody b = bone.rb;
			b.position = actualFrame.positions[i] + playbackTranslationUsed;
			b.rotation = actualFrame.rotations[i];
		}
		// poseResult is currentPose itself until mirroring swaps the reference, so the angles read
		// here land in currentPose.
		float[] poseResult = currentPose;
		rig.poseToMotorAngles(rig, ref poseResult);
		
		MotionGoal.ResultFrame prevActualFrame = null;
		// Frame 0 is placed ahead by the distance covered so far in this loop, its angles read and
		// mirrored, and the current angles lerped toward them by iterationLerpVal.
		if(iterationLerpVal > 0) {
			prevActualFrame = displayedResults[0];
			
			float[] previousPose = new float[poseResult.Length];
			ODEUtils.restoreOdeStateCheckValue();
			for(int i = 0; i < rig.bones.Count; ++i)
			{
				Rig.BoneData bone = rig.bones[i];
				OdeBody b = bone.rb;
				b.position = prevActualFrame.positions[i] + playbackTranslationIncrease + playbackTranslationUsed;
				b.rotation = prevActualFrame.rotations[i];
			}
			rig.poseToMotorAngles(rig, ref previousPose);
			float[] prevPoseMirrored = new float[previousPose.Length];
			rig.getMirroredAngles(previousPose, ref prevPoseMirrored);
			for(int i = 0; i < poseResult.Length; ++i) {
				poseResult[i] = Mathf.Lerp(poseResult[i], prevPoseMirrored[i], iterationLerpVal);
			}
		}
		
		if(playbackLoopMirrored) {
			float[] mirroredPose = new float[poseResult.Length];
			rig.getMirroredAngles(poseResult, ref  mirroredPose);
			poseResult = mirroredPose;
		}
		
		// Only bone 0's transform is written here, from the frame (blended toward frame 0 when
		// smoothing) plus the loop translation; the other bones get their pose through
		// motorAnglesToPose below.
		for(int i = 0; i < 1; ++i)
		{
			Rig.BoneData bone = rig.bones[i];
			OdeBody b = bone.rb;
			Vector3 interpolatedPosition = actualFrame.positions[i];
			Quaternion interpolatedRotation = actualFrame.rotations[i];
			if(prevActualFrame != null) {
				interpolatedPosition = Vector3.Lerp(interpolatedPosition, prevActualFrame.positions[i] + playbackTranslationIncrease, iterationLerpVal);
				interpolatedRotation = Quaternion.Lerp(interpolatedRotation, prevActualFrame.rotations[i], iterationLerpVal);
			}
			interpolatedPosition += playbackTranslationUsed;
			
			Vector3 realBodyPosition;
			Quaternion realBodyRotation;
			b.physicsToControlledTransform(interpolatedPosition, interpolatedRotation, out realBodyPosition, out realBodyRotation);
			b.transform.rotation = realBodyRotation;
			b.transform.position = realBodyPosition;
		}
		
		rig.motorAnglesToPose(poseResult, true);
		playbackTranslation += playbackTranslationDelta;
		playbackTranslationUsed += playbackTranslationDelta;
		
		
		//move the camera
		if (playbackCamera!=null)
		{
			Vector3 cameraTargetPos;
			if (cameraOriginalPos!=null)
			{
				// The camera follows the loop translation and the distance covered in the loop,
				// shifted 0.7 in x, plus the root's height change since frame 0.
				cameraTargetPos = playbackTranslationIncrease + playbackTranslationUsed + 5 * playbackTranslationDelta;
				cameraTargetPos.x += 0.7f; // center root better
				cameraTargetPos.y += displayedResults[displayedResultsFrameIndex].positions[0].y - displayedResults[0].positions[0].y;
				setPlaybackCameraPosition(playbackCamera, cameraOriginalPos.Value + cameraTargetPos);
				setPlaybackCameraPosition(playbackFrontCamera, frontCameraOriginalPos.Value + cameraTargetPos);
			}
		}
		
		if (playbackStopper != null)
		{
			// Once replay passes within 3 units of the stopper in x, translation and cameras jump
			// back.
			if (playbackTranslation.x >= playbackStopper.position.x - 3)
			{
				resetPlaybackTranslation();
			}
		}
		if(bodyRootNewPos != null) {
			Debug.Log("Body pos: " + bodyRootNewPos.Value + ", " + displayedResultsFrameIndex);
			rig.bones[0].rb.transform.position = bodyRootNewPos.Value;
		}
		// Puts ODE back to the saved state after the bodies were moved for reading.
		ODEUtils.restoreOdeStateCheckValue();
	}	

	/// <summary>
	/// Moves a share of the way each frame that grows with squared distance: 2 units away at 0.02 s
	/// per frame moves 0.02 * 4 = 8 %, capped at 1. The camera needs an EditorCameraControls
	/// component, whose target is cleared.
	/// </summary>
	void setPlaybackCameraPosition(Camera camera, Vector3 targetCameraPos) {
		camera.GetComponent<EditorCameraControls>().target = null;
		Vector3 startCameraPos = camera.transform.position;
		float diffDistSqrMul = (targetCameraPos - startCameraPos).sqrMagnitude;
		camera.transform.position = Vector3.Lerp(startCameraPos, targetCameraPos, Mathf.Min(Time.deltaTime*diffDistSqrMul, 1));
	}
	
	/// <summary>
	/// Needs both playback cameras and the positions StoreSimulationResults captures at the first
	/// result.
	/// </summary>
	public void resetPlaybackTranslation()
	{
		playbackTranslation = Vector3.zero;
		playbackCamera.transform.position = cameraOriginalPos.Value;
		playbackFrontCamera.transform.position = frontCameraOriginalPos.Value;
	}
	

	/// <summary>
	/// True when any contact in the frame lists this bone's body as either body.
	/// </summary>
	bool isFrameContact(MotionGoal.ResultFrame frame, Rig.BoneData boneData)
	{
		int bodyId = boneData.rb.BodyId;
		foreach(MotionGoal.ResultFrame.Contact contact in frame.contacts) {
			if(contact.bodyId1 == bodyId || contact.bodyId2 == bodyId) return true;
		}
		return false;
	}

	/// <summary>
	/// Setters mark the duration bounds stale; StartSimulating applies them through
	/// updateLoopTargetTimes.
	/// </summary>
	public float minLoopTimeS
	{
		get { return minTimeS; }
		set 
		{ 
			if(minTimeS == value) return;
			minTimeS = value;
			timesChanged = true;
		}
	}
	public float maxLoopTimeS
	{
		get { return maxTimeS; }
		set 
		{ 
			if(maxTimeS == value) return;
			maxTimeS = value; 
			timesChanged = true;
		}
	}
	bool timesChanged = false;
	/// <summary>
	/// Rewrites only each keyframe's duration bounds, then reinitializes the sampler and marks the
	/// layout changed so the last best row reseeds it: 1 to 4 s over 7 keyframes gives about 0.143
	/// to 0.571 s per keyframe.
	/// </summary>
	void updateLoopTargetTimes()
	{
		if(!timesChanged) return;
		timesChanged = false;
		for(int j = 0; j < nKeyFrames; j++) {
			//min and max values for key frame lengths
			minValues[j*nValuesPerFrame+nPoseParams+nExtraParams] = minTimeS / nKeyFrames; 
			maxValues[j*nValuesPerFrame+nPoseParams+nExtraParams] = maxTimeS / nKeyFrames;
		}
		opt.init(nInputs, nOutputs, minValues, maxValues);
		optimizerInvalidated = true;
	}

	/// <summary>
	/// Setting it changes ODE world gravity at once: 9.81 downward in y, or none.
	/// </summary>
	public bool gravity {
		get {
			return gravityVal;
		}
		set {
			gravityVal = value;
			if(value) {
				UnityOde.odeWorldSetGravity(0f, -9.81f, 0f);
			} else {
				UnityOde.odeWorldSetGravity(0f, 0f, 0f);
			}
		}
	}

	/// <summary>
	/// Places bones at the pose the keyframes reach after calculatedTime: targets are advanced,
	/// each bone is set at its offset from the pelvis body computed by getBoneRelativePosition,
	/// then the row's inputs are reloaded and the pose read back from the bodies.
	/// </summary>
	void setRigToSplineTime(ThreadContext threadContext, float calculatedTime)
	{
		if (calculatedTime > 0) {
			AdvanceSample(calculatedTime, ref threadContext.inputs, 0, ref threadContext.pose, threadContext);
		}
		Vector3 rootPosition = Vector3.zero;
		for(int i = 0; i < rig.bones.Count; ++i)
		{
			Rig.BoneData bone = rig.bones[i];
			// The last bone whose body name contains Pelvis supplies the root; with none, the
			// origin is used.
			if (bone.rb.name.Contains("Pelvis")) {
				rootPosition = bone.rb.position;
				Debug.Log("Found root pos: " + rootPosition);
			}
		}
		for(int i = 0; i < rig.bones.Count; ++i)
		{
			Rig.BoneData bone = rig.bones[i];
			Vector3 bonePosition = getBoneRelativePosition(ref threadContext.pose, bone);
			bonePosition += rootPosition;
			Debug.Log("Move " + bone.rb.name + " from " + bone.rb.position + " to " + bonePosition + ", root: " + rootPosition);
			bone.rb.position = bonePosition;
		}
		int sampleBaseIdx = threadContext.sampleIdx * dim;
		for(int j = 0; j < nInputs; j++) {
			threadContext.inputs[j] = samples[sampleBaseIdx + j];
		}
		//make sure the output params are zero
		for(int j = nInputs; j < dim; j++) {
			samples[sampleBaseIdx + j] = 0;
		}
		rig.poseToMotorAngles(rig, ref threadContext.pose);
	}

	//position of the bone relative to the root, walking up the hierarchy
	Vector3 getBoneRelativePosition(ref float[] targetPose, Rig.BoneData boneData)
	{
		// Builds the bone's position by walking up to the root: at each bone, the position so far
		// plus the pending offset is rotated by the bone's default rotation times its joint
		// rotation from targetPose, and the next offset is its joint position lengthened by its
		// thickness. Recorded intermediate transforms between a bone and its parent are walked in
		// between.
		Vector3 position = Vector3.zero;
		Vector3 offset = Vector3.zero;
		bool isFirstBone = true;
		Rig.BoneData parent = boneData.parent;
		int hierarchyIdx = -1;
		Vector3 hingeAxis = Vector3.zero;
		while(true) {
			if (hierarchyIdx >= 0) {
				//walk through the intermediate transforms between the bone and its parent
				position = boneData.localRotationHierarchyToParent[hierarchyIdx] * position;
				offset = boneData.localPositionHierarchyToParent[hierarchyIdx];
				hierarchyIdx++;
				if (hierarchyIdx >= boneData.localPositionHierarchyToParent.Length) {
					boneData = parent;
					parent = null;
					hierarchyIdx = -1;
				}
				continue;
			}
			Quaternion jointRotation = Quaternion.identity;
			int poseIdx = 0;
			// A bone's pose values start after the freedoms of earlier motored bones: freedoms 3,
			// 1, 2 put the third bone at index 4. Bones not in motoredBones keep the identity
			// rotation.
			for(int i = 0; i < motoredBones.Count; ++i)
			{
				Rig.BoneData motoredBone = motoredBones[i];
				if (motoredBone == boneData) {
					switch (boneData.numFreedoms) {
					case 0:
						continue;
					case 1:
						UnityOde.odeJointGetHingeAxis(motoredBone.joint.JointId, out hingeAxis.x, out hingeAxis.y, out hingeAxis.z);
						jointRotation = Quaternion.AngleAxis(targetPose[poseIdx], hingeAxis);
						break;
					case 2:
						jointRotation = Quaternion.Euler(new Vector3(targetPose[poseIdx], targetPose[poseIdx + 1], 0));
						break;
					case 3:
						jointRotation = Quaternion.Euler(new Vector3(targetPose[poseIdx], targetPose[poseIdx + 1], targetPose[poseIdx + 2]));
						break;
					default:
						Debug.LogError("Unknown number for freedoms: " + boneData.numFreedoms);
						return Vector3.zero;
					}
					break;
				}
				poseIdx += motoredBone.numFreedoms;
			}
			position += offset;
			position = boneData.defaultRotation * jointRotation * position;
			offset = boneData.defaultJointLocalPosition;
			// The offset is lengthened along its own direction by the bone's thickness; the
			// starting bone uses half of it.
			offset += offset.normalized * boneData.thickness;
			if (isFirstBone) {
				offset *= 0.5f;
				isFirstBone = false;
			}
			parent = boneData.parent;
			if (parent == null) break;
			if (boneData.transformHierarchyToParent != null) {
				hierarchyIdx = 0;
			} else {
				boneData = parent;
			}
		}
		return position;
	}

	/// <summary>
	/// Total simulated time of a row: its keyframe durations summed, e.g. 7 * 0.3 = 2.1 s.
	/// </summary>
	float computeSampleLength(int idx)
	{
		float length = 0;
		for(int j = 0; j < nKeyFrames; j++) {
			length += samples[idx * dim + j * nValuesPerFrame + nPoseParams + nExtraParams];
		}
		return length;
	}

	float computeKeyframeLength(int idx, int keyframe)
	{
		return samples[idx * dim + keyframe * nValuesPerFrame + nPoseParams + nExtraParams];
	}

	//longest samples first
	void sortSamples(int firstIdx, int lastIdx)
	{
		// Fills the list with rows firstIdx..lastIdx and orders them by total duration, longest
		// first; lastIdx below firstIdx leaves it empty.
		sortedSampleIndices.Clear();
		for(int i = firstIdx; i <= lastIdx; ++i) {
			sortedSampleIndices.Add(i);
		}
		sortedSampleIndices.Sort((idx1, idx2) => computeSampleLength(idx2).CompareTo(computeSampleLength(idx1)));
	}

	/// <summary>
	/// Records the current rig as frame 0 of results[0] and runs goal displays on that one frame
	/// with goal debug on, overwriting that frame.
	/// </summary>
	public void testGoals(bool phase1)
	{
		foreach(MotionGoal goal in goals) {
			goal.updateTargets(rig);
		}
		MotionGoal.ResultFrame[] testResults = results[0];
		MotionGoal.ResultFrame frame = testResults[0];
		frame.readGlobalState(rig);
		frame.time = timeStep;
		for(int i = 0; i < rig.bones.Count; ++i)
		{
			Rig.BoneData bone = rig.bones[i];
			frame.readFrom(bone, i, true);
		}
		if (phase1) {
			foreach(MotionGoal goal in goals) {
				if(!goal.active) continue;
				goal.debug = true;
				goal.displayErrorsPhase1(rig, testResults, 1);
			}
		}
		foreach(MotionGoal goal in goals) {
			if(!goal.active) continue;
			goal.displayErrorsPhase2(rig, testResults, 1);
			goal.debug = false;
		}
	}

	/// <summary>
	/// Fitness is the product over goals of (1 - fitnessBias) * fitness + fitnessBias: bias 0.2 and
	/// fitness 0.5 give 0.6, two such goals 0.36. With a MotionGoalCombiner its value replaces the
	/// product. Goal outputs fill the row's output columns in goal order.
	/// </summary>
	double evaluateSample(int sampleIdx)
	{
		double fitness = 1;
		if (nResultFrames[sampleIdx] == 0) {
			fitness = 0;
		} else {
			int outputIdx = 0;
			foreach(MotionGoal goal in goals) {
				bool visualize = goal.visualize;
				goal.visualizationColor = Color.white;
				goal.updateOutputs(rig, results[sampleIdx], nResultFrames[sampleIdx]);
				for(int j = 0; j < goal.nTargets; j++) {
					samples[sampleIdx * dim + nInputs + outputIdx] = goal.outputVariables[j];
					outputIdx++;
				}
				goal.visualize = visualize;
				if (goalCombiner == null) {
					fitness *= (1.0 - goal.fitnessBias) * goal.fitness + goal.fitnessBias;
				}
			}
			if (goalCombiner != null) {
				fitness = goalCombiner.getCombinedFitness();
			}
		}
		return fitness;
	}

	/// <summary>
	/// Appends a row with every input clamped to its bounds: a duration of 0.9 with bounds [0,
	/// 0.571] becomes 0.571.
	/// </summary>
	void addSampleToSimulateAndEvaluate(float[] sampleInputs)
	{
		for(int i = 0; i < nInputs; i++) {
			samples[generatedSampleIdx * dim + i] = Math.Min(maxValues[i], Math.Max(minValues[i], sampleInputs[i]));
		}
		generatedSampleIdx++;
	}

	/// <summary>
	/// Checks determinism: re-simulates the best row in thread context 0 and compares fitness, then
	/// steps one timeStep twice from the same restored start and logs any bone whose position,
	/// rotation or velocities differ.
	/// </summary>
	void debugCheckCausality()
	{
		ThreadContext ctx = threadContexts[0];
		ctx.sampleIdx = resultIndex;
		SimulateSampleThreaded(ctx);
		double fitness = evaluateSample(resultIndex);
		if (fitness != resultFitness) {
			Debug.LogWarning(string.Format("Causality check failed: re-simulated best fitness {0} does not match the original {1}!", fitness, resultFitness));
		}
		UnityOde.setCurrentOdeContext(0);
		ODEUtils.restoreOdeStateCheckValue();
		getCurrentParamsFromCharacter(ref currentPose);
		float[] sample = new float[dim];
		for(int i = 0; i < dim; i++) {
			sample[i] = samples[resultIndex * dim + i];
		}
		AdvanceSample(timeStep, ref sample, 0, ref currentPose, threadContexts[0]);
		AdvanceOde(timeStep, ref currentPose, true);
		List<Vector3> positions = new List<Vector3>();
		List<Quaternion> rotations = new List<Quaternion>();
		List<Vector3> velocities = new List<Vector3>();
		List<Vector3> angularVelocities = new List<Vector3>();
		for(int i = 0; i < motoredBones.Count; ++i) {
			positions.Add(motoredBones[i].rb.position);
			rotations.Add(motoredBones[i].rb.rotation);
			velocities.Add(motoredBones[i].rb.velocity);
			angularVelocities.Add(motoredBones[i].rb.angularVelocity);
		}
		ODEUtils.restoreOdeStateCheckValue();
		getCurrentParamsFromCharacter(ref currentPose);
		for(int i = 0; i < dim; i++) {
			sample[i] = samples[resultIndex * dim + i];
		}
		AdvanceSample(timeStep, ref sample, 0, ref currentPose, threadContexts[0]);
		AdvanceOde(timeStep, ref currentPose, true);
		for(int i = 0; i < motoredBones.Count; ++i) {
			OdeBody body = motoredBones[i].rb;
			string boneName = motoredBones[i].controlTransform.name;
			if (positions[i] != body.position) {
				Debug.LogError("Bone " + boneName + " position simulation not causal! First: " + positions[i].ToString() + ", second: " + body.position.ToString() + ", error: " + (positions[i] - body.position).magnitude.ToString());
			}
			if (rotations[i] != body.rotation) {
				Debug.LogError("Bone " + boneName + " rotation simulation not causal! First: " + rotations[i].ToString() + ", second: " + body.rotation.ToString() + ", error: " + Quaternion.Angle(rotations[i], body.rotation).ToString());
			}
			if (velocities[i] != body.velocity) {
				Debug.LogError("Bone " + boneName + " velocity simulation not causal! First: " + velocities[i] + ", second: " + body.velocity + ", error: " + (velocities[i] - body.velocity).magnitude);
			}
			if (angularVelocities[i] != body.angularVelocity) {
				Debug.LogError("Bone " + boneName + " angular velocity simulation not causal! First: " + angularVelocities[i] + ", second: " + body.angularVelocity + ", error: " + (angularVelocities[i] - body.angularVelocity).magnitude);
			}
		}
	}

	/// <summary>
	/// Fills the pose freedoms from the character, then the values from index GetRigNumFreedoms
	/// onward from the rig's per-category force limits.
	/// </summary>
	void getCurrentParamsFromCharacter(ref float[] currentPose)
	{
		rig.getCurrentSteppedPoseFromCharacter(ref currentPose);
		rig.getCurrentFMaxForEachCategory(ref currentPose, rig.GetRigNumFreedoms());
	}

	public bool gravityVal = true;
	/// <summary>
	/// Captured each round in StartSimulating, in bonesToDefault order.
	/// </summary>
	public Quaternion[] bonesToDefaultRotations;
	/// <summary>
	/// Looked up on this object in initialize; when present, evaluateSample uses its combined
	/// fitness instead of the per-goal product.
	/// </summary>
	public MotionGoalCombiner goalCombiner;
	/// <summary>
	/// One row of inputs, sized dim in initKeyframes, used to stage guesses and sampler draws.
	/// </summary>
	float[] tempSampleBuffer;

	//capture current configuration somehow to avoid repetitive run
	bool optimizerInvalidated = false;

	Quaternion rootDefaultRotation;
	/// <summary>
	/// Per-worker scratch state, one instance per pool slot, reused across jobs.
	/// </summary>
	class ThreadContext {
		public int sampleIdx;
		public int threadIdx;
		/// <summary>
		/// Fixed capacities: nInputs must not exceed 400, and the pose length (freedoms plus 4)
		/// must not exceed 100.
		/// </summary>
		public float[] inputs = new float[400];
		//preallocate and cache buffers
		public float[] pose = new float[100];
		public PinnedArray<float> dimredIn = new PinnedArray<float>(20);
		public PinnedArray<float> dimredOut = new PinnedArray<float>(100);
		//cache for arbitrary per-thread optimization variables that are preserved with the same context.
		//see "findStartingVelocitiesFromSpline"
		public Dictionary<string, System.Object> cachedObjects = new Dictionary<string, System.Object>();
 	}

	/// <summary>
	/// Set by the maxForce setter; StartSimulating rebuilds the keyframes while it is set.
	/// </summary>
	public bool keyframesInvalidated = false;

	[HideInInspector]
	public Vector3 playbackTranslation = Vector3.zero;
	Vector3? originalCharacterPosition = null;

	int playbackLoopCounter = 0;
	Quaternion[] origPlaybackRotations;

	/// <summary>
	/// While set, replay holds its frame, pending results are not shown and no new round is queued.
	/// </summary>
	bool pausedForScreenshot = false;

	/// <summary>
	/// 0 replays or steps on every fixed update; N above 0 acts on every N-th.
	/// </summary>
	public int slowMotionPlaybackFactor;
	int runFrameCounter = 0;
	/// <summary>
	/// Rounds after resetGuessRounds that seed loaded or pose guesses.
	/// </summary>
	public int initialGuessRounds;
	int initialGuessRoundsLeft = 0;

	/// <summary>
	/// Allows pose-goal guesses when no loaded guess sample exists.
	/// </summary>
	public bool poseInitialGuesses = false;
	
	Vector3[] defaultBodyDirections;
	Quaternion[] defaultJointDirections;
	
	/// <summary>
	/// Toggled at each loop end when mirroredPlayback is on.
	/// </summary>
	bool playbackLoopMirrored;
	Vector3? bodyRootNewPos = null;
	public Transform playbackStopper;

	public enum MotionPlaybackStyle {
		PlayAndReturn = 0,
		PlayTwiceAndReturn = 1,
		KeepMotion = 2,
		StayStill = 3
	}

	/// <summary>
	/// LoopOnly lets an active end-pose goal shorten the stored loop in StoreSimulationResults.
	/// </summary>
	public enum PlaybackMode {
		LoopOnly = 0,
		FullAnimation = 1
	}
}
