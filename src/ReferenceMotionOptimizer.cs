/*
 * Optimizes the control of a physically simulated character by sampling candidate keyframe paths,
 * simulating and scoring them in parallel, and playing the best one back one step at a time. A
 * sample is a flat float vector of nKeyFrames keyframes, each holding pose targets, optional force
 * limits and a segment duration, followed by goal output slots. The sampler proposes inputs; each
 * worker rewinds its own ODE context and spline controllers, simulates the sample, scores it with
 * the MotionGoal components, and reports the score back under optimizerLock. initialize must run
 * first. playBestResultStep relies on resultIndex and savedBestSampleDuration set by
 * iterativeOptimizeStep, and iterativeNextFrame trains on the savedBestSample from that same step.
 * Context 0 holds the displayed state, which saveState copies to every worker context before the
 * next batch.
 */
using System;
using System.Collections.Generic;
using RennoVex;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

public class ReferenceMotionOptimizer : MonoBehaviour
{
    /// <summary>
    /// Built in initialize from the target character's Animator; Awake copies the thickness and
    /// velocity settings into it before that.
    /// </summary>
    public Rig rig=new Rig();
    /// <summary>
    /// Capacity of samples, samplesSomSpace, results and nResultFrames; generatedSampleIdx has to
    /// stay below it, since addSampleToSimulateAndEvaluate writes at generatedSampleIdx*dim with no
    /// bound check.
    /// </summary>
    const int maxSamples=2000;
    /// <summary>
    /// Per-sample frame capacity, not counting the smoothing prefix; at timeStep 1/30 and maxTimeS
    /// 2 a sample records about 60 frames plus smoothnessFrames.
    /// </summary>
    const int maxFrames=300;
    public Transform targetCharacter;

    [HideInInspector]
    public int nInputs, nOutputs, dim;
    /// <summary>
    /// Number of motor freedoms in the rig; also the count of pose splines and of motor angle
    /// limits.
    /// </summary>
    int nPoseParams;
    [HideInInspector]
    public int nExtraParams;
    /// <summary>
    /// The duration is the last value of a keyframe, at offset nValuesPerFrame-1; with 30 freedoms
    /// and optimizeFmax a keyframe holds 30+4+1 = 35 floats.
    /// </summary>
    int nValuesPerFrame; //poseparams, extra params, time duration
    /// <summary>
    /// When present, evaluateSample uses its combined fitness instead of the product over goals.
    /// </summary>
    MotionGoalCombiner goalCombiner;
    bool useGoalCombiner=false;

    /// <summary>
    /// Per-input bounds of length nInputs, used by addSampleToSimulateAndEvaluate to clamp every
    /// sample and as the sampler's box outside SOM mode.
    /// </summary>
    PinnedArray<float>
        minValues,
        maxValues;
    /// <summary>
    /// Bounds of the two SOM grid coordinates; only allocated when learned guesses use SOM
    /// sampling.
    /// </summary>
    PinnedArray<float>
        optMinValues,
        optMaxValues;
    /// <summary>
    /// Joint stop angles per freedom, in bone-then-axis order; AdvanceOde and
    /// applyPoseFromFirstControl clamp pose targets to them.
    /// </summary>
    PinnedArray<float>
        minMotorAngles,
        maxMotorAngles;
    /// <summary>
    /// Exponent applied to the raw fitness in evaluateSample; with 0.25 a raw 0.0625 becomes 0.5.
    /// </summary>
    public double fitnessPow=0.25f;
    /// <summary>
    /// Scratch buffers reused under optimizerLock to hand one finished sample to opt.putSample.
    /// </summary>
    PinnedArray<float> storedInputs;
    PinnedArray<float> storedOutputs;
    /// <summary>
    /// Slot i holds inputs at samples[i*dim .. i*dim+nInputs) followed by nOutputs output values,
    /// which SimulateSampleThreaded zeroes before simulating.
    /// </summary>
    float[] samples;
    /// <summary>
    /// Two floats per slot: the SOM row and column that produced it.
    /// </summary>
    float[] samplesSomSpace;
    /// <summary>
    /// Frames recorded around the last displayed step; after the first frame SimulateSampleThreaded
    /// copies them to the front of each sample's results, so goals see the motion leading into the
    /// sample.
    /// </summary>
    MotionGoal.ResultFrame[] oldResults;
    /// <summary>
    /// One preallocated frame array per sample slot, overwritten in place by each simulation.
    /// </summary>
    List<MotionGoal.ResultFrame[]> results=new List<MotionGoal.ResultFrame[]>();
    /// <summary>
    /// Written by the worker that simulates the slot and read by evaluateSample and
    /// updatePredictedFeatures.
    /// </summary>
    int[] nResultFrames=new int[maxSamples]; //nResultFrames[i]==0 indicates rejected/skipped sample
    /// <summary>
    /// Per-worker state; threadIdx doubles as the ODE context index, with context 0 for the
    /// displayed state and 1..nThreads for the workers.
    /// </summary>
    private class ThreadContext
    {
        /// <summary>
        /// Slot in samples and results that this context is currently simulating.
        /// </summary>
        public int sampleIdx;
        public int threadIdx;
        //work buffers
        public float[] inputs;
        /// <summary>
        /// Sized to hold either a full input vector or a pose vector.
        /// </summary>
        public float[] tempFloats;
        /// <summary>
        /// One spline per pose and force value; their saved state is the starting point each
        /// simulation restores.
        /// </summary>
        public RecursiveTCBSpline[] controlParams;
        //precalcs
        public PinnedArray<float> proposalMean;
        /// <summary>
        /// Lazily allocated buffers for the product-distribution proposal and its drawn sample.
        /// </summary>
        public PinnedArray<float> proposalStd;
        public PinnedArray<float> outSample;
        public PinnedArray<float> queryTemp;
    }
    /// <summary>
    /// nThreads is the processor count; nContexts adds one for the display context, so 8 processors
    /// give 9 ODE contexts.
    /// </summary>
    int nThreads ;
    int nContexts;
    private ThreadContext[] threadContexts;
    /// <summary>
    /// With maxTimeS 2 and 7 keyframes the longest segment is 2/7 ≈ 0.286 s.
    /// </summary>
    public int nKeyFrames = 7;
    /// <summary>
    /// Adds reduced-force variants of predictedBestSample to the initial guesses.
    /// </summary>
    public bool minFmaxGuesses=true;
    /// <summary>
    /// Also becomes Unity's fixed delta time and the time stored in every result frame.
    /// </summary>
    public float timeStep = 1f / 30;
    /// <summary>
    /// Turned into each spline's linearMix as max(0, 1-velSmoothing): 1 gives 0, and 0.3 gives 0.7.
    /// </summary>
    public float velSmoothing = 1;
    /// <summary>
    /// In degrees; Awake converts it to radians for the rig.
    /// </summary>
    public float maxTargetVel = 1000;
    /// <summary>
    /// SimulateSampleThreaded clamps each sample's summed durations into [minTimeS, maxTimeS] to
    /// decide how long to simulate.
    /// </summary>
    public float maxTimeS = 2;
    public float minTimeS = .5f;
    /// <summary>
    /// Lower bound on every keyframe duration except the first, which may reach zero while it
    /// counts down.
    /// </summary>
    public float minSegmentTime = .2f;
    /// <summary>
    /// Count of displayed steps since Restart; zero marks the first frame, where workers apply the
    /// initial pose and no smoothing frames exist yet.
    /// </summary>
    int nFramesSimulated = 0;
    /// <summary>
    /// Runs ProcessSamplesThreaded on worker threads; waitAll blocks until the submitted work
    /// finishes.
    /// </summary>
    WorkerThreadManager manager;
    /// <summary>
    /// Copied onto the rig in Awake, before the rig is built.
    /// </summary>
    public float chestThicknessMul=1;
    public float armsThicknessMul=0.7f;
    public float neckThicknessMul=1;
    public bool optimizeFmax=true;
    public bool boxesForFeet=true;
    public bool relaxedJointLimits = true;
    public bool extraHeadJoint=true;
    /// <summary>
    /// Number of recorded frames placed before each sample's results; DisplayOneSimulationStep
    /// fills slot 0 before its step and slot 1 after it.
    /// </summary>
    public int smoothnessFrames = 2;
    /// <summary>
    /// Upper bound and starting value of the force splines, and the force value that reference
    /// guesses use.
    /// </summary>
    public float maxForce = 140f;
    public float minForce = 20f;
    public bool softerMotorSpring = false;
    public float frictionCoefficient = .6f;
    /// <summary>
    /// Physics substeps per timeStep; each substep reapplies the motor targets and steps
    /// timeStep/internalSteps.
    /// </summary>
    public int internalSteps = 1;
    //machine learning
    LearnedGuesses learnedGuesses;
    /// <summary>
    /// Cached result of the LearnedGuesses lookup in initialize.
    /// </summary>
    bool hasLearnedGuesses;
    /// <summary>
    /// Static, so every instance shares it; the first SpawnOptimizeThreads call simulates one
    /// sample on the calling thread and then clears it.
    /// </summary>
    static bool firstFrame=true;
    private bool initialized = false;

    /// <summary>
    /// Guards the sampler, the generated and processed counters, tempSampleBuffer, the SOM buffers,
    /// the estimate buffers and the best-result fields across worker threads.
    /// </summary>
    private System.Object optimizerLock = new System.Object();
    /// <summary>
    /// Fitness per sample slot for the current batch; SpawnOptimizeThreads refills it with -1 for
    /// nSamples slots.
    /// </summary>
    private List<float> fitnesses = new List<float>();
    /// <summary>
    /// Best fitness and slot of the running batch, reset to -1 by clearBestResults.
    /// </summary>
    private double resultFitness = -1;
    private int resultIndex = -1;
    /// <summary>
    /// Copies taken once a batch has finished, so they can be read while the next batch runs.
    /// </summary>
    public double resultFitnessDisplay = -1;
    public int resultIndexDisplay = -1;

    private int bestSOMFitnessIndex = -1; //between themax guesses
    public int bestSOMFitnessIndexDisplay = -1; //between themax guesses
    /// <summary>
    /// SOM coordinates of the best sample found after the seeded guesses; the first SOM draw of the
    /// next batch reuses them.
    /// </summary>
    private PinnedArray<float> bestSOMSample = new PinnedArray<float>(2);
    private float bestSOMFitness; //between themax guesses

    /// <summary>
    /// Snapshot of context 0's splines taken in initialize; restoreControlParams copies it to every
    /// context.
    /// </summary>
    RecursiveTCBSpline[] save;

    /// <summary>
    /// Lazily allocated under optimizerLock and shared by all workers for learned next-segment
    /// estimates.
    /// </summary>
    PinnedArray<float> estimatePrev = null;
    PinnedArray<float> estimateNext = null;
    /// <summary>
    /// Reapplied at the start of each iterativeOptimizeStep, so inspector changes take effect on
    /// the next batch.
    /// </summary>
    public float targetContactSoftCFM=0.0f;


    //parameter optimizer
    private RandomForestSampler opt = new RandomForestSampler();
    /// <summary>
    /// Samples per batch; it must not exceed maxSamples.
    /// </summary>
    public int nSamples = 1000;
    /// <summary>
    /// generatedSampleIdx counts filled slots and processedSampleIdx is the next slot to simulate;
    /// a worker draws a new sample only when no filled slot is waiting, so seeded guesses are
    /// simulated before the sampler is asked.
    /// </summary>
    private int generatedSampleIdx=0;
    private int processedSampleIdx = 0;
    /// <summary>
    /// Uses stepOdeFast instead of stepOde; breakOnErrors then has no effect.
    /// </summary>
    public bool fastSteps = false;
    public bool lessMultiModalSampling=false;
    /// <summary>
    /// Copy of the displayed sample after its latest step, with its keyframes already shifted; it
    /// seeds the next batch.
    /// </summary>
    private float[] predictedBestSample=null;
    /// <summary>
    /// With nSamples 1000 and 10, greedy draws start once processedSampleIdx passes 900, and only
    /// if the sampler already has a positive best value.
    /// </summary>
    public int greedySamplePercentage=10;
    /// <summary>
    /// Passed to opt.prune as a count: 1000 with 50 gives 500, and never less than 1.
    /// </summary>
    public int prunedSamplesPercentage=50;
    /// <summary>
    /// Passed to the sampler as a count of random initial draws: 1000 with 20 gives 200.
    /// </summary>
    public int randomInitPercentage=20;
    /// <summary>
    /// Percent of nSamples generated from the reference animation when a batch is first seeded.
    /// </summary>
    public int referenceAnimationSamplesPercentage = 50;
    /// <summary>
    /// Percent of nSamples made by replacing only the last keyframe of predictedBestSample with an
    /// animation pose.
    /// </summary>
    public int referenceAnimationExtensionSamplesPercentage = 10;
    public float greedySampleStdev = 0.01f;
    /// <summary>
    /// Used as the reference-animation percentage for later batches: 10 with 1000 samples gives 100
    /// guesses.
    /// </summary>
    public int iterationReferenceAnimationSamples = 10;
    /// <summary>
    /// Length dim; shared, so workers only write it while holding optimizerLock.
    /// </summary>
    public float[] tempSampleBuffer;
    /// <summary>
    /// Enabled MotionGoal components found on the target character at init.
    /// </summary>
    public MotionGoal[] goals { get; protected set; }

    /// <summary>
    /// Chest yaw in degrees and the centre-of-mass velocity relative to bone 0, read from the best
    /// sample predictedTimeAhead seconds into its simulation.
    /// </summary>
    public float predictedHorAngle;
    public Vector3 predictedLocalVelocity;
    /// <summary>
    /// When set, the first frame poses the rig directly from keyframe 0 of each sample.
    /// </summary>
    public bool optimizeInitialPose = false;

    /// <summary>
    /// Highest fitness among the slots filled by learned guesses in the last batch.
    /// </summary>
    public float maxMLGuessFitness;

    /// <summary>
    /// Shared scratch for decoding SOM coordinates into a full sample; only used under
    /// optimizerLock.
    /// </summary>
    private PinnedArray<float> fullSample=null;
    private PinnedArray<float> somSample=null;
    /// <summary>
    /// Makes the first SOM draw of each batch reuse bestSOMSample.
    /// </summary>
    private bool usedBestSOM=false;
    /// <summary>
    /// Last slot filled by generateInitialGuesses; only later slots can become the best SOM sample.
    /// </summary>
    private int lastGeneratedSampleIdx=-1;

    /// <summary>
    /// At timeStep 1/30, 0.5 s reads result frame 15.
    /// </summary>
    public float predictedTimeAhead=0.5f;

    void OnApplicationQuit()
    {
        // Waits for the worker threads first, so none is stepping ODE while it is uninitialized.
        manager.waitAll();
        UnityOde.uninitOde();
    }

    void Awake()
    {
        // Awake runs before Start, so the rig has these settings when initialize builds it.
        rig.chestThicknessMul = chestThicknessMul;
        rig.armsThicknessMul = armsThicknessMul;
        rig.neckThicknessMul = neckThicknessMul;
        rig.maxTargetVel = Mathf.Deg2Rad * maxTargetVel;
    }

    public float[] getSamplesSomSpace()
    {
        // Returns the live array, so callers see coordinates as workers write them.
        return samplesSomSpace;
    }

    void initOptimizer()
    {
        // Derives the sample layout and bounds from the built rig, allocates the per-thread
        // contexts and result buffers, and sets up the sampler; initialize calls it once the rig
        // exists and nContexts is known.
        if(maxTimeS <= 0){
            Debug.LogError("maxTimeS must be positive!");
        }
        
        // Only bones with both a joint and a motor contribute freedoms.
        List<Rig.BoneData> motoredBones = new List<Rig.BoneData>();
        for (int i=0; i != rig.bones.Count; i++)
        {
            if (rig.bones[i].joint != null && rig.bones[i].motor != null)
                motoredBones.Add(rig.bones[i]);
        }

        nPoseParams = rig.GetRigNumFreedoms();
        if(optimizeFmax){
            nExtraParams = 4;
        }else{
            nExtraParams = 0;
        }
        // The +1 is the segment duration stored after the pose and force values.
        nValuesPerFrame = nPoseParams + nExtraParams + 1;
        nInputs = nKeyFrames * nValuesPerFrame;
        minValues = new PinnedArray<float>(nInputs);
        maxValues = new PinnedArray<float>(nInputs);
        minMotorAngles = new PinnedArray<float>(nPoseParams);
        maxMotorAngles = new PinnedArray<float>(nPoseParams);

        // Limits are filled bone by bone and axis by axis; a bone with two freedoms adds
        // lostop/histop, then lostop2/histop2.
        int bidx=0;
        for (int i = 0; i != motoredBones.Count;i++ )
        {
            Rig.BoneData bone = motoredBones[i];
            if (bone.numFreedoms > 0)
            {
                OdeJointDefinition def = bone.joint.def;
                minMotorAngles[bidx] = def.lostop;
                maxMotorAngles[bidx] = def.histop;
                bidx++;
            }
            if (bone.numFreedoms > 1)
            {
                OdeJointDefinition def = bone.joint.def;
                minMotorAngles[bidx] = def.lostop2;
                maxMotorAngles[bidx] = def.histop2;
                bidx++;
            }
            if (bone.numFreedoms > 2)
            {
                OdeJointDefinition def = bone.joint.def;
                minMotorAngles[bidx] = def.lostop3;
                maxMotorAngles[bidx] = def.histop3;
                bidx++;
            }
        }

        //build limits
        for (int i = 0; i != nKeyFrames; i++)
        {
            // Each keyframe starts with a copy of the motor limits at offset i*nValuesPerFrame.
            System.Array.ConstrainedCopy(minMotorAngles.arr, 0, minValues.arr, i*nValuesPerFrame, nPoseParams);
            System.Array.ConstrainedCopy(maxMotorAngles.arr, 0, maxValues.arr, i*nValuesPerFrame, nPoseParams);
            for(int j=0;j<nExtraParams;j++){
                minValues[i*nValuesPerFrame+nPoseParams+j] = minForce;
                maxValues[i*nValuesPerFrame+nPoseParams+j] = maxForce;
            }

            // With maxTimeS 2 and 7 keyframes this is 0.286; the floor keeps it at least
            // minSegmentTime+0.01, for example 0.21 with minSegmentTime 0.2 and many keyframes.
            float maxServoTime = maxTimeS / nKeyFrames;
            maxServoTime = Math.Max(maxServoTime, minSegmentTime + 0.01f);
            // Keyframe 0 is the segment being played; its duration counts down to zero, so its
            // lower bound is 0.
            if(i==0){
                minValues[i*nValuesPerFrame+nPoseParams+nExtraParams] = 0;
            } else {
                minValues[i*nValuesPerFrame+nPoseParams+nExtraParams] = minSegmentTime;
            }
            maxValues[i*nValuesPerFrame+nPoseParams+nExtraParams] = maxServoTime;
        }

        // Context 0 stays with the main thread, and contexts 1..nThreads go to the workers.
        threadContexts = new ThreadContext[nContexts];
        for (int i = 0; i != nContexts; i++) threadContexts[i] = new ThreadContext();
        for (int i = 0; i != nContexts; i++) threadContexts[i].threadIdx=i;
        foreach (ThreadContext tcontext in threadContexts)
        {
            tcontext.inputs = new float[nInputs];
            //create empty initial control params
            tcontext.controlParams = new RecursiveTCBSpline[nPoseParams+nExtraParams];
            tcontext.tempFloats = new float[Math.Max(nInputs,nPoseParams)];
            for (int i = 0; i != tcontext.controlParams.Length; i++)
                tcontext.controlParams[i] = new RecursiveTCBSpline();
            // Pose splines start at 0 and force splines at maxForce before the first snapshot.
            for (int i = 0; i != nPoseParams; i++)
                tcontext.controlParams[i].setCurrentValue(0);
            for (int i = 0; i != nExtraParams; i++)
                tcontext.controlParams[i+nPoseParams].setCurrentValue(maxForce);
        }

        // Only enabled goals are scored; each gets timeStep before Init.
        goals = targetCharacter.GetComponents<MotionGoal>().Where(g => g.enabled).ToArray();
        nOutputs = 0;

        foreach (MotionGoal goal in goals)
        {
            goal.timeStep = timeStep;
            goal.Init(rig);
            nOutputs += goal.outputVariables.Length;
        }
        // Keeps dim larger than nInputs and gives the sampler one output even when no goal has
        // outputs.
        if (nOutputs == 0) nOutputs = 1;
        dim = nOutputs + nInputs;

        opt.setSize(10, maxSamples);

        // In SOM mode the sampler searches a 2-D grid of learned guesses instead of the full input
        // space; subtracting 1e-5 keeps coordinates below the last index, e.g. 8.99999 for 10
        // rows.
        if(hasLearnedGuesses && learnedGuesses.somSampling()){
            optMinValues = new PinnedArray<float>(2);
            optMaxValues = new PinnedArray<float>(2);
            optMinValues[0] = 0;
            optMinValues[1] = 0;
            optMaxValues[0] = learnedGuesses.somRows-1-1e-5f;
            optMaxValues[1] = learnedGuesses.somCols-1-1e-5f;
            opt.init(2, nOutputs, optMinValues, optMaxValues);
        }else{
            opt.init(nInputs, nOutputs, minValues, maxValues);
        }
        // Everything is allocated once here and reused each batch.
        samples = new float[maxSamples * dim];
        samplesSomSpace = new float[maxSamples*2];
        tempSampleBuffer = new float[dim];
        Debug.Log("Initialized: poseParams: "+nPoseParams+" maxfreedom: "+motoredBones.Count*3+", valuesPerFrame: "+nValuesPerFrame+", keyFrames: "+nKeyFrames+", in: " + nInputs + ", out: " + nOutputs + ", dim: " + dim);
        results.Clear();
        oldResults = new MotionGoal.ResultFrame[smoothnessFrames];
        for (int i = 0; i != smoothnessFrames; i++)
        {
            oldResults[i] = constructEmptyResultFrame();
        }
        // With the defaults this is 2000 × 302 frames.
        for (int i = 0; i != maxSamples; i++)
        {
            results.Add(new MotionGoal.ResultFrame[maxFrames + smoothnessFrames]);
            for (int j = 0; j != maxFrames + smoothnessFrames; j++)
                results[i][j] = constructEmptyResultFrame();
        }
    }

    public MotionGoal.ResultFrame constructEmptyResultFrame()
    {
        // Sized for every rig bone and every pose freedom.
        return new MotionGoal.ResultFrame(rig.bones.Count, nPoseParams);
    }

    public void initialize()
    {
        // Sets up timing, ODE contexts, ground and terrain, the rig and the optimizer, then
        // snapshots the start state; later calls return at once.
        if (initialized)
            return;

        learnedGuesses = GetComponent<LearnedGuesses>();
        hasLearnedGuesses = learnedGuesses!=null;

        goalCombiner = GetComponent<MotionGoalCombiner>();
        if (goalCombiner!=null)
        {
            useGoalCombiner = true;
            goalCombiner.init();
        }

        Time.fixedDeltaTime = timeStep;
        // Caps Time.deltaTime at one fixed step, so Unity runs at most one fixed update per frame.
        Time.maximumDeltaTime = Time.fixedDeltaTime;

        nThreads = Environment.ProcessorCount;
        nContexts = nThreads + 1;
        // One ODE context per worker plus one for the displayed state.
        UnityOde.initOde(nContexts);
        // Seeded from the clock, so runs differ.
        UnityOde.odeRandSetSeed((uint)System.DateTime.Now.Ticks);

        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);

        UnityOde.odeSetContactSoftCFM(targetContactSoftCFM);
        UnityOde.odeSetFrictionCoefficient(frictionCoefficient);

        UnityOde.odeWorldSetGravity(0, -9.81f, 0);

        // Heights are flattened row by row: at resolution 513 that is 263,169 floats, with
        // heights[513*i+j] = GetHeight(j, i).
        GameObject terrainObject = GameObject.Find("Terrain");
        Terrain terrain = terrainObject == null ? null : terrainObject.GetComponent<Terrain>();
        if(terrain != null){
            TerrainData data = terrain.terrainData;
            PinnedArray<float> heights = new PinnedArray<float>(data.heightmapResolution * data.heightmapResolution);
            for (int i = 0; i != data.heightmapResolution; i++)
                for (int j = 0; j != data.heightmapResolution; j++)
                    heights[data.heightmapResolution * i + j] = data.GetHeight(j, i);
            UnityOde.odeCreateHeightfield(heights,
                data.heightmapScale.x * data.heightmapResolution,//terrain size
                data.heightmapScale.z * data.heightmapResolution,//terrain size
                data.heightmapResolution, data.heightmapResolution,
                1.0f//scale
                ,0//offset
                ,1f//thickness (the terrain is assumed to fill to this thickness below the actual height feild
                ,0 //wrap
                );
        }


        // The rotation is identity, so the plane stays horizontal through the origin.
        Vector3 planeNormal = new Vector3(0, 1, 0);
        Quaternion rot = Quaternion.Euler(0, 0, 0);
        planeNormal = (rot * planeNormal);
        int plane = UnityOde.odeCreatePlane(0, planeNormal.x, planeNormal.y, planeNormal.z, 0);

        if(targetCharacter == null){
            targetCharacter = transform;
        }

        rig.targetCharacter = targetCharacter;
        rig.createPhysicsObjects=true;
        rig.relaxedJointLimits = relaxedJointLimits;

        rig.extraHeadJoint = extraHeadJoint;

        // Only an Animator rig is built; a non-human Animator logs an exception, but building
        // continues.
        if (targetCharacter.GetComponent<Animator>()!=null)
        {
            Debug.Log("MotionOptimizer: The target character rig type appears to be a Mecanim Biped, building...");
            if (!targetCharacter.GetComponent<Animator>().isHuman)
                Debug.LogException(new Exception("The target character is not a human. Check import settings."));
            rig.useBoxesForFeet=boxesForFeet;
            rig.buildMecanimBipedRig(false);
            rig.printRig();
            rig.setKinematic(false);
            // Motors run at the substep length timeStep/internalSteps.
            if(softerMotorSpring){
                rig.initJointMotors(timeStep / internalSteps, 2000f, 200f, 10000f,maxForce);
                rig.mysteryMultiplier = 4f;
            }else{
                rig.initJointMotors(timeStep / internalSteps, 10000f,1000f,1,maxForce);
            }
            UnityOde.setCurrentOdeContext(0);
        }
        else {
            Debug.LogException(new Exception("The target character is missing an Animator component!"));
        }
        // Needs the built rig for its freedom count and nContexts for its thread contexts.
        initOptimizer();
        manager = new WorkerThreadManager(nThreads);
        // Keeps the freshly built world in slot 1, which Restart(1) returns to.
        UnityOde.saveOdeState(1);
        // saveControlParams records the splines that Restart restores; saveState copies context 0
        // to every context and marks it as the point each simulation restores.
        saveControlParams();
        saveState();
        initialized = true;
    }

    /// <summary>
    /// Creates a physical sphere into the scene
    /// </summary>
    /// <param name="position">initial position</param>
    /// <param name="velocity">initial velocity</param>
    /// <param name="radius">radius of the sphere</param>
    public void CreateSphere(Vector3 position, Vector3 velocity, float radius)
    {
        // The saved state is taken right after creation, so it includes the sphere.
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        GameObject go = new GameObject();
        go.tag = "Ball";
        OdeBody body = go.AddComponent<OdeBody>();
        OdeGeomSphere geom = go.AddComponent<OdeGeomSphere>();
        geom.radius = radius;
        geom.SetDensity(400);
        body.position = position;
        body.updateTransfromFromPhysics();
        UnityOde.odeGeomSetCollideBits(geom.GeomId,uint.MaxValue);
        UnityOde.odeGeomSetCategoryBits(geom.GeomId, 0);
        UnityOde.odeBodySetLinearVel(body.BodyId, velocity.x, velocity.y, velocity.z);
        UnityOde.saveOdeState();
        UnityOde.setCurrentOdeContext(0);
    }

    void Start()
    {
        initialize();
    }

    public void Restart(int slot=0)
    {
        // Workers must be idle before their ODE contexts are overwritten.
        System.GC.Collect();
        manager.waitAll();
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        UnityOde.restoreOdeState(slot);
        UnityOde.odeRandSetSeed((uint)System.DateTime.Now.Ticks);
        UnityOde.setCurrentOdeContext(0);
        UnityOde.saveOdeState();
        // A zero count makes the next batch a first frame: initial pose applied, no smoothing
        // frames.
        nFramesSimulated = 0;
        restoreControlParams();
    }

    public void saveControlParams()
    {
        // Allocates save on first use and copies state from context 0's splines, which track the
        // displayed motion.
        ThreadContext context = threadContexts[0];
        if (save == null)
        {
            save = new RecursiveTCBSpline[context.controlParams.Length];
        }
        for (int i = 0; i != context.controlParams.Length; i++)
        {
            if (save[i] == null)
                save[i] = new RecursiveTCBSpline();
            save[i].copyStateFrom(context.controlParams[i]);
        }
    }

    public void restoreControlParams()
    {
        foreach (ThreadContext context in threadContexts)
        {
            for (int i = 0; i != context.controlParams.Length; i++)
            {
                context.controlParams[i].copyStateFrom(save[i]);
                // save() makes restoreState rewind each spline to this snapshot.
                context.controlParams[i].save();
            }
        }
    }

    private void restoreState(ThreadContext threadContext)
    {
        // Selects the context's ODE world and rewinds it and its splines to their saved point;
        // every sample simulation starts here.
        UnityOde.setCurrentOdeContext(threadContext.threadIdx);
        ODEUtils.restoreOdeStateCheckValue();
        for (int i = 0; i != threadContext.controlParams.Length; i++)
        {
            threadContext.controlParams[i].restore();
        }
    }

    public void saveState()
    {
        // After a displayed step context 0 holds the new state; copying its splines to every
        // context and saving them makes the next batch start from it.
        UnityOde.saveOdeState();
        foreach (ThreadContext context in threadContexts)
        {
            for (int i = 0; i != context.controlParams.Length; i++)
            {
                if (context!=threadContexts[0])
                {
                    context.controlParams[i].copyStateFrom(threadContexts[0].controlParams[i]);
                }
                context.controlParams[i].save();
            }
        }
    }

    public void saveStateToFile(string filename)
    {
        ThreadContext context = threadContexts[0];
        // Two floats per spline, savedCurrent then savedDCurrent: 35 splines give 70 values.
        int len = context.controlParams.Length*2;
        PinnedArray<float> saveData = new PinnedArray<float>(len);
        for (int i = 0; i != context.controlParams.Length; i++)
        {
            saveData[i*2] = context.controlParams[i].savedCurrent;
            saveData[i*2+1] = context.controlParams[i].savedDCurrent;
        }
        UnityOde.saveOdeStateToFile(filename, 0, len, saveData);
    }

    public void loadStateFromFile(string filename)
    {
        ThreadContext context = threadContexts[0];
        int len = context.controlParams.Length * 2;
        PinnedArray<float> saveData = new PinnedArray<float>(len);
        UnityOde.loadOdeStateFromFile(filename, 0, len, saveData);
        // Context 0's ODE world is restored from the file first, then only its saved spline values
        // are replaced and rewound to; other contexts pick them up at the next saveState.
        restoreState(threadContexts[0]);
        for (int i = 0; i != context.controlParams.Length; i++)
        {
            context.controlParams[i].savedCurrent = saveData[i*2];
            context.controlParams[i].savedDCurrent = saveData[i * 2+1];
            context.controlParams[i].restore();
        }
    }

    public void saveCurrentAsStartPose()
    {
        for (int i = 0; i != nContexts; i++)
        {
            // Saves the current world into slots 0 through nContexts-1.
            UnityOde.saveOdeState(i);
        }
    }

    float[] savedBestSample = null;

    public float savedBestSampleDuration;
    public float savedBestSampleTimeElapsed;
    private float AdvanceSampleSingleStep(float timeStep, ref float[] sample, int sampleBaseIdx, ref RecursiveTCBSpline[] targets, ThreadContext ctx)
    {
        // in: sample and targets (position and time)
        // sample: per keyframe: rig motor targets and remaining time
        // targets: spline state
        // index of time is duration in seconds at segment time
        float duration = sample[sampleBaseIdx + nPoseParams + nExtraParams];
        // Splines head for keyframe 0, reached after duration seconds, with keyframe 1 at duration
        // plus its own segment time; reading keyframe 1 requires nKeyFrames of at least 2.
        float totalDuration = sample[sampleBaseIdx + nValuesPerFrame + nPoseParams + nExtraParams]+duration;
        if (duration == 0) {
            return 0;//skip this
        }
        // With 0.05 s left at timeStep 1/30, the first call steps 0.0333 and stores 0.0167; the
        // next steps only 0.0167, stores 0 and returns -0.0167.
        float timeStepClamped = Math.Min(timeStep, duration);
        if(targets.Length != nPoseParams+nExtraParams){
            Debug.LogError("Something wrong!");
        }
        for (int i = 0; i != nPoseParams+nExtraParams; i++)
        {
            targets[i].step(timeStepClamped
                , sample[sampleBaseIdx + i], duration, sample[sampleBaseIdx + nValuesPerFrame + i], totalDuration);
            
        }
        duration -= timeStep;
        sample[sampleBaseIdx + nPoseParams + nExtraParams] = Math.Max(0,duration);
        return duration;
    }

    
    //wrapper that performs the keyframe telescoping and ml guess concatenation
    private void AdvanceSample(float timeStep, ref float[] sample, int sampleBaseIdx, ref RecursiveTCBSpline[] currentParams, ThreadContext ctx)
    {
        // A negative remainder means keyframe 0 was passed during this step; the sample then drops
        // it and gains a new last keyframe. A zero duration returns 0 and leaves the sample
        // unchanged.
        float remainder = AdvanceSampleSingleStep(timeStep, ref sample, sampleBaseIdx, ref currentParams, ctx);
        if (remainder < 0) {
            //control path finished, time to generate new guess or extend the motion
            float extra = -remainder; //time overshoot
            // The estimate buffers are shared by the worker threads.
            if (hasLearnedGuesses) lock (optimizerLock) {
                //use estimates
                if(estimatePrev == null) {
                    estimatePrev = new PinnedArray<float>(nValuesPerFrame);
                }
                if(estimateNext == null) {
                    estimateNext = new PinnedArray<float>(nValuesPerFrame);
                }
                // Shifts keyframes 1..n-1 down by one; Array.Copy copies overlapping ranges within
                // one array as if through a temporary buffer, so nothing is overwritten before it
                // is read.
                System.Array.ConstrainedCopy(sample, sampleBaseIdx + nValuesPerFrame, sample, sampleBaseIdx, nValuesPerFrame*(nKeyFrames-1));
                // After the shift, the estimator reads what is now keyframe 1, and its output
                // fills the last keyframe; the overshoot is not applied on this path.
                System.Array.ConstrainedCopy(sample, sampleBaseIdx + nValuesPerFrame, estimatePrev.arr, 0, nValuesPerFrame);
                learnedGuesses.estimateNextSegment(estimatePrev, estimateNext);
                System.Array.ConstrainedCopy(estimateNext.arr, 0, sample, sampleBaseIdx + nValuesPerFrame*(nKeyFrames-1), nValuesPerFrame);
            }
            else
            {
                //extend the motion, hope we receive an estimate next time
                System.Array.ConstrainedCopy(sample, sampleBaseIdx + nValuesPerFrame, sample, sampleBaseIdx, nValuesPerFrame*(nKeyFrames-1));
                // The last keyframe keeps its old values and gets a duration of half the width of
                // the last duration bound: with bounds 0.2 and 0.286 that is 0.043 s.
                sample[sampleBaseIdx + nInputs - 1] = 0.5f * (maxValues[nInputs-1] - minValues[nInputs-1]);
                // Applies the overshoot to the new keyframe 0, so the time stepped still adds up
                // to timeStep.
                AdvanceSampleSingleStep(extra, ref sample, sampleBaseIdx, ref currentParams, ctx); //apply extra time overshoot to this new segment
            }
        } else {
            //nothing to do
        }
    }

    private bool AdvanceOde(float timeStep, ThreadContext ctx, bool breakOnErrors = true)
    {
        // Drives the rig toward the current spline values and steps the selected ODE context
        // internalSteps times.
        for (int i = 0; i != internalSteps; i++)
        {
            for (int j = 0; j < nPoseParams; j++) {
                // NaN targets fall back to the middle of the joint range (limits -1 and 1.5 give
                // 0.25); other values are clamped into the limits.
                if(float.IsNaN(ctx.controlParams[j].currentValue)){
                    ctx.tempFloats[j] = 0.5f * (minMotorAngles[j] + maxMotorAngles[j]);
                } else {
                    ctx.tempFloats[j] = Math.Max(minMotorAngles[j], Math.Min(ctx.controlParams[j].currentValue, maxMotorAngles[j]));
                }
            }
            rig.driveMotorsToTarget(timeStep / internalSteps, ctx.tempFloats);
            if(optimizeFmax){
                // tempFloats is refilled with the unclamped force spline values after
                // driveMotorsToTarget has read the pose targets.
                for (int j = 0; j < nExtraParams; j++) {
                    ctx.tempFloats[j] = ctx.controlParams[j+nPoseParams].currentValue;
                }
                rig.setFMaxForEachCategory(ctx.tempFloats);
            }
            if(fastSteps)
            {
                UnityOde.stepOdeFast(timeStep / internalSteps);
            }
            else
            {
                UnityOde.stepOde(timeStep / internalSteps, breakOnErrors);
            }
        }
        return true;
    }

    public void readStateToResults(MotionGoal.ResultFrame r)
    {
        // Each frame stores the rig's global state and every bone, with timeStep as its time.
        r.readGlobalState(rig);
        r.time = timeStep;
        for (int i = 0; i < rig.bones.Count; i++)
        {
            Rig.BoneData b = rig.bones[i];
            r.readFrom(b, i, false);
        }
    }

    private void SimulateSampleThreaded(ThreadContext threadContext)
    {
        // Simulates one slot in the thread's own ODE context and fills results[sampleIdx] and
        // nResultFrames[sampleIdx] for evaluateSample.
        int sampleoffset = threadContext.sampleIdx * dim;
        if (threadContext.threadIdx > nContexts || threadContext.threadIdx < 0)
            throw new Exception("Invalid thread idx " + threadContext.threadIdx);

        //init state
        restoreState(threadContext);
        if (nFramesSimulated == 0) {
            applyPoseFromFirstControl(threadContext);
        }
        
        // Copied to inputs because AdvanceSample shifts keyframes and shortens durations in place;
        // samples keeps the original for the sampler.
        for (int i = 0; i != nInputs; i++)
        {
            threadContext.inputs[i] = samples[sampleoffset + i];
        }

        for (int i = nInputs; i != dim; i++)
        {
            samples[sampleoffset + i] = 0;//maybe NAN (non-inited output) ?
        }
        // Simulated length is the summed durations, clamped: 1.4 s gives 42 steps at 1/30, and 0.3
        // s is raised to minTimeS 0.5.
        float remainingTime = computeSampleLengthSeconds(threadContext.sampleIdx);
        remainingTime = Math.Min(maxTimeS, remainingTime);
        remainingTime = Math.Max(minTimeS, remainingTime);

        //copy smoothing frames to position zero
        int frame = 0;
        // After the first frame the recorded frames of the displayed motion come first, and the
        // frame count includes them.
        if (nFramesSimulated > 0)
        {
            //copy old frames
            for (int i = 0; i != smoothnessFrames;i++ )
            {
                results[threadContext.sampleIdx][i].copyFrom(oldResults[i]);
            }
            frame = smoothnessFrames;
        }

        while (remainingTime>0)
        {
            //advance control
            AdvanceSample(timeStep, ref threadContext.inputs, 0, ref threadContext.controlParams, threadContext);
            //advance simulation, store vars
            if (!AdvanceOde(timeStep, threadContext, false))
            {
                frame = nResultFrames[threadContext.sampleIdx] = 0;
                break; //bad config, exit
            }

            MotionGoal.ResultFrame r = results[threadContext.sampleIdx][frame];
            readStateToResults(r);
            if (threadContext.sampleIdx >= nResultFrames.Length)
            {
                Debug.LogError("Not enough result frames");
            }
            //add to total
            frame++;
            // Updated every step, so it counts the frames written so far.
            nResultFrames[threadContext.sampleIdx] = frame;

            remainingTime -= timeStep;
        }
    }

    private void applyPoseFromFirstControl(ThreadContext threadContext){
        // Only with optimizeInitialPose: snaps the rig to keyframe 0's clamped pose and starts the
        // pose splines at keyframe 0's unclamped values. Force limits come from the force splines'
        // current values, not from the sample.
        if(!optimizeInitialPose){
            return;
        }
        int sampleoffset = threadContext.sampleIdx * dim;
        for (int j = 0; j < nPoseParams; j++) {
            threadContext.tempFloats[j] = Math.Max(minMotorAngles[j], Math.Min(samples[sampleoffset+j], maxMotorAngles[j]));
        }
        rig.motorAnglesToPose(threadContext.tempFloats,false);
        for(int i = 0;i<nPoseParams;i++){
            threadContext.controlParams[i].setCurrentValue(samples[sampleoffset+i]);
        }
        if(optimizeFmax){
            for (int j = 0; j < nExtraParams; j++) {
                threadContext.tempFloats[j] = threadContext.controlParams[j+nPoseParams].currentValue;
            }
            rig.setFMaxForEachCategory(threadContext.tempFloats);
        }
    }

    private void ProcessSamplesThreaded(System.Object o)
    {
        // Shared scratch, allocated by whichever worker arrives first.
        if(fullSample == null){
            fullSample = new PinnedArray<float>(nInputs);
        }
        if(somSample == null){
            somSample = new PinnedArray<float>(2);
        }
        ThreadContext threadContext = (ThreadContext)o;
        // Worker loop: under optimizerLock it claims the next slot, drawing a new sample first if
        // none is waiting; it simulates and scores outside the lock and reports back under it.
        while (processedSampleIdx < nSamples)
        {
            int sampleIdx = -1;
            bool useMachineLearningProposal=false;
            lock (optimizerLock)
            {
                // Seeded guesses fill slots ahead of processedSampleIdx; a new draw is made only
                // once all of them are claimed.
                if(generatedSampleIdx <= processedSampleIdx)
                {
                    // Greedy phase: with nSamples 1000 and greedySamplePercentage 10 it begins
                    // after slot 900.
                    if (opt.getBestObjectiveFuncValue() > 0 && processedSampleIdx > nSamples * (100-greedySamplePercentage) / 100)
                    {
                        opt.setParams(0.5f, 1, 0.00f, 0, 100, this.greedySampleStdev);
                        IntPtr sample = OdeWrapper.ToIntPtr(opt.getSample());
                        // In SOM mode the draw is a grid point, recorded at the slot about to be
                        // filled and decoded into a full sample.
                        if(hasLearnedGuesses && learnedGuesses.somSampling()){
                            Marshal.Copy(sample, somSample.arr, 0, 2);
                            Marshal.Copy(sample, samplesSomSpace, 2*processedSampleIdx, 2);
                            learnedGuesses.somSample(somSample[0], somSample[1], fullSample);
                            addSampleToSimulateAndEvaluate(fullSample.arr);
                        }else{
                            Marshal.Copy(sample, tempSampleBuffer, 0, nInputs);
                            addSampleToSimulateAndEvaluate(tempSampleBuffer);
                        }
                    }
                    else if (hasLearnedGuesses && learnedGuesses.canSampleFromProductDistribution())
                    {
                        //sample from distribution
                        useMachineLearningProposal=true;
                        // Only the proposal is taken here; the draw from the learned product
                        // distribution happens after the slot is claimed.
                        if(threadContext.proposalMean==null){
                            threadContext.proposalMean = new PinnedArray<float>(nInputs);
                        }
                        if(threadContext.proposalStd==null){
                            threadContext.proposalStd = new PinnedArray<float>(nInputs);
                        }
                        opt.getProposalGaussian(threadContext.proposalMean, threadContext.proposalStd);
                    }
                    else if (hasLearnedGuesses && learnedGuesses.somSampling())
                    {
                        //sample from distribution
                        IntPtr sample = OdeWrapper.ToIntPtr(opt.getSample());
                        // The first SOM draw of a batch replays bestSOMSample; clearBestResults
                        // resets usedBestSOM.
                        if(usedBestSOM){
                            Marshal.Copy(sample, somSample.arr, 0, 2);
                            Marshal.Copy(sample, samplesSomSpace, 2*processedSampleIdx, 2);
                            learnedGuesses.somSample(somSample[0], somSample[1], fullSample);
                        }else{
                            System.Array.Copy(bestSOMSample.arr,0,somSample.arr,0,2);
                            System.Array.Copy(bestSOMSample.arr,0,samplesSomSpace,2*processedSampleIdx,2);
                            learnedGuesses.somSample(somSample[0], somSample[1], fullSample);
                            usedBestSOM = true;
                        }
                        addSampleToSimulateAndEvaluate(fullSample.arr);
                    }
                    else
                    {
                        //sample from distribution
                        IntPtr sample = OdeWrapper.ToIntPtr(opt.getSample());
                        Marshal.Copy(sample, tempSampleBuffer, 0, nInputs);
                        addSampleToSimulateAndEvaluate(tempSampleBuffer);
                    }
                }
                // A sample drawn above, or the one drawn just below, is written at
                // generatedSampleIdx, which equals this slot when no seeded guess was waiting.
                sampleIdx = processedSampleIdx;
                processedSampleIdx++;
                if(useMachineLearningProposal)
                {
                    if (threadContext.outSample == null)
                    {
                        threadContext.outSample = new PinnedArray<float>(nInputs);
                    }
                    learnedGuesses.sampleFromProductDistribution(threadContext.proposalMean, threadContext.proposalStd, threadContext.outSample); //proposal moved further away
                    // A C# lock is reentrant for the thread that already holds it, so this nested
                    // lock does not block.
                    lock (optimizerLock)
                    {
                        System.Array.Copy(threadContext.outSample.arr, tempSampleBuffer, nInputs);
                        addSampleToSimulateAndEvaluate(tempSampleBuffer);
                    }
                }
            }

            threadContext.sampleIdx = sampleIdx;
            // Simulation and scoring run outside the lock, in parallel across workers.
            SimulateSampleThreaded(threadContext);
            double val = evaluateSample(sampleIdx);
            lock (optimizerLock)
            {
                //write output
                if (storedInputs == null)
                {
                    storedInputs = new PinnedArray<float>(nInputs);
                }
                if (storedOutputs == null)
                {
                    storedOutputs = new PinnedArray<float>(nOutputs);
                }
                // In SOM mode the sampler learns from grid coordinates rather than full inputs,
                // and the best SOM point is taken only from slots after the seeded guesses.
                if(hasLearnedGuesses && learnedGuesses.somSampling()){
                    Array.Copy(samplesSomSpace,sampleIdx*2,storedInputs.arr,0,2);
                    if(sampleIdx > lastGeneratedSampleIdx && val > bestSOMFitness){
                        bestSOMFitness = (float)val;
                        bestSOMFitnessIndex = sampleIdx;
                        Array.Copy(samplesSomSpace,sampleIdx*2,bestSOMSample.arr,0,2);
                    }
                } else {
                    Array.Copy(samples,sampleIdx*dim,storedInputs.arr,0,nInputs);
                }
                
                //clamp values so that they are within proper ranges
                if(hasLearnedGuesses && learnedGuesses.somSampling()){
                    // NaN coordinates go to the centre of the grid range; others are clamped to
                    // it.
                    for (int i = 0; i != 2; i++)
                    {
                        float x = storedInputs[i];
                        if (float.IsNaN(x)) x = 0.5f*(optMinValues[i]+optMaxValues[i]);
                        if (x < optMinValues[i]) x = optMinValues[i];
                        if (x > optMaxValues[i]) x = optMaxValues[i];
                        storedInputs[i] = x;
                    }
                }
                Array.Copy(samples,sampleIdx*dim+nInputs,storedOutputs.arr,0,nOutputs);
                opt.putSample(storedInputs, storedOutputs, val);
                if (sampleIdx < fitnesses.Count)
                {
                    fitnesses[sampleIdx] = (float)val;
                }
                // A new best also refreshes the predicted heading and velocity from its results.
                if (val > resultFitness)
                {
                    resultIndex = sampleIdx;
                    resultFitness = val;
                    updatePredictedFeatures();
                }
            }
            // In the first frame only one sample is simulated, on the calling thread.
            if (firstFrame) break; //only one thread in first frame
            // Yields the rest of the time slice to other threads.
            Thread.Sleep(0);
        }
    }

    private void updatePredictedFeatures(){
        // Reads frame min(nResultFrames, predictedTimeAhead/timeStep) of the best slot, e.g. 15
        // for 0.5 s at 1/30. It expresses the centre-of-mass velocity in the frame of rotation 0
        // and the chest rotation as a Unity yaw in degrees.
        int simulatedFrames = (int)(predictedTimeAhead/timeStep);
        simulatedFrames = Math.Min(nResultFrames[resultIndex], simulatedFrames);
        MotionGoal.ResultFrame r = results[resultIndex][simulatedFrames];
        Quaternion rot = r.rotations[0];
        Vector3 globalVel = r.getCOMVelocity();
        predictedLocalVelocity = Quaternion.Inverse(rot) * globalVel;
        int index = rig.getChestIndex();
        Quaternion chestRotation = r.rotations[index];
        Quaternion unityChestRotation = r.odeBodies[index].physicsToUnityRotation(chestRotation);
        predictedHorAngle = unityChestRotation.eulerAngles.y;
    }

    private float computeSampleLengthSeconds(int idx)
    {
        // Sums every keyframe duration of a slot: seven segments of 0.25 s give 1.75 s.
        float val = 0;
        for (int k = nKeyFrames, i = 0; i < k; i++) {
            val += samples[idx*dim + i * nValuesPerFrame + nPoseParams + nExtraParams];
        }
        return val;
    }

    public float[] keyFramePoints(int idx)
    {
        // Returns cumulative end times: durations 0.1, 0.3 and 0.2 give 0.1, 0.4 and 0.6.
        float[] rv = new float[nKeyFrames];
        float ctime=0;
        for (int k = nKeyFrames, i = 0; i < k; i++)
        {
            float segtime = samples[idx * dim + i * nValuesPerFrame + nPoseParams + nExtraParams];
            rv[i] = ctime + segtime;
            ctime += segtime;
        }
        return rv;
    }

    public void playBestResultStep()
    {
        // Advances the displayed state one step along the best slot until its summed duration has
        // been played: 1.75 s at 1/30 allows 53 steps.
        manager.waitAll();
        if (resultIndex>=0 && savedBestSampleTimeElapsed < savedBestSampleDuration)
        {
            UpdateResults();
            DisplayOneSimulationStep(resultIndex);
            savedBestSampleTimeElapsed += timeStep;
        }
    }

    public void somSampleTest(float row, float col){
        // Decodes a grid point and writes all dim values over the best slot, so resultIndex must
        // be valid.
        PinnedArray<float> fullSample = new PinnedArray<float>(dim);
        learnedGuesses.somSample(row, col, fullSample);
        Array.Copy(fullSample.arr,0,samples,resultIndex*dim,dim);
    }

    public void forceSampleAsBest(int sampleIndex)
    {
        // Restarts from slot 0 and makes the given slot the one playBestResultStep plays.
        Restart(0);
        resultIndex = sampleIndex;
        // A count of 1 keeps later batches from treating the next frame as a first frame.
        nFramesSimulated = 1;
        savedBestSampleDuration = computeSampleLengthSeconds(resultIndex);
        savedBestSampleTimeElapsed = 0;
        threadContexts[0].sampleIdx = resultIndex;
        restoreState(threadContexts[0]);
        saveState();
    }

    public void playBestResultReset()
    {
        Restart(0);
        // Display steps shift the best slot's keyframes in place, so the copy saved at the end of
        // iterativeOptimizeStep is written back before replaying from slot 0.
        Array.Copy(savedBestSample,0,samples,resultIndex*dim,dim);
        savedBestSampleDuration = computeSampleLengthSeconds(resultIndex);
        savedBestSampleTimeElapsed = 0;
        threadContexts[0].sampleIdx = resultIndex;
        restoreState(threadContexts[0]);
        // nFramesSimulated is 0 after Restart, so the initial pose is applied when
        // optimizeInitialPose is set.
        applyPoseFromFirstControl(threadContexts[0]);
        saveState();
    }

    public void iterativeOptimizeStart()
    {
        // Only seeds the batch; the simulation runs in the next iterativeOptimizeStep.
        clearBestResults();
        StartSimulating();
    }
    
    private void clearBestResults()
    {
        // Reset before each batch; resultFitness -1 also tells iterativeOptimizeStep that no
        // earlier result exists.
        resultFitness = -1;
        resultIndex = -1;
        bestSOMFitness = -1;
        bestSOMFitnessIndex = -1;
        usedBestSOM = false;
    }

    public void iterativeOptimizeStep()
    {
        // Runs a full batch of nSamples and records its best slot for playback.
        manager.waitAll();

        //make sure this constant is right
        UnityOde.odeSetContactSoftCFM(targetContactSoftCFM);
        UnityOde.odeSetFrictionCoefficient(frictionCoefficient);
        //save to data and start again
        //set optimizer to skip new samples
        if (resultFitness >= 0)
        {
            // With an earlier result, the sampler is pruned and the batch reseeded with learned
            // guesses, the saved best sample and reference animation guesses; otherwise the seeds
            // from iterativeOptimizeStart are used.
            int prune = Math.Max(1, nSamples * prunedSamplesPercentage / 100);
            opt.prune(prune);
            generatedSampleIdx = 0;
            processedSampleIdx = 0;
            if(learnedGuesses!=null){
                learnedGuesses.addMLGuesses();
            }
            //Archive all the features that we know are good
                Array.Copy(savedBestSample, 0, tempSampleBuffer, 0, nInputs);
                // savedBestSample holds the inputs as they were before display steps shifted them.
                addSampleToSimulateAndEvaluate(tempSampleBuffer);

            addReferenceAnimationGuesses(iterationReferenceAnimationSamples);
        }
        applyDefaultSamplingParams();
        clearBestResults();
        // In the very first batch, one sample runs on this thread before the remaining workers are
        // submitted; waitAll below blocks for the whole batch.
        SpawnOptimizeThreads();
        UnityOde.setCurrentOdeContext(0);
        //waitopt
        manager.waitAll();
        if(learnedGuesses!=null)
        {
            // Learned guesses are added first after the counters reset, so they occupy the first
            // nMachineLearningGuesses slots.
            float maxmlguessfit = 0;
            for (int i = 0; i != learnedGuesses.nMachineLearningGuesses; i++)
            {
                maxmlguessfit = Mathf.Max(maxmlguessfit, fitnesses[i]);
            }
            maxMLGuessFitness = maxmlguessfit;
        }
        resultFitnessDisplay = resultFitness;
        resultIndexDisplay = resultIndex;
        bestSOMFitnessIndexDisplay = bestSOMFitnessIndex;
        // Needs a best slot from this batch; the copy lets playBestResultReset and training use
        // the unshifted inputs.
        savedBestSample = new float[dim];
        Array.Copy(samples, resultIndex * dim, savedBestSample, 0, dim);
        savedBestSampleDuration = computeSampleLengthSeconds(resultIndex);
        savedBestSampleTimeElapsed = 0;
    }

    public void iterativeNextFrame()
    {
        // Logs the result, trains learned guesses on the best sample above the threshold, and
        // prunes the sampler. Outside SOM mode it moves every stored sample forward one timeStep,
        // so each stays aligned with the displayed motion.
        ResultsGUI g = GetComponent<ResultsGUI>();
        if (g!=null)
        {
            g.timestep = timeStep;
            g.AddResult(Time.frameCount,resultFitness,learnedGuesses!=null?resultIndex<learnedGuesses.nMachineLearningGuesses:false,maxMLGuessFitness);
        }
        if (learnedGuesses != null && learnedGuesses.isLearning && resultFitness> learnedGuesses.learningFitnessThreshold)
        {
            float[] features = new float[learnedGuesses.featureDim];
            learnedGuesses.extractFeatures(features,true);
            learnedGuesses.TrainSample(ref savedBestSample, ref features, (float)resultFitness);
        }
        int prune = Math.Max(1, nSamples * prunedSamplesPercentage / 100);
        opt.prune(prune);

        if(!(hasLearnedGuesses && learnedGuesses.somSampling())){
            //move here
            SampleArray allSamples = opt.getAllSamples();
            for (int i = 0; i != allSamples.getCount(); i++)
            {
                OptimizerSample s = allSamples.getSample(i);
                // Slot 0 of samples serves as the work area, and context 0's splines carry the
                // advance.
                Marshal.Copy(OdeWrapper.ToIntPtr(s.getInputs()), samples, 0, dim);//copy this sample to work
                AdvanceSample(timeStep, ref samples, 0, ref threadContexts[0].controlParams, threadContexts[0]);//advance it
                for (int j = 0; j < nInputs; j++)//clamp inputs
                {
                    // A shift can leave durations out of range: the 0.043 s given to a new last
                    // keyframe is raised to minSegmentTime 0.2.
                    samples[j] = Math.Min(maxValues[j], Math.Max(minValues[j], samples[j]));
                }
                Marshal.Copy(samples, 0, OdeWrapper.ToIntPtr(s.getInputs()), dim);//copy back work to this sample

            }
            // Tells the sampler that its stored inputs changed.
            opt.landscapeUpdated(allSamples);
        }
    }

    public void waitForThreadsDone()
    {
        manager.waitAll();
    }

    //can be called while simulation is running, starts simulating when we have nThreads samples
    public void addSampleToSimulateAndEvaluate(float[] sampleInputs)
    {
        // Writes a clamped copy into the next free slot: with force bounds 20..140, NaN becomes 80
        // and 150 becomes 140. Workers call it while holding optimizerLock.
        for (int j = 0; j != nInputs; j++)
        {
            float x = sampleInputs[j];
            if (float.IsNaN(x)) x = 0.5f*(minValues[j]+maxValues[j]);
            if (x < minValues[j]) x = minValues[j];
            if (x > maxValues[j]) x = maxValues[j];
            samples[generatedSampleIdx*dim+j] = x;
        }
        generatedSampleIdx++;
    }

    public void addSampleToSimulateAndEvaluateSOM(float row, float col, float[] sampleInputs)
    {
        // Records the grid point at the slot that the following call fills.
        samplesSomSpace[generatedSampleIdx*2] = row;
        samplesSomSpace[generatedSampleIdx*2+1] = col;
        addSampleToSimulateAndEvaluate(sampleInputs);
    }

    private void generateInitialGuesses()
    {
        // Seeds a batch in this order: learned guesses, reference animation guesses, then
        // predictedBestSample and its reduced-force variants.
        if(learnedGuesses!=null)
            learnedGuesses.addMLGuesses();

        addReferenceAnimationGuesses(referenceAnimationSamplesPercentage);

        //also guesses from prev best result
        //special role as a seed
        if (predictedBestSample!=null) {
            Array.ConstrainedCopy(predictedBestSample, 0, tempSampleBuffer, 0, nInputs);
            addSampleToSimulateAndEvaluate(tempSampleBuffer); //directly copy

            if (optimizeFmax && minFmaxGuesses) {            
                //tweaked predicted best sample - try moving forward instead of standing
                for (int i = 0; i != nKeyFrames; i++)
                {
                    // Each variant keeps the earlier changes, lowering force values 2 and 3, then
                    // also 0, then also 1. With maxForce 140 the value 14 is clamped up to
                    // minForce 20 when added; four force values exist only with optimizeFmax.
                    tempSampleBuffer[i*nValuesPerFrame+nPoseParams+2] = maxForce/10f;
                    tempSampleBuffer[i*nValuesPerFrame+nPoseParams+3] = maxForce/10f;
                }
                addSampleToSimulateAndEvaluate(tempSampleBuffer);
                
                //also try center of mass relevant constraints
                for (int i = 0; i != nKeyFrames; i++)
                {
                    tempSampleBuffer[i*nValuesPerFrame+nPoseParams] = maxForce/10f;
                }
                addSampleToSimulateAndEvaluate(tempSampleBuffer);
                for (int i = 0; i != nKeyFrames; i++)
                {
                    tempSampleBuffer[i*nValuesPerFrame+nPoseParams+1] = maxForce/10f;
                }
                addSampleToSimulateAndEvaluate(tempSampleBuffer);
            }
        }

        // Slots after this one come from the sampler during the batch.
        lastGeneratedSampleIdx = generatedSampleIdx-1;
        //otherwise random values, offering better chance for all kinds of guesses
    }

    private void addReferenceAnimationGuesses(int percentage)
    {
        //add guesses based on the best sample from the previous optimization step, with temporal offsetting of the last keyframe
        //add guesses by sampling between maxs' and min's
        ControlSplineFromAnimation animationGuesses = GetComponent<ControlSplineFromAnimation>();
        // Nothing is added without an enabled ControlSplineFromAnimation that has precalculated
        // angles.
        if (animationGuesses && animationGuesses.enabled && animationGuesses.preCalculated.angles != null)
        {
            float maxServoTime = maxTimeS / nKeyFrames;
            System.Random rand = new System.Random();

            // Extension guesses (10% of 1000 by default) exist only once predictedBestSample is
            // set; they keep all keyframes except the last.
            for (int i = 0; i != nSamples*referenceAnimationExtensionSamplesPercentage/100; i++)
            {
                if(predictedBestSample!=null)
                {
                    Array.ConstrainedCopy(predictedBestSample, 0, tempSampleBuffer, 0, nInputs);

                    int w = 0;
                    float val = 0;
                    for (int k = 0; k < nKeyFrames; k++)
                    {                        
                        //frame and value indices
                        int frame = k * nValuesPerFrame + nValuesPerFrame - 1;
                        if(k!=nKeyFrames-1) {
                            val = tempSampleBuffer[frame];
                            // The offset w sums rounded segment lengths: 0.2 s and 0.25 s at 1/30
                            // give 6 and 8, so w is 14 before the last keyframe.
                            w += (int)(0.5f+val/timeStep);
                        } else {
                            //offset the last one
                            //window to bring segments back in range
                            val = minSegmentTime + (float)rand.NextDouble() * (maxServoTime - minSegmentTime);
                            w += (int)(0.5f+val/timeStep);
                            // The last keyframe gets a random duration and the animation pose at
                            // clipOffsetFrames plus the total offset, with full force limits.
                            int frameIdx = animationGuesses.clampIndex(animationGuesses.clipOffsetFrames + w);
                            Array.ConstrainedCopy(animationGuesses.preCalculated.angles[frameIdx], 0,
                                tempSampleBuffer, k * nValuesPerFrame, nPoseParams);
                            tempSampleBuffer[frame] = val;
                            for (int l = 0; l < nExtraParams; l++)
                            {
                                tempSampleBuffer[k * nValuesPerFrame + nPoseParams + l] = maxForce;
                            }
                        }
                    }
                    addSampleToSimulateAndEvaluate(tempSampleBuffer);
                }
            }
            //initalize with guesses
            for (int i = 0; i != nSamples*percentage/100; i++)
            {
                // Plain guesses draw every keyframe's duration at random and take each pose from
                // the animation at the cumulative offset: 1000 samples at 50% give 500.
                int w = 0;
                float val = 0;
                for (int k = 0; k < nKeyFrames; k++) {
                    val = minSegmentTime + (float)rand.NextDouble() * (maxServoTime - minSegmentTime);
                    w += (int)(0.5f+val/timeStep);
                    int frameIdx = animationGuesses.clampIndex(animationGuesses.clipOffsetFrames + w);
                    Array.ConstrainedCopy(animationGuesses.preCalculated.angles[frameIdx], 0, 
                        tempSampleBuffer, k * nValuesPerFrame, nPoseParams);
                    int frame = k * nValuesPerFrame + nValuesPerFrame - 1;
                    tempSampleBuffer[frame] = val;
                    for(int j=0;j<nExtraParams;j++){
                        tempSampleBuffer[k * nValuesPerFrame + nPoseParams + j] = maxForce;
                    }
                }
                addSampleToSimulateAndEvaluate(tempSampleBuffer);
            }
        }
    }

    /// <summary>
    /// ready threads and start simulating
    /// </summary>
    private void StartSimulating()
    {
        // Counters reset so the seeds fill from slot 0; goal targets and spline mixing are
        // refreshed before seeding.
        generatedSampleIdx = 0;
        processedSampleIdx = 0;
        foreach (MotionGoal goal in goals)
        {
            goal.updateTargets(rig);
        }
        foreach (ThreadContext context in threadContexts)
        {
            foreach(RecursiveTCBSpline param in context.controlParams){
                param.linearMix = Math.Max(0,1-velSmoothing);
            }
        }
        applyDefaultSamplingParams();
        generateInitialGuesses();
    }

    /// <summary>
    /// In both modes the random initial draw count is nSamples*randomInitPercentage/100.
    /// </summary>
    private void applyDefaultSamplingParams(){
        if(!lessMultiModalSampling){
            opt.setParams(0.5f,1, 0.01f,nSamples*randomInitPercentage/100, 0,greedySampleStdev); //no 0 dev in init to not use it later
        } else {
            opt.setParams(0.1f,0, 0, nSamples*randomInitPercentage/100, 0, greedySampleStdev); //exploitative
        }
    }

    //evaluate one sample in memory, results are in the designated memory block
    private double evaluateSample(int i)
    {
        // Multiplies biased goal fitnesses, each (1-fitnessBias)*f + fitnessBias: bias 0.2 with f
        // 0.5 gives 0.6, a second goal at 0.9 makes the product 0.54, and fitnessPow 0.25 turns
        // that into about 0.857.
        double val = 1;
        // A slot with no frames scores 0.
        if (nResultFrames[i] == 0) {
            val = 0;//return 0 immediately
        }
        else
        {
            //we need to do this separately, since we may have power scaling between the fitnesses
            if(!useGoalCombiner){
                foreach (MotionGoal goal in goals)
                {
                    goal.timeStep = timeStep;
                    double fVal = goal.calculateFitnessThreadSafe(rig, results[i], nResultFrames[i]);
                    // updateOutputs writes the goal's shared fitness field, so it runs under the
                    // lock.
                    if (fVal < 0)//class doesn't support our fitness calc method
                    {
                        lock (optimizerLock)
                        {
                            goal.updateOutputs(rig, results[i], nResultFrames[i]);
                            fVal = goal.fitness;
                        }
                    }
                    val *= (1-goal.fitnessBias)*fVal + goal.fitnessBias;
                }
            } else {
                lock (optimizerLock)
                {
                    // Combiner calls are serialized by the lock.
                    val = goalCombiner.getCombinedFitness(rig,results[i],nResultFrames[i]);
                }
            }
        }
        val = Math.Pow(val, fitnessPow);
        return val;
    }

    private void SpawnOptimizeThreads()
    {
        // Starts a batch on nThreads workers.
        fitnesses.Clear();
        for (int i = 0; i != nSamples; i++)
            fitnesses.Add(-1);
        for (int i = 0; i != nThreads; i++)
        {
            int threadidx = manager.allocateThread();
            // Contexts are offset by one, so context 0 keeps the displayed state.
            ThreadContext context = threadContexts[threadidx+1];
            //evaluate now if we can
            if (firstFrame)
            {
                //pseudosingle threaded mode
                ProcessSamplesThreaded(context);//evaluate many samples if needed
                firstFrame = false;
            }
            else
            {
                //allocate optimization
                manager.submit(ProcessSamplesThreaded, context, threadidx);
            }
        }
    }

    private void UpdateResults()
    {
        if (nResultFrames[resultIndex] == 0)
            Debug.LogError("Included a skipped sample");
        // Rewinds context 0 to the saved display state before the next display step.
        restoreState(threadContexts[0]);
    }

    /// <summary>
    /// advance and also read sim state to output results
    /// </summary>
    /// <param name="sampleIdx"></param>
    private void DisplayOneSimulationStep(int sampleIdx)
    {
        // Plays one step of the slot from the saved display state, records smoothing frames before
        // and after it, and saves the outcome as the new start for every context.
        restoreState(threadContexts[0]);
        if (smoothnessFrames >= 1)
            readStateToResults(oldResults[0]);
        // Advances the slot in place, so its keyframes and durations reflect the elapsed time for
        // the next batch.
        AdvanceSample(timeStep, ref samples, sampleIdx*dim, ref threadContexts[0].controlParams, threadContexts[0]);
        if (predictedBestSample == null) {
            predictedBestSample = new float[dim];
        }
        // Copied after the advance, so the next batch's seed starts where this step ends.
        Array.ConstrainedCopy(samples, sampleIdx * dim, predictedBestSample, 0, dim);
        if (!AdvanceOde(timeStep,threadContexts[0], false))
        {
            Debug.LogWarning("The chosen control path breaks ode, restoring physics state!");
            restoreState(threadContexts[0]);
        }
        if (smoothnessFrames >= 2)
            readStateToResults(oldResults[1]);
        // Copies context 0 to every context.
        saveState();
        // A non-zero count makes later simulations place the recorded frames first.
        nFramesSimulated++;
    }
}
