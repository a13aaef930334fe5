/*
 * Drives a physically simulated character by planning its motion again at every physics step. Each
 * FixedUpdate samples many candidate control plans, simulates each one on worker threads from the
 * same saved ODE state, scores them with the enabled MotionGoal components and plays one step of
 * the best plan. A plan is a flat float vector of keyframes, each holding pose targets (raw joint
 * angles or reduced coordinates), optional force limits and a duration; one TCB spline per freedom
 * interpolates toward the next two keyframes and feeds the joint motors. Candidates come from a
 * RandomForestSampler, from the previous best plan advanced by one step, from a balancing pose and
 * from nearest neighbours in a FLANN database, and good results can be stored as training data.
 * The rollouts started in one FixedUpdate are collected at the start of the next, and each worker
 * simulates in its own ODE context.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RennoVex;
using System.Linq;
using System;

public class MotionOptimizer : MonoBehaviour
{
    /// <summary>
    /// Capacity of the samples, results and nResultFrames buffers; nSamples plus all extra initial
    /// guesses of one frame must fit below it.
    /// </summary>
    private const int maxSamples = 1000;
    /// <summary>
    /// Frames preallocated per sample; a rollout records up to about maxTimeS / timeStep frames
    /// plus two carried-over frames, roughly 102 with the defaults of 4 s and 0.04 s.
    /// </summary>
    private const int maxFrames = 300;
    [HideInInspector]
    public MotionOptimizerBetweenFramesHandler betweenFrames;
    /// <summary>
    /// When set, samples are scored all at once in FixedUpdate through evaluateAllSamples instead
    /// of by each worker right after its simulation.
    /// </summary>
    private bool batchEvaluation;
    public Transform targetCharacter;
    public double fitnessThreshold;
    /// <summary>
    /// Counts consecutive frames in which the best fitness stayed below fitnessThreshold and the
    /// state was kept; once it reaches maxReSimulatedFrames the best plan is played anyway.
    /// </summary>
    private int reSimulatedFramesCounter;
    private int nInputs;
    private int nOutputs;
    private int dim;
    private int nFull;
    private int nPoseParams;
    private int nExtraParams;
    private int nValuesPerFrame;
    public float fakeBalanceTorque;
    private MotionGoalCombiner goalCombiner;
    private bool useGoalCombiner;
    private PinnedArray<float> minValues;
    private PinnedArray<float> maxValues;
    private PinnedArray<float> minMotorAngles;
    private PinnedArray<float> maxMotorAngles;
    private PinnedArray<float> targetOutputs;
    private PinnedArray<float> targetOutputStdevs;
    private PinnedArray<float> storedInputs;
    private PinnedArray<float> storedOutputs;
    /// <summary>
    /// Sample i lives at samples[i*dim]: nInputs plan values followed by nOutputs goal outputs.
    /// </summary>
    private float[] samples;
    private int nThreads;
    private int nContexts;
    private float[] currentPose;
    public bool constrainTo2d;
    public bool useOldBestGuess;
    /// <summary>
    /// Number of displayed steps since start or Restart; when nonzero, rollouts begin with two
    /// carried-over frames.
    /// </summary>
    private int nFramesSimulated;
    private FeatureExtractor featureExtractor;
    private int nFeatures;
    private int nReducedFeature;
    private bool initialized;
    /// <summary>
    /// Best fitness of the current round and the index of its sample; Optimize resets them and
    /// workers update them under optimizerLock.
    /// </summary>
    private double resultFitness;
    private int resultIndex;
    private DimensionReduction dimred;
    public MachineLearning ml;
    [HideInInspector]
    public bool isMLTraining;
    private DimensionReduction dimredFeature;
    public float targetContactSoftCFM;
    /// <summary>
    /// Committed simulation time, which saveState copies from context 0.
    /// </summary>
    private float simulationTime;
    private ThreadContext[] threadContexts;
    private WorkerThreadManager manager;
    /// <summary>
    /// Temporary force cap and the simulation time at which it ends, set by setTemporaryFmaxLimit.
    /// </summary>
    private float fmaxLimitEndTime;
    private float tempFmaxLimit;

    public Rig rig = new Rig();
	public MotionGoal[] goals
	{
		get;protected set;
	}
	/// <summary>
	/// Exponent that evaluateSample applies to every fitness.
	/// </summary>
	public double fitnessPow = 0.25;
    public double greedyFitnessThreshold = 1e-05;
    public int maxReSimulatedFrames = 10;
    public int nKeyFrames = 7;
    public float velSmoothing = 0.1f;
    /// <summary>
    /// opt proposes plans through getSample and receives scored samples through putSample; it is
    /// called only under optimizerLock or on the main thread while workers are idle.
    /// </summary>
    private RandomForestSampler opt = new RandomForestSampler();
    public bool useLocalOptimizeStep = true;
    private List<Rig.BoneData> motoredBones = new List<Rig.BoneData>();
    public int nSamples = 20;
    public int greedySamplePercentage = 20;
    public int prunedSamplesPercentage = 20;
    private int randomInitPercentage = 20;
    private List<MotionGoal.ResultFrame[]> results = new List<MotionGoal.ResultFrame[]>();
    /// <summary>
    /// States before and after the last displayed step, written by DisplayOneSimulationStep.
    /// </summary>
    private MotionGoal.ResultFrame[] oldResults = new MotionGoal.ResultFrame[2];
    /// <summary>
    /// Number of recorded frames per sample; 0 marks a rollout that broke the simulation.
    /// </summary>
    private int[] nResultFrames = new int[maxSamples];
    public float timeStep = 0.04f;
    public float maxTargetVel = 180f;
    public bool paused = true;
    public bool physicsPaused = true;
    public float maxTimeS = 4f;
    public float minTimeS = 0.5f;
    public float chestThicknessMul = 1f;
    public float armsThicknessMul = 1f;
    public float neckThicknessMul = 1f;
    public bool optimizeFmax = true;
    public int nMachineLearningGuesses = 3;
    public bool useBalancingGuess = true;
    public double predictedSampleFitnessMultiplier = 1.0;
    private MachineLearningWrapper.TrainingSet trainingSet = new MachineLearningWrapper.TrainingSet();
    public string databaseName = "Database";
    public float maxForce = 10000f;
    public float minForce = 20f;
    /// <summary>
    /// Guards sample generation and claiming, scoring, opt, and resultIndex/resultFitness across
    /// workers.
    /// </summary>
    private object optimizerLock = new object();
    public int solvingNNeighbors = 50;
    public float solvingKernelWidth = 0.1f;
    public float solvingRegularization = 0.0001f;

	//exit
	void OnApplicationQuit()
	{
		// Workers step ODE in their own contexts, so they must finish before the library is shut
		// down.
		manager.waitAll();
		UnityOde.uninitOde();
    }
    // Use this for initialization
    void Awake()
    {
        rig.chestThicknessMul = chestThicknessMul;
        rig.armsThicknessMul = armsThicknessMul;
        rig.neckThicknessMul = neckThicknessMul;
        // Converted to radians for the rig; the default of 180 degrees per second becomes about
        // 3.14.
        rig.maxTargetVel = Mathf.Deg2Rad * maxTargetVel;
    }
    private void initOptimizer()
    {
        // Only logged; setup continues, and the per-keyframe duration bound below then falls back
        // to its 0.21 s floor.
        if (maxTimeS <= 0) {
            Debug.LogError("maxTimeS must be positive!");
        }
        // Only bones that have both a joint and a motor take part, and the order of this list
        // fixes the order of the motor angle limits below.
        motoredBones.Clear ();
        for (int i = 0; i < rig.bones.Count; i++) {
			if(rig.bones[i].joint!=null && rig.bones[i].motor!=null)
                motoredBones.Add(rig.bones[i]);
        }
        // nPoseParams is the width of the pose part of one keyframe: reduced coordinates when a
        // DimensionReduction is set, otherwise one value per rig freedom.
        if (dimred!=null)
        {
            nPoseParams = dimred.getNumReducedDimensions();
        }
        else
        {
            nPoseParams = rig.GetRigNumFreedoms();
        }
        if(dimredFeature!=null)
        {
            nReducedFeature = dimredFeature.getNumReducedDimensions();
        }
        else
        {
            nReducedFeature = rig.GetRigNumFreedoms();
        }
        // Four extra values per keyframe carry force limits, which AdvanceOde passes to
        // rig.setFMaxForEachCategory when optimizeFmax is on.
        if(optimizeFmax)
        {
            nExtraParams = 4;
        }else
        {
            nExtraParams = 0;
        }
        // Keyframe layout is [pose | extras | duration]; for example, 10 pose values with fmax on
        // give 15 values per keyframe, and 7 keyframes then give an nInputs of 105.
        nValuesPerFrame = nPoseParams + nExtraParams + 1;
        nInputs = nKeyFrames * nValuesPerFrame;
        nFull = rig.GetRigNumFreedoms();
        minValues = new PinnedArray<float>(nInputs);
        maxValues = new PinnedArray<float>(nInputs);
        minMotorAngles = new PinnedArray<float>(nFull);
        maxMotorAngles = new PinnedArray<float>(nFull);
        int j = 0;
        
		// j counts freedoms in bone order, taking one [lostop, histop] pair for each of a bone's
		// up to three axes.
		for (int i=0;i<motoredBones.Count;i++){
			Rig.BoneData bone = motoredBones[i];
			if(bone.numFreedoms>0){
            	OdeJointDefinition jointdef = bone.joint.def;
                minMotorAngles[j] = jointdef.lostop;
                maxMotorAngles[j] = jointdef.histop;
                j++;
			}
			if(bone.numFreedoms>1){
				OdeJointDefinition jointdef = bone.joint.def;
				minMotorAngles[j] = jointdef.lostop2;
				maxMotorAngles[j] = jointdef.histop2;
				j++;
			}
			if(bone.numFreedoms>2){
				OdeJointDefinition jointdef = bone.joint.def;
				minMotorAngles[j] = jointdef.lostop3;
				maxMotorAngles[j] = jointdef.histop3;
				j++;
			}
		}

        // The same bounds repeat for every keyframe; the optimizer samples inside
        // minValues/maxValues, and addSampleToSimulateAndEvaluate clamps to them.
        for (int i = 0; i < nKeyFrames; i++)
        {
            if (dimred == null)
            {
                // Without reduction the pose slot is as wide as nFull, so the joint stops are
                // copied straight in.
                Array.ConstrainedCopy(minMotorAngles.arr, 0, minValues.arr, i * nValuesPerFrame, nFull);
                Array.ConstrainedCopy(maxMotorAngles.arr, 0, maxValues.arr, i * nValuesPerFrame, nFull);
            }
            else
            {
                // Bounds of the reduced space come from the DimensionReduction and are fetched
                // again for each keyframe.
                PinnedArray<float> minDimred = new PinnedArray<float>(dimred.getNumReducedDimensions());
                PinnedArray<float> maxDimred = new PinnedArray<float>(dimred.getNumReducedDimensions());
                dimred.getReducedDimensionBounds(minDimred, maxDimred);
                for (int k = 0; k < nPoseParams; k++)
                {
                    minValues[i * nValuesPerFrame + k] = minDimred[k];
                    maxValues[i * nValuesPerFrame + k] = maxDimred[k];
                }
            }
            // Every force-limit value ranges from minForce to maxForce, which is 20 to 10000 by
            // default.
            for(int k = 0;k<nExtraParams;k++)
            {
                 minValues[i * nValuesPerFrame + nPoseParams+k] = minForce;
                 maxValues[i * nValuesPerFrame + nPoseParams+k] = maxForce;
            }

            // With maxTimeS 4 and 7 keyframes the upper duration bound is about 0.571 s, and never
            // below 0.21 s. The first keyframe may go down to 0 because its slot is the time left
            // until the current target is reached, which AdvanceSample counts down.
            float minTKey = 0.2f;
            float maxTKey = maxTimeS / nKeyFrames;
            maxTKey = Math.Max(maxTKey, minTKey + 0.01f);
            if (i == 0)
            {
                minValues[i * nValuesPerFrame + nPoseParams+nExtraParams] = 0f;
            }else{
                minValues[i * nValuesPerFrame + nPoseParams+nExtraParams] = minTKey;
            }
            maxValues[i * nValuesPerFrame + nPoseParams+nExtraParams] = maxTKey;
        }
        
        // One context per worker plus context 0 for the main thread; nContexts is set in
        // initialize, which must run before this.
        threadContexts = new ThreadContext[nContexts];
        for (int i = 0; i < nContexts; i++)
        {
            threadContexts[i] = new ThreadContext();
            threadContexts[i].threadIdx = i;
        }
        foreach (var context in threadContexts)
        {
            context.inputs = new float[nInputs];
            // One spline per full freedom, followed by one per extra value; in the reduced case
            // the pose is expanded to nFull values before stepping.
            context.controlParams = new RecursiveTCBSpline[nFull+nExtraParams];
            // Scratch buffer that AdvanceOde reuses, first for clamped motor targets and then for
            // fmax values.
            context.tempFloats = new float[Math.Max(nInputs,nFull)];
            for (int i = 0; i < context.controlParams.Length; i++)
            {
                context.controlParams[i] = new RecursiveTCBSpline();
            }
            for (int i = 0; i < nFull; i++)
            {
                context.controlParams[i].setCurrentValue(0f);
            }
            // Force-limit splines start at the first keyframe's upper bound, maxForce, so the
            // first frames run at full strength.
            for(int i = 0;i<nExtraParams;i++)
            {
                 context.controlParams[i+nFull].setCurrentValue(maxValues[i+nPoseParams]);
            }
            context.dimredFull = new PinnedArray<float>(nFull);
            context.dimredFull2 = new PinnedArray<float>(nFull);
            context.dimredReduced = new PinnedArray<float>(nPoseParams);
        }

        // Only enabled goals count; their order fixes the layout of the outputs inside each sample
        // and of targetOutputs.
        goals = targetCharacter.GetComponents<MotionGoal>().Where(g => g.enabled).ToArray();
        nOutputs = 0;
        foreach (var goal in goals)
        {
            goal.timeStep = timeStep;
            goal.Init(rig);
            if (goal.outputVariables != null)
                nOutputs += goal.outputVariables.Length;
        }
		featureExtractor = GetComponent<FeatureExtractor>();
		if (!featureExtractor) {
			Debug.LogException(new Exception("FeatureExtractor component missing"));
		}
		// The feature vector is the reduced or raw pose values plus the extractor's own features;
		// generateInitialGuesses rejects a database whose feature dimension differs.
		nFeatures = nReducedFeature + featureExtractor.GetFeatureNum();

        // Each stored sample is its inputs followed by the goal outputs.
        dim = nOutputs + nInputs;

        targetOutputs = new PinnedArray<float>(nOutputs);
        targetOutputStdevs = new PinnedArray<float>(nOutputs);

        opt.setSize(10, 2000);
        opt.init(nInputs, nOutputs,minValues,maxValues);
        samples = new float[maxSamples * dim];
        // Receives the character's current stepped pose for feature computation; sized for the
        // full freedoms plus the extras.
        currentPose = new float[nFull+nExtraParams];

        // Shared staging buffer for new samples, written only under optimizerLock or on the main
        // thread before workers start.
        tempSampleBuffer = new float[dim];

        Debug.Log("Initialized: poseParams: " + nPoseParams + " maxfreedom: " + motoredBones.Count*3 + ", valuesPerFrame: " + nValuesPerFrame +
                  ", keyFrames: " + nKeyFrames + ", in: " + nInputs + ", out: " + nOutputs + ", dim: " + dim);
        results.Clear();
        // Frames 0 and 1 of every later rollout are copied from these two.
        oldResults[0] = new MotionGoal.ResultFrame(rig.bones.Count, nFull);
        oldResults[1] = new MotionGoal.ResultFrame(rig.bones.Count, nFull);
		// All result frames are allocated up front, 1000 × 300 by default, so workers never
		// allocate them while simulating.
		for(int sampleIdx=0;sampleIdx<maxSamples;sampleIdx++){
			results.Add(new MotionGoal.ResultFrame[maxFrames]);
			for (int i = 0; i < maxFrames; i++)
			{
				results[sampleIdx][i] = new MotionGoal.ResultFrame(rig.bones.Count, nFull);
			}
		}
    }

    public void setTemporaryFmaxLimit(float fmaxLimit, float time)
    {
        // Measured in simulation time: AdvanceOde caps each force-limit value at fmaxLimit while a
        // context's simulationTime is below the end time, so rollouts see the cap as well.
        fmaxLimitEndTime = simulationTime + time;
        tempFmaxLimit = fmaxLimit;
    }

    public void setDimensionReduction(DimensionReduction dimred,DimensionReduction dimredFeature)
    {
        // Both reductions must be set before initOptimizer, which sizes the pose and feature
        // buffers from them and reallocates all buffers.
        this.dimred = dimred;
        this.dimredFeature = dimredFeature;
        initOptimizer();
        // dimred is dereferenced here, so this call needs a non-null pose reduction even though
        // initOptimizer accepts null.
        int fullDim = dimred.getNumFullDimensions();
        int riggedIdx = rig.GetRigNumFreedoms();
        if (fullDim != riggedIdx)
        {
            Debug.LogError("Dimension reduction n full dimensions (" + fullDim + ") and number of motored bones (" + riggedIdx + ") mismatch!");
        }
    }

    private void initML()
    {
        // An empty databaseName turns machine learning off entirely.
        if (!string.IsNullOrEmpty(databaseName))
        {
        // Turn off the loading text
        if (GameObject.Find ("LoadingText")) {
            GameObject.Find ("LoadingText").SetActive (false);
        }
            
            Debug.Log("Loading FLANN database '" + databaseName + "'");

            // In a built player the database is looked up relative to the data folder. The
            // prefixed path is stored back into databaseName, so the later save in
            // GatherTrainingData writes to the same place.
            if (!Application.isEditor) {
                databaseName = Application.dataPath + "/../machinelearningdata/" + databaseName;
            }


            // ml is assigned even when loading fails, so FixedUpdate, which calls this only while
            // ml is null, does not retry.
            ml = new MachineLearningFLANN ();
            if (ml.load(databaseName))
                Debug.Log(string.Format("Loaded FLANN database\nSize: {0}, Data dimension: {1}, nFeature dimension: {2}",
                                        ml.getDatabaseSize(), ml.getDataDim(), ml.getFeatureDim()));
            else
                Debug.LogWarning("Failed to load FLANN database.");
        }
    }

    public void GatherTrainingData(bool learn = true)
    {
        // Commits or discards the samples collected by TrainSample, then writes the whole database
        // back under databaseName.
        if (learn)
            trainingSet.Learn(ml);
        else
            trainingSet.Forget();

        if (!string.IsNullOrEmpty(databaseName))
        {
            Debug.Log("Saving FLANN database (size "+ml.getDatabaseSize()+") as '" + databaseName + "'");
            if (!ml.save(databaseName))
                Debug.LogError("Failed to save FLANN database. See flann.log for details.");
        }
    }

    private void TrainSample(ref float[] sample, ref float[] feature, float fitness)
    {
        // Only the nInputs plan values are kept; the goal outputs that follow them are dropped
        // from the training sample.
        float[] cloneSample = new float[nInputs];
        Array.Copy(sample, cloneSample, nInputs);
        trainingSet.AddTrainingSample(ref cloneSample, ref feature, fitness);
    }

    
    /// <summary>
    /// Static, so shared by every MotionOptimizer. While it is true, Optimize runs the first worker
    /// body synchronously, and that body returns after one sample.
    /// </summary>
    private static bool firstFrame = true;

    public void initialize() {
		// Start and outside callers may both call this; the flag turns any later call into a
		// no-op.
		if (initialized)
			return;
        goalCombiner = GetComponent<MotionGoalCombiner>();
        if(goalCombiner!=null){
            useGoalCombiner = true;
            goalCombiner.init();
        }
        // One FixedUpdate per optimizer step; setting maximumDeltaTime equal to it keeps a slow
        // frame from queuing several optimisation steps.
        Time.fixedDeltaTime = timeStep;
        Time.maximumDeltaTime = Time.fixedDeltaTime;
		
		// nContexts must be set before initOptimizer allocates the thread contexts: index 0
		// belongs to the main thread and 1..nThreads to the workers.
		nThreads = Environment.ProcessorCount;
		nContexts = nThreads+1;
        UnityOde.initOde(nContexts);
        UnityOde.odeRandSetSeed((uint)DateTime.Now.Ticks);
		// World settings, the ground plane and the rig bodies are created while ALLTHREADS is
		// current, so every context simulates the same world.
		UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
		
		UnityOde.odeSetContactSoftCFM(targetContactSoftCFM);
        UnityOde.odeWorldSetGravity(0, -9.81f, 0);
        int staticGround = UnityOde.odeCreatePlane(0, 0f, 1f, 0f, 0f);
        Debug.Log("Ground plane: " + staticGround);
        if (targetCharacter == null) targetCharacter = transform;
        rig.targetCharacter = targetCharacter;
        rig.createPhysicsObjects = true;
        //if it has an animator component, use humanoid bones (required for kb)
        if (targetCharacter.GetComponent<Animator>() != null)
        	{
            	Debug.Log("MotionOptimizer: The target character rig type appears to be a Mecanim Biped, building...");
            	if (!targetCharacter.GetComponent<Animator>().isHuman) {
                	Debug.LogException(new Exception("The target character is not a human. Check import settings."));
            	}
            	rig.useBoxesForFeet = false;//kludge!
            	rig.buildMecanimBipedRig(constrainTo2d);
            	rig.printRig();
            	rig.setKinematic(false);
           		rig.initJointMotors(timeStep, 10000, 1000,1f,maxForce);
				
            	// Back to context 0, the displayed simulation.
            	UnityOde.setCurrentOdeContext(0);
			}else{
            	Debug.LogException(new Exception("The target character is missing an Animator component!"));
			}

        initOptimizer();
		
		manager = new WorkerThreadManager(nThreads);
		// Slot 1 keeps this initial pose for Restart; saveControlParams and saveState then record
		// the splines and the default snapshot that restoreState returns to.
		UnityOde.saveOdeState(1);
		saveControlParams();
        saveState();
        initialized = true;
    }
    void Start()
    {
        initialize();
    }

    public void Restart(int slot = 1)
    {
		// Workers must be idle before their contexts are restored.
		manager.waitAll();
		UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
		UnityOde.restoreOdeState(slot);// use state 1 which should be the initial pose
		UnityOde.odeRandSetSeed((uint)System.DateTime.Now.Ticks);
		UnityOde.setCurrentOdeContext(0);//do not simulate
    
        //take fresh snapshot
        UnityOde.saveOdeState();
        // Without carried-over frames, the next rollouts record from frame index 0, and any fmax
        // cap ends.
        nFramesSimulated = 0;
        simulationTime = 0;
        fmaxLimitEndTime = 0;

        // Splines in all contexts return to the values recorded at initialize, and that becomes
        // their restore point.
        restoreControlParams();
        predictedBestSample = null;
        // So do this frame's samples, simulated from the state before the restart: none is played.
        processedSampleIdx = 0;
    }
    
    /// <summary>
    /// Spline snapshot of context 0 taken at initialize, which restoreControlParams copies back for
    /// Restart.
    /// </summary>
    private RecursiveTCBSpline[] save;
    public void saveControlParams()
    {
        ThreadContext context = threadContexts[0];
        if (save == null)
        {
            save = new RecursiveTCBSpline[context.controlParams.Length];
        }
        for (int i = 0; i < context.controlParams.Length; i++)
        {
            if (save[i] == null)
            {
                save[i] = new RecursiveTCBSpline();
            }
            save[i].copyStateFrom(context.controlParams[i]);
        }
    }
    public void restoreControlParams()
    {
        foreach (var context in threadContexts)
        {
            for (int i = 0; i < context.controlParams.Length; i++)
            {
                context.controlParams[i].copyStateFrom(save[i]);
                // Calling save() after the copy makes this the state that restore() in
                // restoreState returns to.
                context.controlParams[i].save();
            }
        }
    }

    private void restoreState(ThreadContext threadContext)
    {
        // Each context has its own copy of the ODE world, so workers can restore and step in
        // parallel, all starting from the state committed by saveState.
        UnityOde.setCurrentOdeContext(threadContext.threadIdx);
		ODEUtils.restoreOdeStateCheckValue();

        // The context clock restarts from the committed time, which keeps temporary fmax limits
        // aligned across rollouts.
        threadContext.simulationTime = simulationTime;
        for (int i = 0; i < threadContext.controlParams.Length; i++)
        {
            threadContext.controlParams[i].restore();
        }
    }
    
    /// <summary>
    /// Commits context 0's current physics and spline state as the new starting point for every
    /// context; it is called after initialize and after each displayed step.
    /// </summary>
    private void saveState()
    {
        UnityOde.saveOdeState();

        simulationTime = threadContexts[0].simulationTime;
        foreach(var context in threadContexts)
        {
            for (int i=0;i<context.controlParams.Length;i++)
            {
                // The worker contexts copy context 0's splines, so every rollout of the next frame
                // continues the displayed motion.
                if (context != threadContexts[0]) context.controlParams[i].copyStateFrom(threadContexts[0].controlParams[i]);
                context.controlParams[i].save();
            }
        }
    }
	
    /// <summary>
    /// Advances the plan at sampleBaseIdx by up to timeStep. Keyframe 0's duration slot is the time
    /// left to reach it, and each spline steps toward keyframe 0 at that time and toward keyframe 1
    /// at the summed time. Example: with 0.03 s left and a 0.04 s step, dt is 0.03, the slot
    /// becomes 0, and -0.01 is returned to tell AdvanceSample that 0.01 s remains.
    /// </summary>
    private float AdvanceSampleSingleStep(float timeStep, ref float[] sample,int sampleBaseIdx, ref RecursiveTCBSpline[] targets, ThreadContext ctx)
    {
        float timeLeftSeconds = sample[sampleBaseIdx + nPoseParams+nExtraParams];
        float timeLeftSeconds2 = sample[sampleBaseIdx + nValuesPerFrame + nPoseParams+nExtraParams] + timeLeftSeconds;
        float dt = Math.Min(timeStep, timeLeftSeconds);
        if (dimred == null)
        {
            if (targets.Length != nPoseParams+nExtraParams) Debug.LogError("Something wrong!");
            for (int i = 0; i < nPoseParams+nExtraParams; i++)
            {
                targets[i].step(dt, sample[sampleBaseIdx+i], timeLeftSeconds, sample[sampleBaseIdx+nValuesPerFrame+i],timeLeftSeconds2);
            }
        }
        else
        {
            // Keyframe 1 is decoded first because dimredReduced is reused for keyframe 0 right
            // after; both reduced poses are expanded to full angles before stepping.
            Array.ConstrainedCopy(sample, sampleBaseIdx + nValuesPerFrame, ctx.dimredReduced.arr, 0, nPoseParams);
            dimred.reducedToFull(ctx.dimredReduced, ctx.dimredFull2);
            Array.ConstrainedCopy(sample, sampleBaseIdx, ctx.dimredReduced.arr, 0, nPoseParams);
            dimred.reducedToFull(ctx.dimredReduced, ctx.dimredFull);
            for (int i = 0; i < nFull; i++)
            {
                targets[i].step(dt, ctx.dimredFull[i], timeLeftSeconds, ctx.dimredFull2[i], timeLeftSeconds2);
            }
            
            // Force-limit splines sit after the nFull pose splines and take their values straight
            // from the sample.
            for (int i = 0; i < nExtraParams; i++)
            {
                targets[i+nFull].step(dt,  sample[sampleBaseIdx+nPoseParams+i], timeLeftSeconds,  sample[sampleBaseIdx+nValuesPerFrame+nPoseParams+i], timeLeftSeconds2);
            }
        }
        timeLeftSeconds -= timeStep;
		// The slot is stored clamped at 0, but the unclamped value is returned so the caller sees
		// how far the step overshot.
		sample[sampleBaseIdx + nPoseParams+nExtraParams] = Math.Max(0f, timeLeftSeconds);
        return timeLeftSeconds;
    }

    /// <summary>
    /// Changes the plan in place, so callers pass a copy (the worker inputs) unless the stored
    /// sample itself should move forward, as in DisplayOneSimulationStep.
    /// </summary>
    private void AdvanceSample(float timeStep, ref float[] sample, int sampleBaseIdx, ref RecursiveTCBSpline[] currentParams, ThreadContext ctx)
    {
        float timeLeftSeconds = AdvanceSampleSingleStep(timeStep, ref sample, sampleBaseIdx, ref currentParams, ctx);
        // A non-negative value means keyframe 0 has not yet been reached and the whole step was
        // used.
        if (timeLeftSeconds >= 0f) return;
        //shift all values up one keyframe
        float nextStepTime = -timeLeftSeconds;
        // Drops the reached keyframe; the last slot keeps its old contents, so the final keyframe
        // now appears twice.
        Array.ConstrainedCopy(sample, sampleBaseIdx + nValuesPerFrame, sample, sampleBaseIdx, nValuesPerFrame * (nKeyFrames - 1));
        //set last keyframe to default timestep value
        sample[sampleBaseIdx + nInputs - 1] = 0.5f*(maxValues[nInputs-1]-minValues[nInputs-1]);
        // Spends the leftover time, for example 0.01 s, toward the new keyframe 0.
        AdvanceSampleSingleStep(nextStepTime,  ref sample, sampleBaseIdx,ref currentParams, ctx);
    }

    /// <summary>
    /// Adds a corrective torque to the root bone around its own right axis. up2d expresses world up
    /// in the hip's forward/up plane, so an upright hip gives (0, 1), an angle of 0 and no torque;
    /// the torque grows linearly with the tilt angle and with fakeBalanceTorque.
    /// </summary>
    private void applyFakeBalance()
    {
        var hip = rig.bones [0];
        OdeBody rb = hip.rb;
        Quaternion rbQ = rb.rotation * Quaternion.Inverse (rb.unityToOdeRotation);
        Vector3 axis = rbQ * Vector3.right;
        Vector3 hipUp = rbQ * Vector3.up;
        Vector3 hipForw = rbQ * Vector3.forward;
        Vector2 up2d = new Vector2 (Vector3.Dot (Vector3.up, hipForw), Vector3.Dot (Vector3.up, hipUp));
        float angle = RennoVex.GeometryUtils.fromToAngle2dShortest (up2d, new Vector2 (0f, 1f));
        fakeBalanceTorqueDisplay = axis * angle * fakeBalanceTorque;
        UnityOde.odeBodyAddTorque (rb.BodyId, fakeBalanceTorqueDisplay);
    }

    public Vector3 fakeBalanceTorqueDisplay;
    /// <summary>
    /// Applies the splines' current values to the rig in the current ODE context and steps it once;
    /// with breakOnErrors false, a false return marks a rollout that broke the simulation.
    /// </summary>
    private bool AdvanceOde(float timeStep, ThreadContext ctx, bool breakOnErrors = true)
    {
        for (int i = 0; i < nFull; i++)
        {
            // Targets are clamped to each freedom's joint stops before they drive the motors.
            ctx.tempFloats[i] = Math.Max(minMotorAngles[i],Math.Min(ctx.controlParams[i].currentValue, maxMotorAngles[i]));
        }
        rig.driveMotorsToTarget(timeStep, ctx.tempFloats);
        // tempFloats is reused here after driveMotorsToTarget has consumed the angles; its first
        // nExtraParams entries become the per-category force limits.
        if(optimizeFmax){
            for(int i=0;i<nExtraParams;i++){
                if(ctx.simulationTime<fmaxLimitEndTime)
                    ctx.tempFloats[i] = Math.Min(tempFmaxLimit,ctx.controlParams[i+nFull].currentValue);
                else
                    ctx.tempFloats[i] = ctx.controlParams[i+nFull].currentValue;
            }
            rig.setFMaxForEachCategory(ctx.tempFloats, 0);
        }
        // The clock advances before the step, so the cap check above used the time at the start of
        // the step.
        ctx.simulationTime += timeStep;
        return UnityOde.stepOde(timeStep, breakOnErrors);
    }

	private int lastSolvedNeighbors;
	private double bestFitnessBeforeSolve;
	private float[] tempSampleBuffer;//buffer used for adding new samples in FixedUpdate thread

    /// <summary>
    /// The balancing pose in reduced coordinates, computed once on first use.
    /// </summary>
    private float[] reducedBalancingPose;

    /// <summary>
    /// The best plan after it was advanced by the displayed step, offered as sample 0 of the next
    /// frame.
    /// </summary>
    private float[] predictedBestSample;
    /// <summary>
    /// The best plan as it was before that step, offered again when useOldBestGuess is set.
    /// </summary>
    private float[] oldBestSample;
    /// <summary>
    /// generatedSampleIdx counts the samples written to samples, and processedSampleIdx counts the
    /// samples claimed by workers; both change under optimizerLock or while workers are idle.
    /// </summary>
    private int generatedSampleIdx;
    private int processedSampleIdx;

    public double resultFitnessDisplay;
    public int resultIndexDisplay;
    
	private int nSolved;
	private int nSolvedImprovements;

    /// <summary>
    /// time stores the step length of one frame, not an absolute time.
    /// </summary>
    private void readStateToResults(MotionGoal.ResultFrame r) {
		r.readGlobalState(rig);
		r.time = timeStep;
		for (int k = 0; k < rig.bones.Count; k++) {
			Rig.BoneData bone = rig.bones[k];
			r.readFrom(bone, k, false);
		}
    }

    /// <summary>
    /// Rolls out sample threadContext.sampleIdx in the worker's own ODE context and records each
    /// frame into that sample's results.
    /// </summary>
    private void SimulateSampleThreaded(ThreadContext threadContext)
    {
        int idx = threadContext.sampleIdx * dim;
		if(threadContext.threadIdx>nContexts || threadContext.threadIdx<0)
			throw new Exception("Invalid thread idx "+threadContext.threadIdx);

		restoreState(threadContext);

        // Copied into the context's buffer because AdvanceSample shifts keyframes in place; the
        // stored sample must stay intact for the optimizer and for replay.
        for (int i = 0; i < nInputs; i++)
        {
            threadContext.inputs[i] = samples[idx + i];
        }
        // Outputs are cleared here, and evaluateSample fills them later.
        for (int i = nInputs; i < dim; i++)
        {
            samples[idx + i] = 0f;
        }
        // Rollout length is the plan's total duration clamped to [minTimeS, maxTimeS]. Durations
        // summing to 3.5 s give 3.5 s, about 88 steps of 0.04 s, while a sum of 0.3 s is raised to
        // 0.5 s.
        float simLength = computeSampleLengthSeconds(threadContext.sampleIdx);
        simLength = Math.Min(maxTimeS, simLength);
        simLength = Math.Max(minTimeS, simLength);
        int resultFrameCounter = 0;
        // No previous step exists before the first displayed one, so recording then starts at
        // index 0 instead of 2.
        if (nFramesSimulated > 0)
        {
            results[threadContext.sampleIdx][0].copyFrom(oldResults[0]);
            results[threadContext.sampleIdx][1].copyFrom(oldResults[1]);
            resultFrameCounter = 2;
        }
        while (simLength > 0f)
        {
            AdvanceSample(timeStep, ref threadContext.inputs, 0, ref threadContext.controlParams,threadContext);
            if (!AdvanceOde(timeStep, threadContext, false))
            {
                // A broken rollout keeps zero frames, which evaluateSample scores as fitness 0.
                resultFrameCounter = nResultFrames[threadContext.sampleIdx] = 0;
                break;
            }

            var r = results[threadContext.sampleIdx][resultFrameCounter];
            readStateToResults(r);
            if (threadContext.sampleIdx >= nResultFrames.Length)
            {
                Debug.LogError("Not enough result frames");
            }
            resultFrameCounter++;
            nResultFrames[threadContext.sampleIdx] = resultFrameCounter;
            simLength -= timeStep;
        }
    }
	
	/// <summary>
	/// Worker body. It repeatedly claims the next sample index, generating a new sample once the
	/// pre-generated guesses are used up. It simulates that sample outside the lock and, unless
	/// batchEvaluation is set, scores it and feeds it back to the optimizer under the lock.
	/// </summary>
	private void ProcessSamplesThreaded(System.Object o) {
		ThreadContext threadContext = (ThreadContext)o;
        while (processedSampleIdx < nSamples)
        {
            int processIdx = -1;
            lock (optimizerLock)
            {
                // Initial guesses from generateInitialGuesses are consumed first.
                if (generatedSampleIdx > processedSampleIdx)
                {
                    //evaluate one sample
                }else
                {
                    // With useLocalOptimizeStep and a positive best score, the last sample of a
                    // frame is a local optimisation step from the current best sample;
                    // bestFitnessBeforeSolve lets its improvement be counted.
                    if (processedSampleIdx == nSamples - 1 && useLocalOptimizeStep && opt.getBestObjectiveFuncValue() > 0)
                    {
                        PinnedArray<float> tempOld = new PinnedArray<float>(dim);
                        PinnedArray<float> tempNew = new PinnedArray<float>(tempSampleBuffer);
                        Array.ConstrainedCopy(samples, resultIndex*dim, tempOld.arr, 0, dim);
                        lastSolvedNeighbors = opt.localOptimize(tempOld,tempNew,solvingKernelWidth,solvingRegularization);
                        addSampleToSimulateAndEvaluate(tempNew.arr);
                        bestFitnessBeforeSolve = resultFitness;
                        nSolved++;
                    }else if (opt.getBestObjectiveFuncValue() > 0 && processedSampleIdx > nSamples * (100-greedySamplePercentage) / 100)
                    {
                        // These parameters stay in effect until StartSimulating sets them again in
                        // the next frame.
                        opt.setParams(0.5f, 1f, 0f, 0, 100f, 0.005f);
                        IntPtr sample = opt.getSample().ToIntPtr();
                        Marshal.Copy(sample, tempSampleBuffer, 0, nInputs);
                        addSampleToSimulateAndEvaluate(tempSampleBuffer);
                    }
                    else
                    {
                        IntPtr sample = opt.getSample().ToIntPtr();
                        Marshal.Copy(sample, tempSampleBuffer, 0, nInputs);
                        addSampleToSimulateAndEvaluate(tempSampleBuffer);
                    }
                }
                // The index is claimed under the lock, so two workers never simulate the same
                // sample.
                processIdx = processedSampleIdx;
                processedSampleIdx++;
            }
            threadContext.sampleIdx = processIdx; 
            SimulateSampleThreaded(threadContext);
            if (!batchEvaluation)
            {
                lock (optimizerLock)
                {
                    // Scoring stays under the lock because goals and opt are shared by all
                    // workers.
                    double fitness = evaluateSample(processIdx);
                    if (storedInputs == null)
                    {
                        storedInputs = new PinnedArray<float>(nInputs);
                    }
                    if (storedOutputs == null)
                    {
                        storedOutputs = new PinnedArray<float>(nOutputs);
                    }
                    Array.Copy(samples, processIdx * dim, storedInputs.arr, 0, nInputs);
                    Array.Copy(samples, processIdx * dim + nInputs, storedOutputs.arr, 0, nOutputs);
                    // Index 0 holds the advanced previous best when one exists, so
                    // predictedSampleFitnessMultiplier biases toward or away from continuing it.
                    if(processIdx==0){//multiply predicted output
                        fitness *= predictedSampleFitnessMultiplier;
                    }
                    opt.putSample(storedInputs, storedOutputs, fitness);
                    if (fitness > resultFitness)
                    {
                        resultIndex = processIdx;
                        resultFitness = fitness;
                    }
                    // Counts the frames in which the local step beat the best score measured
                    // before it was generated.
                    if (processIdx == nSamples - 1 && useLocalOptimizeStep && fitness > bestFitnessBeforeSolve)
                    {
                        nSolvedImprovements++;
                    }
                }
            }
            // During the synchronous first call only one sample is done, so control returns to the
            // main thread.
            if(firstFrame) {
                break;
            } 
            // Yields the rest of the time slice between samples.
            System.Threading.Thread.Sleep(0);  
        }
    }
    
    /// <summary>
    /// Debug check that the simulation is deterministic. It re-simulates the best sample in context
    /// 1 and compares its fitness, then runs one step twice from the committed state in context 0
    /// and compares every motored body's position, rotation and velocities exactly. It uses worker
    /// context 1, so it must run only while workers are idle.
    /// </summary>
    private void debugCheckCausality()
    {
        ThreadContext tempContext2 = threadContexts[1];
        tempContext2.sampleIdx = resultIndex;
        SimulateSampleThreaded(tempContext2);
        double testFitness = evaluateSample(tempContext2.sampleIdx);
        double expectedFitness = resultFitness;
        if (testFitness != expectedFitness) Debug.LogWarning("Causality check failed: re-simulated best fitness " + testFitness + " does not match the original " + expectedFitness + ", result index " + tempContext2.sampleIdx + "!");
        //test stability by running the same simulation twice
        UnityOde.setCurrentOdeContext(0);
        restoreState(threadContexts[0]);
        float[] sample = new float[dim];
        for (int i = 0; i < dim; i++) sample[i] = samples[resultIndex * dim + i];
        AdvanceSample(timeStep, ref sample, 0, ref threadContexts[0].controlParams, threadContexts[0]);
        AdvanceOde(timeStep, threadContexts[0]);
        
        List<Vector3> savedPositions = new List<Vector3>();
        List<Quaternion> savedRotations = new List<Quaternion>();
        List<Vector3> savedVelocities = new List<Vector3>();
        List<Vector3> savedAngularVelocities = new List<Vector3>();
        for (int k = 0; k < motoredBones.Count ; k++) {
            savedPositions.Add (motoredBones [k].rb.position);
            savedRotations.Add (motoredBones [k].rb.rotation);
            savedVelocities.Add(motoredBones [k].rb.velocity);
            savedAngularVelocities.Add(motoredBones[k].rb.angularVelocity);
        }

        restoreState(threadContexts[0]);
        for (int i = 0; i < dim; i++) sample[i] = samples[resultIndex * dim + i];
        AdvanceSample(timeStep, ref sample, 0, ref threadContexts[0].controlParams, threadContexts[0]);
        AdvanceOde(timeStep, threadContexts[0]);
        for(int k = 0;k<motoredBones.Count;k++){
            if(savedPositions[k]!=motoredBones[k].rb.position) {
                Debug.LogError("Bone     " + motoredBones[k].controlTransform.name + " position simulation not causal! First: "+savedPositions[k] + ", second: "+ motoredBones[k].rb.position + ", error: " + (savedPositions[k]-motoredBones[k].rb.position).magnitude);
            }
            if(savedRotations[k]!=motoredBones[k].rb.rotation) {
                Debug.LogError("Bone " + motoredBones[k].controlTransform.name + " rotation simulation not causal! First: " + savedRotations[k] + ", second: " + motoredBones[k].rb.rotation + ", error: " + Quaternion.Angle(savedRotations[k],motoredBones[k].rb.rotation));
            }
            if(savedVelocities[k]!=motoredBones[k].rb.velocity){
                Debug.LogError("Bone " + motoredBones[k].controlTransform.name + " velocity simulation not causal! First: " + savedVelocities[k] + ", second: " + motoredBones[k].rb.velocity + ", error: "+(savedVelocities[k]-motoredBones[k].rb.velocity).magnitude);
            }
            if(savedAngularVelocities[k]!=motoredBones[k].rb.angularVelocity){
                Debug.LogError("Bone " + motoredBones[k].controlTransform.name + " angular velocity simulation not causal! First:" + savedAngularVelocities[k] + ", second: " + motoredBones[k].rb.angularVelocity + ", error: "+(savedAngularVelocities[k]-motoredBones[k].rb.angularVelocity).magnitude);
            }
        }
    }
    /// <summary>
    /// Total plan length is the sum of the keyframe duration slots, for example 7 × 0.5 s = 3.5 s.
    /// </summary>
    private float computeSampleLengthSeconds(int idx)
    {
        float sum = 0f;
        for (int i = 0, count = nKeyFrames; i < count; i++)
        {
            sum += samples[idx * dim + i * nValuesPerFrame + nPoseParams+nExtraParams];
        }
        return sum;
    }

    /// <summary>
    /// Duration slot of one keyframe of sample idx.
    /// </summary>
    private float computeSegmentLengthSeconds(int idx, int keyframe)
    {
		return samples[idx * dim + keyframe * nValuesPerFrame + nPoseParams+nExtraParams];
    }
	public void waitForThreadsDone(){
		manager.waitAll();
	}
    /// <summary>
    /// Each step collects the rollouts started by the previous step, then either plays the best
    /// plan or retries, and then starts new rollouts that run on the workers until the next
    /// FixedUpdate.
    /// </summary>
    void FixedUpdate()
    {
        // Paused means no optimisation, though physics in context 0 keeps running unless
        // physicsPaused is set.
        if (paused)
        {
            UnityOde.setCurrentOdeContext(0);
            if (!physicsPaused) {
                UnityOde.stepOde(timeStep, true);
            }
        }else{
            // Blocks until every worker of the previous Optimize call is done, since everything
            // below reads their results.
            manager.waitAll();
            // Nothing is collected on the first unpaused step or right after Restart.
            if(processedSampleIdx>0){
                if(batchEvaluation)
                {
                    evaluateAllSamples();
                }
                resultFitnessDisplay = resultFitness;
                resultIndexDisplay = resultIndex;
                UpdateResults();
                // Is sample good? run with one frame duration (visualize)
                if (resultFitness >= fitnessThreshold || reSimulatedFramesCounter >= maxReSimulatedFrames)
                {
                    DisplayOneSimulationStep(resultIndex);
                    reSimulatedFramesCounter = 0;
                }
                else
                {
                    // prune samples with bad performance now for the next frame
                    opt.prune(Math.Max(1, nSamples * prunedSamplesPercentage / 100));
                    // The state was not saved, so the next Optimize retries from the same starting
                    // point with the pruned sample set.
                    opt.landscapeUpdated();
                    reSimulatedFramesCounter++;
                }
            }
            if (betweenFrames != null)
                betweenFrames();//callback hook for plugin scripts
            // The database loads lazily, on the main thread.
            if (databaseName.Length > 0 && ml == null)
            {
                initML();
            }
            
            UnityOde.odeSetContactSoftCFM(targetContactSoftCFM);
            
            // paused is public and is read again after the callback above.
            if (!paused)
                Optimize();
            UnityOde.setCurrentOdeContext(0);
        }
    }

    /// <summary>
    /// Stores a new sample in the next free slot, clamping each value into [minValues, maxValues];
    /// callers hold optimizerLock or run before workers start.
    /// </summary>
    private void addSampleToSimulateAndEvaluate(float[] sampleInputs) {
        for (int i = 0; i < nInputs; i++)
        {
            samples[generatedSampleIdx * dim + i] = Math.Min(maxValues[i], Math.Max(minValues[i], sampleInputs[i]));
        }
        generatedSampleIdx++;
    }

    /// <summary>
    /// Fills the first sample slots before workers start, in this order: the advanced previous
    /// best, the previous best, one sample from opt, nMachineLearningGuesses nearest-neighbour
    /// plans and two balance-based plans. A mismatched database returns early and skips the
    /// balance-based plans as well.
    /// </summary>
    private void generateInitialGuesses()
    {
        if (predictedBestSample !=null)
        {
            Array.ConstrainedCopy(predictedBestSample, 0, tempSampleBuffer, 0, nInputs);
            addSampleToSimulateAndEvaluate(tempSampleBuffer);
        }
        if (useOldBestGuess && oldBestSample!=null)
        {
            Array.ConstrainedCopy(oldBestSample, 0, tempSampleBuffer, 0, nInputs);
            addSampleToSimulateAndEvaluate(tempSampleBuffer);
        }
        IntPtr sample = opt.getSample().ToIntPtr();
        Marshal.Copy(sample, tempSampleBuffer, 0, nInputs);
        addSampleToSimulateAndEvaluate(tempSampleBuffer);
        PinnedArray<float> generatedKnnSamples = null;
        if (ml != null && ml.getDatabaseSize()>0)
        {
            // Database entries hold a plan plus one phase value.
            int mlDim = nInputs + 1; //+1 for phase
            if (nFeatures != ml.getFeatureDim())
            {
                Debug.LogWarning("Feature dimension (" + ml.getFeatureDim() + ") does not match expected dimension (" + nFeatures + "). Specify a valid database file");
                return;
            }

            if (mlDim != ml.getDataDim())
            {
                Debug.LogError("Data dimension (" + ml.getDataDim() + ") does not match expected dimension (" + mlDim + "). Specify a valid database file");
                return;
            }

            PinnedArray<float> features = new PinnedArray<float>(nFeatures);
            computeMlFeatures(features.arr);
            var f = new MachineLearningWrapper.TrainingSet.Feature(features.arr);
            // Plans are looked up by the current pose features and copied out with a stride of
            // nInputs.
            var s = trainingSet.FindKNN(ml, nMachineLearningGuesses, mlDim, new MachineLearningWrapper.TrainingSet.Feature[] { f });
            generatedKnnSamples = s.ToPinnedArray(nInputs);
            for (int i = 0; i < nMachineLearningGuesses; i++)
            {
                Array.ConstrainedCopy(generatedKnnSamples.arr, i * nInputs, tempSampleBuffer, 0, nInputs);
                addSampleToSimulateAndEvaluate(tempSampleBuffer);
            }

        }
        var balanceGoal = GetComponent<MotionGoalBalanceInPose>();
        float[] balancingPose = null;
        // MotionGoalBalanceInPose takes precedence; a MotionGoalBalanceInPose2 is used only when
        // its onTheBack flag is false.
        if (balanceGoal)
        {
            balancingPose = balanceGoal.targetAngles;
        }else
        {
            var balanceGoal2 = GetComponent<MotionGoalBalanceInPose2>();
            if(balanceGoal2!=null && !balanceGoal2.onTheBack)
            {
                balancingPose = balanceGoal2.targetAngles;
            }
        }
        var fmaxGoal = GetComponent<MotionGoalMinFMax>();
        // Force values for the balance plan: the MinFMax goal's stdev if that goal is present,
        // otherwise maxForce.
        float forceAmount = maxForce;
        if (fmaxGoal!=null)
        {
            forceAmount = (float)fmaxGoal.stdev;
        }
        if (balancingPose != null && useBalancingGuess)
        {
            // The balancing pose is projected to reduced coordinates once and cached.
            if (dimred != null && reducedBalancingPose==null)
            {
                lock (optimizerLock)
                {
                    PinnedArray<float> full = new PinnedArray<float>(balancingPose);
                    reducedBalancingPose = new float[dimred.getNumReducedDimensions()];
                    var reduced = new PinnedArray<float>(reducedBalancingPose);
                    dimred.fullToReduced(full, reduced);
                    dimred.reducedToFull(reduced, full);
                }
            }
            // Builds a plan that holds the balancing pose at every keyframe.
            for (int k = 0; k < nKeyFrames; k++)
            {
                if (dimred == null)
                {
                    Array.ConstrainedCopy(balancingPose, 0, tempSampleBuffer, k * nValuesPerFrame, nPoseParams);
                }
                else
                {
                    Array.ConstrainedCopy(reducedBalancingPose, 0, tempSampleBuffer, k * nValuesPerFrame, nPoseParams);
                }
                int idx = k * nValuesPerFrame + nValuesPerFrame - 1;
                // A duration of 0.5 s clamped into that keyframe's bounds; keyframe 0 allows [0,
                // 0.571] with the defaults, so it stays 0.5.
                tempSampleBuffer[idx] = Mathf.Clamp(0.5f, minValues[idx], maxValues[idx]);
                for(int kk = 0;kk<nExtraParams;kk++){
                    tempSampleBuffer[k * nValuesPerFrame + nPoseParams + kk] = forceAmount;
                }
            }
            addSampleToSimulateAndEvaluate(tempSampleBuffer);
            // A second variant: the first nKeyFrames − 1 keyframes of the advanced previous best,
            // followed by the balancing pose as the last keyframe.
            if(predictedBestSample!=null){
				int nPrevFrames = 1;
                Array.ConstrainedCopy(predictedBestSample, 0, tempSampleBuffer, 0, nValuesPerFrame * (nKeyFrames-nPrevFrames));
                addSampleToSimulateAndEvaluate(tempSampleBuffer);
            }
        }
    }

    private void StartSimulating()
    {
        // Called on the main thread after waitAll, so resetting the counters cannot race the
        // workers.
        generatedSampleIdx = 0;
        processedSampleIdx = 0;
        int tIdx = 0;
        // Targets follow the same goal order as the outputs, so targetOutputs[t] pairs with output
        // slot t of every sample.
        foreach (var goal in goals)
        {
            goal.updateTargets(rig);
            for(int k=0;k<goal.nTargets;k++){
                targetOutputs[tIdx] = goal.targets[k];
                targetOutputStdevs[tIdx] = goal.targetStdevs[k] * goal.stdMultiplier;
                tIdx++;
            }
        }

        foreach(var ctx in threadContexts) {
            foreach(var p in ctx.controlParams){
                // linearMix is 1 − velSmoothing, and at least 0; the default of 0.1 gives 0.9.
                p.linearMix = Math.Max(0f,1f-velSmoothing);
            }
        }
        // resultFitness still holds last frame's best here, because Optimize resets it only
        // afterwards. The fourth argument is nSamples × randomInitPercentage / 100 (20 × 20 / 100
        // = 4) after a successful frame, or nSamples otherwise.
        if (resultFitness > 0) {

            opt.setParams(0.5f, 1f, 0.01f, nSamples * randomInitPercentage / 100, 0f, 0.005f);
        } else {
            opt.setParams (0.5f, 1f, 0.01f, nSamples, 0f, 0.005f);
        }

        generateInitialGuesses();
	}

    /// <summary>
    /// Scores sample i from its recorded frames, and a rollout with no frames scores 0. Each goal
    /// writes its outputs into the sample's output part. Without a combiner, the fitness is the
    /// product over goals of (1 − bias) × fitness + bias; for example, a bias of 0.2 and a fitness
    /// of 0.5 give 0.6. The result is raised to fitnessPow, so with 0.25 a raw 0.0625 becomes 0.5.
    /// </summary>
    private double evaluateSample(int i)
    {
        double fitness = 1;
        if (nResultFrames[i] == 0) {
            fitness = 0;
        } else {
            int k = 0;
            foreach (var goal in goals)
            {
                // goal.visualize is restored after updateOutputs, so scoring samples leaves the
                // visualization setting unchanged.
                bool vis = goal.visualize;
                goal.visualizationColor = Color.white;
                goal.timeStep = timeStep;
                goal.updateOutputs(rig, results[i], nResultFrames[i]);

                for (int j = 0; j < goal.nTargets; j++)
                {
                    samples[i * dim + nInputs + k] = goal.outputVariables[j];
                    k++;
                }
                goal.visualize = vis;
                if (!useGoalCombiner)
                {
                    fitness *= (1 - goal.fitnessBias) * goal.fitness + goal.fitnessBias;
                }
            }
            if (useGoalCombiner)
            {
                fitness = goalCombiner.getCombinedFitness();
            }
        }
        fitness = Math.Pow(fitness,fitnessPow);
        return fitness;
    }
	/// <summary>
	/// Batch alternative to per-worker scoring: scores every generated sample in order, feeds each
	/// one to opt and keeps the best.
	/// </summary>
	private void evaluateAllSamples(){
		resultFitness = -1;
		resultIndex = -1;
		for (int i = 0; i < generatedSampleIdx; i++) {
			double fitness = evaluateSample(i);
			if (storedInputs == null) {
				storedInputs = new PinnedArray<float> (nInputs);
			}
			if (storedOutputs == null) {
				storedOutputs = new PinnedArray<float> (nOutputs);
			}
			Array.Copy (samples, i * dim, storedInputs.arr, 0, nInputs);
			Array.Copy (samples, i * dim + nInputs, storedOutputs.arr, 0, nOutputs);
			opt.putSample (storedInputs, storedOutputs, fitness);
			if(fitness > resultFitness)
			{
				resultIndex = i;
				resultFitness = fitness;
			}
		}
	}
    /// <summary>
    /// Generates the initial guesses on the main thread, then gives one worker per thread the
    /// shared loop; the workers keep running after this returns.
    /// </summary>
    private void Optimize()
    {
        StartSimulating();
        
        resultFitness = -1f;
        resultIndex = 0;
        for (int i = 0; i < nThreads; i++)
        {
            // The context index is the worker index plus one, which leaves context 0 to the main
            // thread.
            int threadIdx = manager.allocateThread();
            ThreadContext threadContext = threadContexts[threadIdx+1];
			if(firstFrame)
            {
                ProcessSamplesThreaded(threadContext);
                firstFrame = false;
            }else{
                manager.submit(ProcessSamplesThreaded, threadContext, threadIdx);
            }
        }
    }

    /// <summary>
    /// Fills features with the normalized current pose followed by the FeatureExtractor's values;
    /// the layout must match the database's feature dimension.
    /// </summary>
    private void computeMlFeatures(float[] features)
    {
        rig.getCurrentSteppedPoseFromCharacter(ref currentPose);
        if(dimredFeature!=null){
            dimredFeature.fullToReduced(new PinnedArray<float>(currentPose), new PinnedArray<float>(features));
        }else{
            Array.Copy(currentPose, features, nPoseParams);
        }
        if(dimredFeature!=null){
            PinnedArray<float> minFeatureReduced = new PinnedArray<float>(nReducedFeature);
            PinnedArray<float> maxFeatureReduced = new PinnedArray<float>(nReducedFeature);
            dimredFeature.getReducedDimensionBounds(minFeatureReduced, maxFeatureReduced);
            for (int i = 0; i < nReducedFeature; i++)
            {
                // Maps each reduced coordinate relative to its bounds; a range of [−2, 2] and a
                // value of 1 give 0.75.
                features[i] = (features[i] - minFeatureReduced[i]) / (maxFeatureReduced[i]-minFeatureReduced[i]);
            }
        }
        featureExtractor.extract(rig, ref features, 0);
    }
    
    /// <summary>
    /// Shows the best sample's goal errors, then rewinds context 0 to the committed state. When
    /// training is on and the best fitness exceeds fitnessThreshold, the best plan and the current
    /// features become a training sample.
    /// </summary>
    private void UpdateResults()
    {
        if (nResultFrames[resultIndex] == 0)
        {
            Debug.LogError("Included a skipped sample");
        }
        foreach(var goal in goals)
            goal.displayErrorsPhase2(rig, results[resultIndex], nResultFrames[resultIndex]);

        restoreState(threadContexts[0]);
        float[] sample = new float[dim];
        Array.Copy(samples, resultIndex * dim, sample, 0, dim);

        if (ml != null && isMLTraining && resultFitness > fitnessThreshold)
        {
            float[] feature = new float[nFeatures];
            computeMlFeatures(feature);
            TrainSample(ref sample, ref feature, (float)resultFitness);
        }
    }
    /// <summary>
    /// Plays one step of the chosen plan in context 0 and commits it.
    /// </summary>
    private void DisplayOneSimulationStep(int sampleIdx)
    {
        //predict and save physical state after ode step

        restoreState(threadContexts[0]);
        readStateToResults(oldResults[0]);//copy initial state to results[0]
        
        if (oldBestSample == null)
        {
            oldBestSample = new float[dim];
        }
        // The plan is kept here before it is advanced, for useOldBestGuess.
        Array.ConstrainedCopy(samples, sampleIdx * dim, oldBestSample, 0, dim);

        // Advances the stored sample itself, so its keyframe 0 time shrinks and keyframes may
        // shift; the copy below becomes next frame's sample 0.
        AdvanceSample(timeStep, ref samples, sampleIdx * dim, ref threadContexts[0].controlParams, threadContexts[0]);
        if (predictedBestSample == null)
        {
            predictedBestSample = new float[dim];
        }
        Array.ConstrainedCopy(samples, sampleIdx * dim, predictedBestSample, 0, dim);
        // On failure the step is undone, so the saveState below commits the unchanged state.
        if (!AdvanceOde(timeStep, threadContexts[0],false))
        {
            Debug.LogWarning("The chosen control path breaks ode, restoring physics state!");
            restoreState(threadContexts[0]);
        }
        readStateToResults(oldResults[1]);

        // From here on, every context starts from the new state.
        saveState();
        foreach(var goal in goals)
        {
            goal.visualizationColor = Color.green;
            goal.updateOutputs(rig, results[sampleIdx], nResultFrames[sampleIdx]);
        }
        // prune receives nSamples × prunedSamplesPercentage / 100, and at least 1; that is 4 with
        // the defaults.
        opt.prune(Math.Max(1, nSamples * prunedSamplesPercentage / 100));
        SampleArray prunedSamples = opt.getAllSamples();
        for (int i = 0; i < prunedSamples.getCount(); i++)
        {
            var s = prunedSamples.getSample(i);
            Marshal.Copy(s.getInputs().ToIntPtr(), tempSampleBuffer, 0, nInputs);

            Marshal.Copy(tempSampleBuffer, 0, s.getInputs().ToIntPtr(), nInputs);
        }
        opt.landscapeUpdated(prunedSamples);

        // Nonzero from now on, so rollouts start with the two carried-over frames.
        nFramesSimulated++;
    }

    /// <summary>
    /// Per-context working state: context 0 is used by the main thread and each other context by
    /// one worker, so these buffers are not shared between threads.
    /// </summary>
    private class ThreadContext
    {
        public int sampleIdx;
        public int threadIdx;
        /// <summary>
        /// Private copy of the sample being simulated, which AdvanceSample shifts in place.
        /// </summary>
        public float[] inputs;
        public float[] tempFloats;
        public RecursiveTCBSpline[] controlParams;
        public PinnedArray<float> dimredFull;
        public PinnedArray<float> dimredFull2;
        public PinnedArray<float> dimredReduced;
        /// <summary>
        /// Clock of this context's rollout, which restoreState resets from the committed time.
        /// </summary>
        public float simulationTime;
        public Dictionary<string, object> cachedObjects = new Dictionary<string, object>();
    }
}
