/*
 * Optimizes keyframed joint targets for a physics-simulated character built from a Mecanim rig,
 * then replays the best motion found or turns it into an animation clip. Each round, the main
 * thread (Update, AdvanceSimulation, StartSimulating) seeds a shared samples buffer with guesses
 * and sampler draws. Worker threads then claim indices under samplingLock, rewind their own ODE
 * context, step TCB splines and ODE one fixed step at a time, and score the recorded frames with
 * the MotionGoal components. Scores go back to the RandomForestSampler through putSample, and the
 * best sample's frames move through a pending buffer into displayedResults for playback. Separate
 * helpers log fitness to text files and average those logs into processed series.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using RennoVex;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;
using Transform = UnityEngine.Transform;

public class PoseMotionOptimizer : MonoBehaviour
{

    /// <summary>
    /// Upper bound on recorded result frames per sample and on the display buffers. With the
    /// default fixedFps of 25 a step lasts 0.04 s, so 300 frames cover 12 s of motion, and
    /// computeTime stops recording at this limit.
    /// </summary>
    const int maxFrames = 300;

    public Rig rig=new Rig();
    /// <summary>
    /// Requested keyframe count. StartSimulating rebuilds bounds and buffers through initKeyframes
    /// whenever this differs from nKeyFrames.
    /// </summary>
    public int nSetKeyFrames=7;
    /// <summary>
    /// Copied from nSetKeyFrames only inside initKeyframes, so every buffer sized from it stays
    /// consistent with nInputs until the next rebuild.
    /// </summary>
    public int nKeyFrames=-1; // number of keyframes, computed
    private RandomForestSampler opt = new RandomForestSampler(); // optimizer object, interfacing via Swig to the native pokeOpt implementation

    /// <summary>
    /// Bones whose isMotored flag is set, in rig order. This order fixes where each joint's angles
    /// sit inside a keyframe, and initKeyframes reads joint stops in the same order.
    /// </summary>
    private List<Rig.BoneData> motoredBones=new List<Rig.BoneData>();
    private List<Quaternion> initialPose=new List<Quaternion>(); // Initial pose given via GUI

    /// <summary>
    /// Target character or this gameobject hierarchy
    /// </summary>
    public Transform targetCharacter = null;
    public bool paused=true;
    public bool physicsPaused = true;

    /// <summary>
    /// Bounds for the whole motion's duration. initKeyframes divides each by nKeyFrames to bound
    /// every keyframe's length, so 0 and 4 s with 7 keyframes give each keyframe 0 to about 0.571
    /// s. The minAnimationTimeS and maxAnimationTimeS properties keep the minimum from exceeding
    /// the maximum.
    /// </summary>
    public float minTimeS;
	public float maxTimeS = 4.0f;
	public float timeStdevS = 1.0f;
    public float chestThicknessMul = 1;
    public float armsThicknessMul = 1;
    public float neckThicknessMul = 1;

    public double frameSimulateRunTimeS = 1.0/30;

    /// <summary>
    /// Length of one simulation and recording step, set from Time.fixedDeltaTime in initialize:
    /// 0.04 s at the default 25 fps.
    /// </summary>
    [HideInInspector]
    public float timeStep;
    public int playbackTransitionSmoothing;
    private bool initialized;

    /// <summary>
    /// Worker loops and computeTime poll this flag. Clearing it ends the current round, and
    /// OnApplicationQuit clears it so workers drain.
    /// </summary>
    [HideInInspector]
    public volatile bool simulationRoundRunning; // simulation of a sample round stopped
    /// <summary>
    /// Master switch. When false, workers stop claiming samples, and AdvanceSimulation neither
    /// prunes nor raises accuracy. restartSimulation sets it; stopSimulation clears it.
    /// </summary>
    [HideInInspector] public volatile bool simulationRunning=true; // running physics
 
    /// <summary>
    /// Controls the simulation accuracy/quality: 0=fast &amp; lowest accuracy (simulation speed 3-20 simulated frames per graphical frame). 1,2,...=higher quality/higher accuracy (lower simulation speeds). 
    /// int.MaxValue = max accuracy. However, all settings but 0 quickly reach the graphical rendering speed, so there is not too much difference in any settings except for 0.
    /// The accuracy is gradually increased after the result has not been changed when the accurancy is decreased. 
    /// </summary>
    [HideInInspector]
    public int currentSimulationAccuracyLevel=1;
    /// <summary>
    /// A negative value sets no cap, so AdvanceSimulation raises currentSimulationAccuracyLevel
    /// after every completed round.
    /// </summary>
    public int maxSimulationAccuracyLevel=-1;
    
    /// <summary>
    /// Number of simulation samples (hypothesis) in each round
    /// </summary>
    public int nSamples=20;
    /// <summary>
    /// How many sampler draws StartNewBatch appends per call, so the samples buffer is refilled two
    /// slots at a time by default.
    /// </summary>
    private int sampleBatchSize=2;
    /// <summary>
    /// Percentage of samples to keep in the next round
    /// </summary>
    public int prunedSamplesPercentage=50;
    /// <summary>
    /// Share of nSamples passed to the sampler as its random-initialization count: with 20 samples
    /// this is 20 * 20 / 100 = 4.
    /// </summary>
    private int randomInitPercentage = 20;

    /// <summary>
    /// When true, every finalized sample replaces the pending best regardless of fitness,
    /// ActivatePendingBestSample skips its worse-result check, and evaluateSample never cuts
    /// frames. AdvanceOde also leaves motors and force limits alone in this mode.
    /// </summary>
    public bool anySample=true;

    /// <summary>
    /// Fitness of the currently activated best sample. restartSimulation and resetFitness set it to
    /// 0, and a pending result that does not exceed it is refused unless anySample is set.
    /// </summary>
    public double resultFitness=-1;
    public double highestFitness=-1;

    public event Action SimulationFinished;
    public event Action SimulationRunFinished;

    /// <summary>
    /// Enabled MotionGoal components captured in initOptimizer. Their order fixes the layout of the
    /// output slots in every sample and in targetOutputs.
    /// </summary>
    public MotionGoal[] goals { get; protected set; }

    public bool loopDistanceFromLegDistance = true;

    /// <summary>
    /// Specifies the degree of exponential smoothing for PD controller velocities, 0 means nothing changes during the simulation (set velocity = 0), and 1 is no smoothing (best for optimization)
    /// </summary>
    public float velSmoothing=0.1f;
    public float minForce=20.0f;
    public float maxForceVal=10000;
    /// <summary>
    /// Upper bound for the extra per-keyframe force parameters. Changing it sets
    /// keyframesInvalidated, so the next StartSimulating rebuilds bounds through initKeyframes.
    /// </summary>
    public float maxForce {
        get {
            return maxForceVal; 
        }
        set {
            if (maxForceVal == value) return;
            maxForceVal = value;
            keyframesInvalidated=true;
        }
    }

    /// <summary>
    /// Physics rate. initialize reads it once to set Time.fixedDeltaTime and timeStep to 1 /
    /// fixedFps.
    /// </summary>
    public float fixedFps=25;

    /// <summary>
    /// Keyframe count recorded when prevBestSample was allocated. StartSimulating uses it to
    /// stretch or thin out that sample when nKeyFrames has changed.
    /// </summary>
    [HideInInspector]
    public int prevBestSampleKeyframes=-1;

    /// <summary>
    /// Set stored (top) bone to its default rotation
    /// </summary>
    public int[] bonesToDefault ={ 2 };

    /// <summary>
    /// Number of cores to leave unused, to prevent unfluent execution
    /// </summary>
    public int nProcessorsNotAllocated=1;

    /// <summary>
    /// Initializes rigs for threads etc: pre-defined body sizes and other physical properties to minimize garbage collection
    /// </summary>
    void Awake()
    {
        // Settings are copied into the rig here, before initialize builds it from Start, so only
        // values present at Awake reach the rig.
        rig.useBoxesForFeet = useBoxesForFeet;
        rig.chestThicknessMul = chestThicknessMul;
        rig.armsThicknessMul = armsThicknessMul;
        rig.neckThicknessMul = neckThicknessMul;

        // Sized once to match bonesToDefault, whose entries index rig.bones. StartSimulating
        // stores each listed bone's rigid-body rotation here at every round start, so the two
        // arrays must keep the same length.
        bonesToDefaultRotations = new Quaternion[bonesToDefault.Length];
    }

    /// <summary>
    /// Derives all parameter sizes from the built rig and allocates per-frame buffers. It must run
    /// after the rig exists and before thread contexts are created, since both read nPoseParams and
    /// currentPose.Length.
    /// </summary>
    void initOptimizer()
    {
        motoredBones.Clear();
        for (int i = 0; i < rig.bones.Count; i++)
        {
            if (rig.bones[i].isMotored) motoredBones.Add(rig.bones[i]);
        }
        initialPose.Clear();
        for (int i = 0; i < motoredBones.Count; i++)
        {
            initialPose.Add(motoredBones[i].controlTransform.rotation);
        }

        // Both values equal the rig's total joint freedoms. Each keyframe holds these angles, then
        // four force values, then one duration, so a rig with 30 freedoms gives 30 + 4 + 1 = 35
        // values per frame.
        nFull = nPoseParams = rig.GetRigNumFreedoms();
        nExtraParams = 4; // Force limit high,medium and low + fmax
        nValuesPerFrame = nPoseParams + nExtraParams + 1; // +1 for time
        Debug.Log("Pose params: " + nPoseParams + " Values per frame: " + nValuesPerFrame);

        // currentPose holds pose angles followed by the extra force values, matching the layout of
        // getCurrentParamsFromCharacter. tempPose is a scratch array of the same length.
        currentPose = new float[nFull + nExtraParams];
        tempPose = new float[currentPose.Length];

        beforeEvaluationFrame = new MotionGoal.ResultFrame(rig.bones.Count, currentPose.Length);
        afterEvaluationFrame = new MotionGoal.ResultFrame(rig.bones.Count, currentPose.Length);

        // Display buffers are preallocated at maxFrames, so activating and replaying results only
        // copies into existing frames.
        displayedResults = new MotionGoal.ResultFrame[maxFrames];
        pendingDisplayedResults = new MotionGoal.ResultFrame[maxFrames];
        for (int i = 0; i < maxFrames; i++)
        {
            displayedResults[i] = new MotionGoal.ResultFrame(rig.bones.Count, currentPose.Length);
            pendingDisplayedResults[i] = new MotionGoal.ResultFrame(rig.bones.Count, currentPose.Length);
        }
        for (int i = 0; i < rig.bones.Count; i++)
        {
            if (rig.bones[i].rb != null) Debug.Log("Bone " + i + ": " + rig.bones[i].rb.name);
        }

        setOptimizerInitialState();

        // Goals must be captured before initKeyframes, which sums their nTargets into nOutputs.
        goals = GetComponents<MotionGoal>().Where(g=>g.enabled).ToArray();

        initKeyframes();
    }
    private void setOptimizerInitialState()
    {
        // Configures the sampler's capacity from twice nSamples. restartSimulation calls this
        // again after recreating the sampler.
        opt.setSize(10, 2 * nSamples);
    }

    /// <summary>
    /// Rebuilds the per-keyframe bounds and every buffer whose size depends on nKeyFrames, then
    /// re-initializes the sampler with those bounds. Called from initOptimizer, and from
    /// StartSimulating when the keyframe count or maxForce changed.
    /// </summary>
    private void initKeyframes()
    {
        keyframesInvalidated=false;
        nKeyFrames = nSetKeyFrames; // make sure values are up to date to prevent errors
        nInputs = nKeyFrames * nValuesPerFrame;
        minValues = new PinnedArray<float>(nInputs);
        maxValues = new PinnedArray<float>(nInputs);


        Debug.Log("nInputs: "+nInputs+" keyframes: "+nKeyFrames);
        for (int ik = 0; ik < nKeyFrames; ik++)
        {
            // idx walks the flat bounds array, where keyframe ik starts at ik * nValuesPerFrame.
            // With 35 values per frame, keyframe 2 starts at 70.
            int idx = ik * nValuesPerFrame;
            Debug.Log("Keyframe: " + ik);
            for (int i = 0; i < motoredBones.Count; i++)
            {
                Rig.BoneData bone = motoredBones[i];
                // Up to three freedoms per bone map to the joint's stop pairs in order. Any
                // further freedoms get no bounds here, which the count check below reports.
                if (bone.numFreedoms > 0) {
	                OdeJointDefinition def = bone.joint.def;
                    minValues[idx] = def.lostop;
                    maxValues[idx] = def.histop;
	                idx++;
                }
                if (bone.numFreedoms > 1) {
	                OdeJointDefinition def = bone.joint.def;
                    minValues[idx] = def.lostop2;
                    maxValues[idx] = def.histop2;
	                idx++;
                }
                if (bone.numFreedoms > 2) {
	                OdeJointDefinition def = bone.joint.def;
                    minValues[idx] = def.lostop3;
                    maxValues[idx] = def.histop3;
	                idx++;
                }
            }
            // After the joint loop, idx must sit exactly nPoseParams past the keyframe start. A
            // mismatch means the joint stops and GetRigNumFreedoms disagree.
            if (idx != ik * nValuesPerFrame + nPoseParams)
            {
                Debug.LogError("Wrong number of min/max values");
            }
            // The four extra force values share one range, minForce to maxForce, which is 20 to
            // 10000 by default.
            for (int i = 0; i < nExtraParams; i++)
            {
                minValues[ik * nValuesPerFrame + nPoseParams + i] = minForce;
                maxValues[ik * nValuesPerFrame + nPoseParams + i] = maxForce;
            }

            // The last value of each keyframe is its duration, bounded by the total time limits
            // split evenly across keyframes.
            minValues[ik * nValuesPerFrame + nPoseParams + nExtraParams] = minTimeS / nKeyFrames;
            maxValues[ik * nValuesPerFrame + nPoseParams + nExtraParams] = maxTimeS / nKeyFrames;
        }
        // A cached pose guess has the old keyframe count.
        backgroundSimulationInitialGuesses = null;
        // Every captured goal contributes its nTargets output slots, in goal order and whether
        // active or not. evaluateSample writes outputs in the same order.
        nOutputs = 0;
        foreach (MotionGoal g in goals)
        {
            nOutputs += g.nTargets;
        }
        // Each sample occupies dim floats: nInputs parameters followed by nOutputs goal outputs.
        // With 7 keyframes of 35 values and 6 outputs, dim is 245 + 6 = 251.
        dim = nOutputs + nInputs;


        // One block of dim floats per sample slot in a round; sample k starts at k * dim.
        samples = new float[nSamples * dim];
        tempSampleBuffer = new float[dim];

        bestSample = new float[dim];
        bestSmoothedSample = new float[dim];
        // Target angles for smoothing toward smoothToRig, filled in StartSimulating and passed to
        // createSmoothedSample.
        smoothToMotorAngles = new float[nFull];

        targetOutputs = new PinnedArray<float>(nOutputs);
        targetOutputStdevs = new PinnedArray<float>(nOutputs);



        // The sampler draws inputs inside minValues and maxValues, and
        // addSampleToSimulateAndEvaluate clamps to the same bounds again.
        opt.init(nInputs, nOutputs, minValues, maxValues);

        // Tells the next StartSimulating to seed the round with the previous best sample, remapped
        // to the new keyframe count.
        optimizerInvalidated = true;

        Debug.Log("Initialized: poseParams: " + nPoseParams + " maxfreedom: " + motoredBones.Count*3+ ", valuesPerFrame: " + nValuesPerFrame + ", keyFrames: " + nKeyFrames + ", in: " + nInputs + ", out: " + nOutputs + ", dim: " + dim);
    }

    /// <summary>
    /// Runs once; Start calls it, and later calls return immediately. The order matters: ODE
    /// contexts exist before the rig creates physics objects, the rig is built before initOptimizer
    /// reads its bones, and thread contexts are sized from the counts initOptimizer computes.
    /// </summary>
    public void initialize()
    {
        if (initialized) return;

        goalCombiner = GetComponent<MotionGoalCombiner>();
        isGoalCombiner = goalCombiner != null;
        if (isGoalCombiner)
        {
            goalCombiner.init();
        }

        Time.fixedDeltaTime = 1.0f/fixedFps;
        timeStep = Time.fixedDeltaTime;

        // There is one worker context per processor minus the reserved ones, plus one extra ODE
        // context. Context 0 serves the main thread and worker i uses context i + 1 (see
        // restoreState). With 8 processors and 1 reserved, that gives 7 workers and 8 ODE
        // contexts.
        nContexts = Environment.ProcessorCount - nProcessorsNotAllocated;
        UnityOde.initOde(nContexts + 1);

        DateTime now = System.DateTime.Now;
        // Seeding from the clock makes stochastic ODE behavior differ between launches.
        UnityOde.odeRandSetSeed((uint)now.Ticks);

        // Contact softness is set with the ALLTHREADS context selected.
        // currentSimulationContactSoftCFM records the value so StartSimulating can detect a later
        // change of targetContactSoftCFM.
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        UnityOde.odeSetContactSoftCFM(targetContactSoftCFM);
        currentSimulationContactSoftCFM = targetContactSoftCFM;
        // Assigning the property pushes gravityVal to ODE through its setter.
        gravity = gravityVal;

        // The plane y = 0 (normal (0, 1, 0), offset 0) serves as the ground plane.
        int plane = UnityOde.odeCreatePlane(0, 0, 1, 0, 0);
        Debug.Log("Ground plane: " + plane);

	    if (targetCharacter == null) {
		    // default to this transform
		    targetCharacter = transform;
	    }

	    rig.targetCharacter = targetCharacter;
		rig.createPhysicsObjects = true;
	    // Only a target with an Animator gets a rig built, made non-kinematic and given joint
	    // motors. Its initial state is saved in slot 1 of context 0, which Restart restores.
	    if (targetCharacter.GetComponent<Animator>() != null) {
		    Debug.Log("MotionOptimizer: The target character rig type appears to be a Mecanim Biped, building...");
		    rig.buildMecanimBipedRig(constrainTo2d);
		    rig.printRig ();

		    rig.setKinematic(false);
		    rig.initJointMotors(0.04f, 10000, 100, 1, maxForce);

		    UnityOde.setCurrentOdeContext(0);
		    UnityOde.saveOdeState(1);
	    } else {
			Debug.LogError("The target character hierarchy is not recognized!");
		}

        initOptimizer();

        threadContexts = new ThreadContext[nContexts];

		for (int i = 0; i < nContexts; i++) {
			ThreadContext threadContext = threadContexts[i] = new ThreadContext();

            threadContext.threadIdx = i;
			// Each context gets maxFrames preallocated result frames, so a simulated sample
			// records at most that many frames without allocating.
			for (int j = 0; j < threadContext.results.Length ; j++) {
                threadContext.results[j] = new MotionGoal.ResultFrame(rig.bones.Count, currentPose.Length);
			}
			threadContext.inputs = new float[nInputs];

            // One spline per pose angle and force value. Pose splines start at 0, and force
            // splines start at the first keyframe's upper force bound, which is maxForce.
            threadContext.controlParams = new RecursiveTCBSpline[nPoseParams + nExtraParams];
            // Scratch space large enough for either a full input vector or a pose. AdvanceOde uses
            // its first entries for clamped targets and force limits.
            threadContext.tempFloats = new float[Math.Max(nInputs, nPoseParams)];
            for (int j = 0; j < threadContext.controlParams.Length; j++)
            {
                threadContext.controlParams[j] = new RecursiveTCBSpline();
            }
            for (int j = 0; j < nPoseParams; j++)
            {
                threadContext.controlParams[j].setCurrentValue(0.0f);
            }
            for (int j = nPoseParams; j < nPoseParams + nExtraParams; j++)
            {
                threadContext.controlParams[j].setCurrentValue(maxValues[j]);
            }
		}
        // The manager hands out worker slots, and each slot index selects the matching
        // ThreadContext.
        manager = new WorkerThreadManager(nContexts);
        initialized = true;
    }

    void Start()
    {
        initialize();
    }

    /// <summary>
    /// Restarts the ODE physics simulation (the saved initial state is restored)
    /// </summary>
    public void Restart(){
        
        // Rewinds the contexts to the slot 1 state saved in initialize and reseeds the ODE random
        // generator. Context 0 is then left current for main-thread stepping.
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        UnityOde.restoreOdeState(1);

        // Take a different state for next round
        UnityOde.odeRandSetSeed((uint)System.DateTime.Now.Ticks);

        UnityOde.setCurrentOdeContext(0);
    }

    /// <summary>
    /// Moves the splines one step toward the first keyframe of the given sample. A keyframe's
    /// duration is the time left until its values should be reached, so each spline gets that time
    /// plus the following keyframe's cumulative time. Example: with 0.03 s left and a 0.04 s step,
    /// the splines advance 0.03 s, the stored duration becomes 0, and -0.01 is returned so the
    /// caller can spend the remainder on the next keyframe.
    /// </summary>
    private float AdvanceSampleSingleStep(float timeStep, ref float[] sample, int sampleBaseIdx, ref RecursiveTCBSpline[] targets, ThreadContext ctx)
    {

        float length = sample[sampleBaseIdx + nPoseParams + nExtraParams];
        float nextLength = sample[sampleBaseIdx + nValuesPerFrame + nPoseParams + nExtraParams] + length;
        float effectiveTimestep = Math.Min(timeStep, length);

        // targets needs one spline per pose and force value; a different length is only logged.
        if (targets.Length != nPoseParams + nExtraParams)
        {
            Debug.LogError("Something wrong!");
        }
        for (int i = 0; i < nPoseParams + nExtraParams; i++)
        {
            targets[i].step(effectiveTimestep, sample[sampleBaseIdx + i], length, sample[sampleBaseIdx + nValuesPerFrame + i], nextLength);
        }

        length -= timeStep;
        sample[sampleBaseIdx + nPoseParams+nExtraParams] = Math.Max(0, length);
        return length;
    }

    /// <summary>
    /// Advances one step. When the first keyframe is used up, later keyframes shift forward one
    /// frame and the leftover time is spent on the new first keyframe. The sample array is modified
    /// in place, which is why callers pass a per-thread copy.
    /// </summary>
    private void AdvanceSample(float timeStep, ref float[] sample, int sampleBaseIdx, ref RecursiveTCBSpline[] currentParams, ThreadContext ctx)
    {
        float length = AdvanceSampleSingleStep(timeStep, ref sample, sampleBaseIdx, ref currentParams, ctx);

        if (length >= 0)
            return;

        float remainder = -length;

        //Remove the first frame...
        System.Array.ConstrainedCopy(sample, sampleBaseIdx + nValuesPerFrame, sample, sampleBaseIdx, nValuesPerFrame * (nKeyFrames - 1));
        // After the shift, the last keyframe keeps its previous angles and forces, so the final
        // pose repeats. Only its duration is reset, to half the width of the last keyframe's time
        // bounds: with 0 to 4 s over 7 keyframes, that is 0.5 * 0.571 ≈ 0.286 s.
        sample[sampleBaseIdx + nInputs - 1] = 0.5f * (maxValues[nInputs - 1] - minValues[nInputs - 1]); // ...and add another at the end with average length.

        AdvanceSampleSingleStep(remainder, ref sample, sampleBaseIdx, ref currentParams, ctx);
    }

    /// <summary>
    /// When training the motion using a single context, we don't want to break at non-significant simulation failures, such as failed constraint forces. Training will be restarted anyway, further penalizing such results.
    /// When displaying the results, we want to display the results where the simulation broke since display and reality are not necessarily the same. Hence breakOnErrors = false.
    /// </summary>
    /// <param name="breakOnErrors"></param>
    private bool AdvanceOde(float timeStep, ThreadContext ctx, bool breakOnErrors=true)
    {
        // Spline values are clamped to the first keyframe's bounds, which for pose angles equal
        // every keyframe's bounds, and the results drive the motors.
        if (!anySample)
        {
            for (int i = 0; i < nPoseParams; i++)
            {
                ctx.tempFloats[i] = Math.Max(minValues[i], Math.Min(ctx.controlParams[i].currentValue, maxValues[i]));
            }
            rig.driveMotorsToTarget(timeStep, ctx.tempFloats);

	        // Fmax limits constant for all motors for a given time?
	        if (optimizeFmax) {
				// With optimizeFmax, the four force values overwrite the first tempFloats entries
				// after the motors are driven. While simulationTime is below fmaxLimitEndTime,
				// each value is capped at tempFmaxLimit.
				for (int i = 0; i < nExtraParams; i++) {
					if (ctx.simulationTime < fmaxLimitEndTime) {
						ctx.tempFloats[i] = Math.Min(tempFmaxLimit, ctx.controlParams[i + nPoseParams].currentValue);
					} else {
						ctx.tempFloats[i] = ctx.controlParams[i + nPoseParams].currentValue;
					}
				}
				rig.setFMaxForEachCategory(ctx.tempFloats,0);
	        }
        }
        // restoreState resets simulationTime, so it counts seconds since the sample started. A
        // false result from stepOde is treated by computeTime as an infeasible sample.
        ctx.simulationTime += timeStep;
        return UnityOde.stepOde(timeStep,breakOnErrors);
    }

    /// <summary>
    /// Worker entry point run by the thread manager. The counter under threadShutdownLock lets
    /// OnApplicationQuit wait until the worker has left. The worker claims samples until none
    /// remain or the round stops, then decrements the counter and pulses the waiting thread.
    /// </summary>
    private void SimulateAndEvaluateRemainingSamplesThreaded(System.Object o)
    {
        ThreadContext c = (ThreadContext)o;
        lock (threadShutdownLock)
        {
            activeThreadCounter++;
        }
        while (CreateSampleAndEvaluateInCurrentThread(c));
        lock (threadShutdownLock)
        {
            activeThreadCounter--;
            Monitor.Pulse(threadShutdownLock);
        }
    }
    /// <summary>
    /// Claims the next sample index under samplingLock and simulates it outside the lock, so
    /// several workers run in parallel. When claims catch up with generated samples, StartNewBatch
    /// draws more from the sampler. A false return ends the calling worker's loop.
    /// </summary>
    private bool CreateSampleAndEvaluateInCurrentThread(ThreadContext c)
    {
        lock (samplingLock)
        {
            if (!simulationRoundRunning || !simulationRunning)
            {
                return false;
            }
            if (currentSimulatedSample >= nSamples)
            {
                return false;
            }
            if ((currentSimulatedSample >= nextGeneratedSampleIdx) && (!StartNewBatch()))
            {
                return false;
            }
            c.sampleIdx = currentSimulatedSample++;
            // Progress counts claimed samples, not finished ones: 5 claimed of 20 reads 0.25.
            simulationProgress = (float)currentSimulatedSample / (float)nSamples;
        }
        SimulateAndEvaluateSampleThreaded(c);
        return true;
    }

    private void SimulateAndEvaluateSampleThreaded(System.Object o)
    {
        SimulateSampleThreaded(o);
        ThreadContext c = (ThreadContext)o;
        EvaluateSampleAndActivateIfNeeded(c);
    }
    /// <summary>
    /// Runs one claimed sample in this thread's context. It rewinds ODE and the splines, then
    /// copies the inputs into ctx.inputs so AdvanceSample can consume keyframes without altering
    /// the stored sample. It then clears the output slots and records frames for the sample's total
    /// duration.
    /// </summary>
    private void SimulateSampleThreaded(System.Object o)
    {
        //Simulation of a sample can be run in multiple computing cores.
        //Here, we simulate one sample for N keyframes in a single thread.
        ThreadContext ctx = (ThreadContext)o;
        int sampleBaseIdx = ctx.sampleIdx*dim;
        if (ctx.threadIdx > nContexts || ctx.threadIdx < 0) throw new Exception("Invalid thread idx " + ctx.threadIdx);
        // Restore the initial simulation state
        restoreState(ctx);
        // Copy simulation inputs to the simulation context
        for (int i = 0; i < nInputs; i++)
        {
            ctx.inputs[i] = samples[sampleBaseIdx+i];
        }
        // Clear output fields to eliminate stale values
        for (int i = nInputs; i < dim; i++)
        {
            // evaluateSample fills these output slots later from the goals.
            samples[sampleBaseIdx +i] = 0;
        }

        // The total duration is the sum of the keyframe durations. For example, 7 keyframes of 0.3
        // s give 2.1 s, which at 0.04 s per step records about 53 frames, since the loop runs
        // while any time remains.
        float totalTime = computeSampleLength(ctx.sampleIdx);
        // Incrementally change the simulation state by simulating one time step at a time and evaluating the simulation for a particular goal at each time step
        computeTime(ctx, totalTime);
    }

    /// <summary>
    /// Restores the simulation state for a particular thread
    /// </summary>
    /// <param name="threadContext"></param>
    private void restoreState(ThreadContext threadContext)
    {
        // Worker i uses ODE context i + 1, leaving context 0 for the main thread. Each spline
        // returns to the state stored by saveState, and simulationTime restarts at 0 so
        // force-limit timing is per sample.
        UnityOde.setCurrentOdeContext(threadContext.threadIdx + 1);
        ODEUtils.restoreOdeStateCheckValue();
        for (int i = 0; i < threadContext.controlParams.Length; i++)
        {
            threadContext.controlParams[i].restore();
        }
        threadContext.simulationTime = 0;
    }

    /// <summary>
    /// Saves the simulation state for a particular thread
    /// </summary>
    /// <param name="pose"></param>
    /// <param name="poseDelta"></param>
    public void saveState(ref float[] pose, ref float[] poseDelta)
    {
        // Saves the ODE state in the current context. Then, for every thread context, it sets the
        // pose splines to pose and poseDelta before saving all splines, so restoreState starts
        // each sample from this pose. pose and poseDelta need at least nPoseParams entries; force
        // splines keep their current state.
        UnityOde.saveOdeState();
        foreach (ThreadContext ctx in threadContexts)
        {
            for (int i = 0; i < ctx.controlParams.Length; i++)
            {
                if (i < nPoseParams)
                {
                    ctx.controlParams[i].setState(pose[i], poseDelta[i]);
                }
                ctx.controlParams[i].save();
            }
            
        }
    }

    /// <summary>
    /// Records one frame per step until the sample's time runs out, the frame limit is hit, or the
    /// round stops. Each frame captures the state before its step, so frame 0 is the starting
    /// state. nFrames of 0 or less means maxFrames. The returned count includes the optional
    /// evaluation frames, while threadContext.nResultFrames counts the before frame and the
    /// simulated frames only.
    /// </summary>
    private int computeTime(ThreadContext threadContext, float totalTime, int nFrames=0)
    {
        int resultIdx = 0;

        if (nFrames <= 0) nFrames = maxFrames;
        else nFrames = Mathf.Min(nFrames, maxFrames);

        if (isBeforeEvaluationFrame)
        {
            threadContext.results[resultIdx++].copyFrom(beforeEvaluationFrame);
            // The before frame occupies a slot, so nFrames grows by one to keep the same number of
            // simulated frames.
            nFrames++;
        }
        while (totalTime > 0 && resultIdx < nFrames && simulationRoundRunning)
        {
            if (resultIdx >= threadContext.results.Length)
            {
                UnityEngine.Debug.LogError("Not enough result frames, needed " + resultIdx + " have " + threadContext.results.Length);
                break; // not enough result frames, contact simulation can generate large numbers of new contacts for otherwise stable solution.
            }
            MotionGoal.ResultFrame resultFrame = threadContext.results[resultIdx];
            resultFrame.readGlobalState(rig);
            // time holds the step length each frame spans, not an absolute timestamp.
            resultFrame.time = timeStep;
            for (int i = 0; i < rig.bones.Count; i++)
            {
                Rig.BoneData boneData = rig.bones[i];
                resultFrame.readFrom(boneData, i, true);

            }
            threadContext.nResultFrames = resultIdx+1;
            AdvanceSample(timeStep, ref threadContext.inputs, 0, ref threadContext.controlParams, threadContext);
            if (!AdvanceOde(timeStep, threadContext, false))
            {
                // A failed ODE step discards all frames, and nResultFrames of 0 makes
                // evaluateSample score the sample 0.
                resultIdx = threadContext.nResultFrames = 0;
                break; //ODE simulation failed, mark as totally unfeasible
            }

	        // Optionally restarts the pose splines from the angles the physics actually reached,
	        // so the next step interpolates from the achieved pose rather than the commanded one.
	        if (readPoseBackToInterpolators) {
		        readPoseFromPhysicsToInterpolators(threadContext);
	        }

            resultIdx++;
            totalTime -= timeStep;
        }
        // Note: there's currently no result-sanity testing for the last frame. Ending contacts are accounted into penalty, but maximum angular velocity is not!
        if (isAfterEvaluationFrame && resultIdx < maxFrames)
        {
            // The after frame is appended to results but not counted in nResultFrames.
            threadContext.results[resultIdx++].copyFrom(afterEvaluationFrame);
        }
        return resultIdx;
    }

	/// <summary>
	/// Reads stepped joint angles from the character into tempFloats and makes them the current
	/// values of the pose splines; force splines are untouched.
	/// </summary>
	private void readPoseFromPhysicsToInterpolators(ThreadContext ctx) {
        rig.getCurrentSteppedPoseFromCharacter(ref ctx.tempFloats);
        for (int i = 0; i < nPoseParams; i++)
        {
            ctx.controlParams[i].setCurrentValue(ctx.tempFloats[i]);
        }
	}

    void Update()
    {
	    // Run completion is flagged by StartSimulating or NewBestResult, possibly on a worker
	    // thread, and handled here on the main thread. The run is logged, the sample offset reset
	    // and runsLeft decremented. SimulationFinished fires after the last run. Otherwise a
	    // SimulationRunFinished handler decides what happens, and without one the next run starts
	    // with a fresh sampler.
	    if (runFinished) {
		    runFinished = false;
		    dispRunTimeS = (Time.time - runStartTimeS);
            recordResult(simulationContext, finishedRunFitness, dispRunTimeS);
            earlierSimulatedSamples = 0;
            // runsLeft is decremented here only, also for a run that NewBestResult ended.
            if ((runsLeft -= 1) <= 0) {
                if (SimulationFinished != null) {
                    SimulationFinished();
                }
            } else if (SimulationRunFinished != null) {
                SimulationRunFinished();
            } else {
                restartSimulation(false);
            }
	    }

        if (paused) return;

        // Advance simulation when running
        bool simulationRunning = this.simulationRoundRunning || this.simulationRunning;

        // The local flag is true while either a round or the overall run is active; the field of
        // the same name is not changed here.
        simulationRunning &= !paused;

        // The main entry point for optimization
        if (simulationRunning) AdvanceSimulation();
    }

    /// <summary>
    /// Starts a new run. true keeps the existing sampler and only tells it the landscape changed;
    /// false disposes it and builds a fresh one with the current bounds. Either way resultFitness
    /// drops to 0, so the first evaluated sample can become the new best.
    /// </summary>
    public void restartSimulation(bool keepOptimizerState)
    {
        runStartTimeS = Time.time;
        resultFitness = 0;
        if (keepOptimizerState)
        {
            // reset initial parameters of optimizer
            opt.landscapeUpdated();
        }
        else
        {
            opt.Dispose();
            opt = null;
            opt = new RandomForestSampler();
            setOptimizerInitialState();
            opt.init(nInputs, nOutputs, minValues, maxValues);
        }
        simulationRunning = true;
    }

    public void clearResultsDisplay()
    {
        // Hides results and lets the rig follow ODE again, undoing BeforeBackgroundAnimation.
        isResults = false;
        rig.updateFromOde = true;
    }
    void FixedUpdate()
    {
        if (!physicsPaused)
        {
            // With slowMotionPlaybackFactor N > 0, physics steps only on every Nth fixed update.
            // For 3, updates 1 and 2 return early and the third steps and resets the counter.
            // RunResults is paced by the same counter.
            if (slowMotionPlaybackFactor != 0)
            {
                runFrameCounter += 1;
                if (runFrameCounter >= slowMotionPlaybackFactor)
                {
                    runFrameCounter = 0;
                }
                else
                {
                    return;
                }
            }
            stepPhysics();

        }
        //Advance results when physics are working (ode/playback)
        else if (isResults)
        {
            // Advance results replaying also when simulation is running
            RunResults();
        }
    }

    public void stepPhysics()
    {
        // Make sure the context is set to singular
        UnityOde.setCurrentOdeContext(0);
        // Steps the main-thread context by one fixed step. true asks stepOde to break on errors,
        // whereas background sample simulation passes false.
        UnityOde.stepOde(timeStep, true);
    }

    /// <summary>
    /// Builds nKeyFrames guesses, each nInputs long. Guess m uses nKeyFrames - m keyframes for the
    /// motion and repeats the ending pose in the remaining m keyframes. The result is cached until
    /// initKeyframes, so later changes to goals or poses do not affect it.
    /// </summary>
    private PinnedArray<float> GenerateInitialGuessFromPoses(float[] currentPose)
    {
        // A cached set is returned even if currentPose differs; initKeyframes clears the cache
        // when keyframes or bounds are rebuilt.
        if (backgroundSimulationInitialGuesses != null)
        {
            return backgroundSimulationInitialGuesses; // reuse the last one since settings most likely not changed
        }
        // Holds nKeyFrames complete input vectors back to back, with guess m starting at m *
        // nInputs. With 3 keyframes: guess 0 uses 3 motion keyframes and no repeats, guess 1 uses
        // 2 plus 1 repeat, and guess 2 uses 1 plus 2 repeats.
        PinnedArray<float> initialGuess = new PinnedArray<float>(nKeyFrames * nInputs);
        
        // The guesses aim for the middle of the allowed duration, e.g. 2 s for limits of 0 and 4
        // s.
        float timeToReachGoal = (minTimeS + maxTimeS)/2;
        int extraMot = 0;
        for (int i = nKeyFrames; i >= 1 ; i--)
        {
            int offset = extraMot * nInputs;
            createPoseGuessKeyframes(i, nKeyFrames-i, timeToReachGoal, initialGuess,offset, currentPose);
            extraMot++;
        }
        
        backgroundSimulationInitialGuesses=initialGuess;
        return initialGuess;
    }

    /// <summary>
    /// Writes one guess starting at guessStartIndex. The active generic pose goals write their
    /// keyframes, and interpolateRemaningGuesses fills the rest.
    /// </summary>
    private void createPoseGuessKeyframes(int nGuessKeyFrames, int nRepeatLastMotion, float timeToReachGoal, PinnedArray<float> initialGuesses, int guessStartIndex, float[] currentPose)
    {   
        int firstPoseKeyframeAfterStart =-1;
	    // When keepMotionGuessTimeS is positive and more than one keyframe is available, the first
	    // keyframe holds the starting pose after that time, clamped to bounds, and that time is
	    // taken out of the budget.
	    if (keepMotionGuessTimeS > 0 && nGuessKeyFrames > 1)
	    {
			startingPose.getMotorAnglesAfterTime(keepMotionGuessTimeS, rig, tempPose);
	        for (int i = 0; i < nPoseParams; i++) {
	            initialGuesses[guessStartIndex + i] = Mathf.Clamp(tempPose[i], minValues[i], maxValues[i]);
	        }
	        initialGuesses[guessStartIndex + nPoseParams + nExtraParams] = keepMotionGuessTimeS;
            Debug.Log("Keep starting motion guess length: " + keepMotionGuessTimeS);
		    timeToReachGoal -= keepMotionGuessTimeS;
            // Becomes 0 when keyframe 0 is reserved for the starting motion, and stays -1
            // otherwise.
            firstPoseKeyframeAfterStart++;
	    }

        // The remaining budget is split over all nGuessKeyFrames: for 2 s, 0.3 s kept and 3
        // keyframes, (2 - 0.3) / 3 ≈ 0.567 s per keyframe.
        float singleGuessTimeSForMaxForce = timeToReachGoal / nGuessKeyFrames;
        Debug.Log("Create guesses for nKeyframes: " + nGuessKeyFrames + ", keyframe length: " + singleGuessTimeSForMaxForce);


        foreach (MotionGoal g in goals)
        {
            MotionGoalGenericPose pg = g as MotionGoalGenericPose;
            if (pg == null || !pg.active)
            {
                continue;
            }
            pg.setInitialGuess(initialGuesses,guessStartIndex, rig, motoredBones, nValuesPerFrame, singleGuessTimeSForMaxForce, nGuessKeyFrames, nExtraParams);
        }

        MotionGoalGenericPose.interpolateRemaningGuesses(goals, initialGuesses, guessStartIndex, rig, motoredBones, nValuesPerFrame, nGuessKeyFrames, nExtraParams, currentPose, singleGuessTimeSForMaxForce, firstPoseKeyframeAfterStart);
        

        // The ending pose is written into the keyframe right after the guessed ones, with
        // keepMotionGuessTimeS as its duration. tempPose covers both pose and force values, each
        // clamped to the first keyframe's bounds.
        if (keepMotionGuessTimeS > 0 && endingPose != null)
        {
            Debug.Log("Repeat ending pose as a guess: " + nRepeatLastMotion);
            int baseIdx = guessStartIndex + (nGuessKeyFrames) * nValuesPerFrame;
            for (int m = 0; m < nRepeatLastMotion; m++)
            {
                endingPose.getMotorAnglesAfterTime(keepMotionGuessTimeS, rig, tempPose);
                for (int i = 0; i < tempPose.Length; i++)
                {
                    initialGuesses[baseIdx + i] = Mathf.Clamp(tempPose[i], minValues[i], maxValues[i]);
                }
                initialGuesses[baseIdx + nPoseParams + nExtraParams] = keepMotionGuessTimeS;
                Debug.Log("Repeat ending pose as a guess length: " + keepMotionGuessTimeS);
            }
        }
    }
    
    /// <summary>
    /// Restores the guess rounds, clears the improvement counter and any pending run-finished flag,
    /// and restarts the run clock.
    /// </summary>
    public void resetSimulation()
    {
        resetGuessRounds();
        simulationImprovementDisplay = 0;
        runFinished = false;
        runStartTimeS = Time.time;
    }

    public void resetGuessRounds()
    {
        initialGuessRoundsLeft = initialGuessRounds;
    }
    /// <summary>
    /// Prepares and launches one round under samplingLock. It checks the round limit, rebuilds
    /// keyframes if needed, loads goal targets, configures the sampler, seeds the first sample
    /// slots with guesses and the previous best, saves the ODE start state and starts the workers.
    /// Seeds take slots from 0 upward, so they are simulated before any sampler draws.
    /// </summary>
    private void StartSimulating()
    //Starts a new simulation round unless an another round run is already running
    {
        lock (samplingLock)
        {
            // Check run time
            if (maxRoundCount > 0)
            {
                // roundCount counts completed rounds. With maxRoundCount = 3 the fourth call ends
                // the run instead of starting a round; 0 sets no limit.
                if (roundCount++ >= maxRoundCount)
                {
                    roundCount = 0;
                    runFinished = true;
                    finishedRunFitness = resultFitness;
                    return;
                }
            }
            // Samples from finished rounds are added to a running offset, so logged and displayed
            // sample indexes keep increasing across rounds. Both per-round counters then restart
            // at 0.
            earlierSimulatedSamples += currentSimulatedSample;
            currentSimulatedSample = nextGeneratedSampleIdx = 0;

	        // A changed keyframe count or maxForce rebuilds every sized buffer and re-initializes
	        // the sampler before any sample is generated.
	        if (nKeyFrames != nSetKeyFrames || keyframesInvalidated) {
		        Debug.Log("Init keyframes");
                initKeyframes();
	        }

	        if (smoothToRig != null) {
		        rig.poseToMotorAngles(smoothToRig, ref smoothToMotorAngles);
            }
            
            // prepare goal-specific stuff
            int targetIdx = 0;
            // Goal targets and their scaled deviations are flattened in goal order, matching the
            // output slots of each sample. Each deviation is targetStdevs times stdMultiplier.
            foreach (MotionGoal g in goals)
            {
                g.updateTargets(rig);
                for (int i = 0; i < g.nTargets; i++)
                {
                    targetOutputs[targetIdx] = g.targets[i];
                    targetOutputStdevs[targetIdx] = g.targetStdevs[i] * g.stdMultiplier;
                    targetIdx++;
                }
            }
            // velSmoothing maps to each spline's linearMix as 1 - velSmoothing, floored at 0: the
            // default 0.1 gives 0.9, and values above 1 give 0.
            foreach (ThreadContext ctx in threadContexts){
                foreach (RecursiveTCBSpline c in ctx.controlParams){
                    c.linearMix=Math.Max(0,1 - velSmoothing);
                }
            }

            // Greedy share passed to the sampler: 5 when spreadTries is set, otherwise
            // firstStartGreedyPercentage (70) while earlierSimulatedSamples is still 0 in a run's
            // first round, and subsequentStartGreedyPercentage (20) afterwards.
            float greedyPercentage = this.spreadTries ? 5 : earlierSimulatedSamples == 0 ? firstStartGreedyPercentage : subsequentStartGreedyPercentage;
            opt.setParams(0.50f, 1.0f, 0.01f, nSamples * randomInitPercentage / 100, greedyPercentage, 0.01f);
            // currentPose is read from the rig right after context 0 is rewound to its saved
            // state.
            UnityOde.setCurrentOdeContext(0);
            ODEUtils.restoreOdeStateCheckValue();

            rig.poseToMotorAngles(rig, ref currentPose);

            if (optimizerInvalidated)
            {
                Debug.Log("Optimizer invalidated");
            }

            // Warns when the start pose changed between rounds while the optimizer stayed valid;
            // the comparison is exact for each value.
            if (checkPrevPose != null && !optimizerInvalidated)
            {
                //Check that pose does not change in between optimization cycles (cases where just some values in parameter results change are OK)
                for (int i = 0; i < checkPrevPose.Length; i++)
                {
                    if (currentPose[i] != checkPrevPose[i])
                    {
                        Debug.LogWarning("Pose index " + i + " starts different now");
                    }
                }
            }

	        if (checkPrevPose == null) {
		        checkPrevPose = new float[currentPose.Length];
            }
            Array.Copy(currentPose, checkPrevPose, currentPose.Length);

            int nPrevBestSamples = 0;
            PinnedArray<float> additionalSamples = null;
            initialGuessRoundsLeft--;

            // Seed priority: a loaded background guess, otherwise the first pose guess when
            // poseInitialGuesses is set and a MotionGoalPoseNew goal exists. Only one seed comes
            // from these, and GenerateInitialGuessFromPoses puts its all-keyframe guess first.
            if (backgroundGuessSample != null && backgroundGuessSample.Length > 0)
            {
                Debug.Log("Background guess sample: " + backgroundGuessSample);
                nPrevBestSamples = 1;
                additionalSamples = new PinnedArray<float>(nPrevBestSamples * nInputs);
                for (int i = 0; i < nInputs; i++)
                {
                    additionalSamples[i] = backgroundGuessSample[i];
                }
            } else if (poseInitialGuesses)
            {
                foreach (MotionGoal g in goals)
                {
                    MotionGoalPoseNew pg = g as MotionGoalPoseNew;
                    if (pg == null)
                    {
                        continue;
                    }
                    nPrevBestSamples = 1;
                    break; // only run once and only with the first PoseAnimation
                }
                
                if (nPrevBestSamples > 0)
                {
                    additionalSamples = GenerateInitialGuessFromPoses(currentPose);
                }
            }
            
            // After keyframes or bounds changed, the previous best sample is appended as one more
            // seed, placed after any earlier seed.
            if (optimizerInvalidated && prevBestSample != null  && prevBestSample.Length > 0)
            {
                nPrevBestSamples++;
                PinnedArray<float> prevAdditionalSamples=additionalSamples;
                additionalSamples = new PinnedArray<float>(nPrevBestSamples * nInputs);
                int prevAdditionalSamplesIdx = (nPrevBestSamples - 1) * nInputs;
                if (nPrevBestSamples > 1)
                {
                    for (int i = 0; i < prevAdditionalSamplesIdx; i++)
                    {
                        additionalSamples[i] = prevAdditionalSamples[i];
                    }
                }
                // If the old sample had no more keyframes than now, its keyframes are copied as
                // they are, and each added keyframe copies old keyframe 0 because
                // prevBestSampleKeyframes - i is at most 0 there. With 5 old and 7 new keyframes,
                // new keyframes 5 and 6 repeat old keyframe 0.
                if (prevBestSampleKeyframes <= nKeyFrames)
                {
                    for (int i = 0; i < prevBestSampleKeyframes * nValuesPerFrame; i++)
                    {
                        float v = prevBestSample[i];
                        additionalSamples[prevAdditionalSamplesIdx + i] = v;
                    }
                    for (int i = prevBestSampleKeyframes; i < nKeyFrames; i++)
                    {
                        int oldIdx = prevBestSampleKeyframes - i;
                        if (oldIdx < 0)
                            oldIdx = 0;
                        for (int j = 0; j < nValuesPerFrame; j++)
                        {
                            float v = prevBestSample[oldIdx * nValuesPerFrame + j];
                            additionalSamples[i * nValuesPerFrame + j] = v;
                        }
                    }
                }
                else
                {
                    // With fewer keyframes now, new keyframe i takes old keyframe i * old / new,
                    // rounded down: 7 old into 5 new picks old keyframes 0, 1, 2, 4 and 5.
                    for (int i = 0; i < nKeyFrames; i++)
                    {
                        int oldIdx = (i * prevBestSampleKeyframes / nKeyFrames);
                        for (int j = 0; j < nValuesPerFrame; j++)
                        {
                            float v = prevBestSample[oldIdx * nValuesPerFrame + j];
                            additionalSamples[i * nValuesPerFrame + j] = v;
                        }
                    }
                }
            }
            optimizerInvalidated = false;
            for (int j = 0; j < nPrevBestSamples; j++)
            {
                // Each seed passes through the reused buffer and is clamped into the next free
                // slot.
                Array.ConstrainedCopy(additionalSamples.arr, j * nInputs, tempSampleBuffer, 0, nInputs);
                addSampleToSimulateAndEvaluate(tempSampleBuffer);
            }
            // A changed contact softness forces the start state to be saved again with the new
            // value applied; otherwise the state saved in an earlier round is reused.
            if (currentSimulationContactSoftCFM != targetContactSoftCFM)
            {
                odeStateSaved = false;
            }

            if (!odeStateSaved)
            {
                UnityOde.odeSetContactSoftCFM(targetContactSoftCFM);
                currentSimulationContactSoftCFM = targetContactSoftCFM;
                UnityOde.saveOdeState();
                odeStateSaved = true;
            }
            for (int i = 0; i < bonesToDefault.Length; i++)
            {
                int idx = bonesToDefault[i];
                bonesToDefaultRotations[i] = rig.bones[idx].rb.rotation;
            }

            // Set before threads start so workers see an active round. BeforeBackgroundAnimation
            // stops the rig from updating from ODE during the round.
            simulationRoundRunning = true;
            BeforeBackgroundAnimation();
            StartSimulationThreads();
        }
    }

    /// <summary>
    /// The first call in the process simulates one sample synchronously on threadContexts[0]; the
    /// flag is static, so all instances share it. Then one worker is submitted per free thread
    /// while unclaimed samples remain, and each worker loops over samples until the round is
    /// exhausted.
    /// </summary>
    private void StartSimulationThreads()
    {
        if (firstFrame)
        {
            firstFrame = false;
            CreateSampleAndEvaluateInCurrentThread(threadContexts[0]);
        }
        while (manager.isThreadsAvailable() && (currentSimulatedSample < nSamples))
        {
            int idx = manager.allocateThread();
            ThreadContext c = threadContexts[idx];            
            manager.submit(new WaitCallback(SimulateAndEvaluateRemainingSamplesThreaded),c,idx);
        }
    }
    
    private void BeforeBackgroundAnimation()
    {
        // Prepare the goal that runs synchronizes its own animation with the background simulation
        rig.updateFromOde = false;
    }

    /// <summary>
    /// Appends up to sampleBatchSize sampler draws, stopping at nSamples, and returns false when no
    /// room is left. The lock is re-entered from CreateSampleAndEvaluateInCurrentThread, which C#
    /// allows for the owning thread. Only the first nInputs floats of each draw are copied from
    /// native memory.
    /// </summary>
    private bool StartNewBatch()
    {
        bool anySimulated = false;
        lock (samplingLock) {
	        for (int i = 0; i < sampleBatchSize && nextGeneratedSampleIdx < nSamples; i++)
	        {
				IntPtr sample = OdeWrapper.ToIntPtr(opt.getSample());
				System.Runtime.InteropServices.Marshal.Copy(sample, tempSampleBuffer, 0, nInputs);

				addSampleToSimulateAndEvaluate(tempSampleBuffer);
				anySimulated = true;
			}
		}
        return anySimulated;
    }
    /// <summary>
    /// Scores a finished sample, reports it to the sampler and tracks the round's best. Only
    /// generated indices are accepted. storedInputs and storedOutputs are reused for every call,
    /// and the lock keeps calls from overlapping. A sample becomes the pending best when its
    /// fitness is higher, or unconditionally when anySample is set.
    /// </summary>
    private void FinalizeSample(int idx, MotionGoal.ResultFrame[] results, int nResultFrames)
    {
        // Evaluate fitness of all previously simulations
        lock (samplingLock)
        {
            if (idx >= nextGeneratedSampleIdx)
            {
                Debug.LogError("Evaluating a sample which is not generated yet: " + idx + ", " + nextGeneratedSampleIdx);
                return;
            }
            double fitness = evaluateSample(idx, results, ref nResultFrames);

            // store new sample point
            if (storedInputs == null) storedInputs = new PinnedArray<float>(nInputs);
            if (storedOutputs == null) storedOutputs = new PinnedArray<float>(nOutputs);
            System.Array.Copy(samples, idx * dim, storedInputs.arr, 0, nInputs);
            System.Array.Copy(samples, idx * dim + nInputs, storedOutputs.arr, 0, nOutputs);
            opt.putSample(storedInputs, storedOutputs, fitness);

            // Check new best
            if (fitness > pendingBestFitness || anySample)
            {
                pendingBestIdx = idx;
                pendingBestFitness = fitness;
                pendingNResultFrames = nResultFrames;
            }
            pendingEvaluatedSamples++;
        }
    }

    /// <summary>
    /// Promotes the pending best to the activated result. EvaluateSampleAndActivateIfNeeded calls
    /// this right after FinalizeSample under the same lock, so a pending index set in that call
    /// belongs to the caller's sample, whose frames are in results. On success pendingBestFitness
    /// follows resultFitness. When NewBestResult ended the run with runs left, it drops to 0 so the
    /// next run accepts any sample.
    /// </summary>
    private void ActivatePendingBestSample(MotionGoal.ResultFrame[] results)
    {
        lock (samplingLock)
        {
            if (!simulationRoundRunning || !simulationRunning)
            {
                return;
            }
            if (pendingBestIdx >= 0)
            {
                if (pendingBestFitness <= resultFitness && !anySample)
                {
                    UnityEngine.Debug.LogError("Trying to activate a worse result than earlier, now: " + pendingBestFitness + " earlier " + resultFitness + " simulating: " + simulationRoundRunning + ", " + simulationRunning);
                    return;
                }
                if (NewBestResult(pendingBestIdx, pendingBestFitness, results, pendingNResultFrames))
                {
                    pendingBestFitness = resultFitness;
                }
                else
                {
                    pendingBestFitness = 0;
                }
                pendingBestIdx = -1;
                pendingEvaluatedSamples = 0;
                pendingNResultFrames = -1;
            }
        }
    }

    /// <summary>
    /// Runs on the worker after simulation. Holding samplingLock across finalizing, activating and
    /// reporting keeps the sample indices, the pending best and the GUI entry consistent. The GUI
    /// gets the global sample index and the current best fitness.
    /// </summary>
    private void EvaluateSampleAndActivateIfNeeded(ThreadContext threadContext) 
    {
        
        lock (samplingLock)
        {
	        if (!simulationRoundRunning) {
		        // round was cancelled and new round started while waiting for the lock
		        return;
	        }
            FinalizeSample(threadContext.sampleIdx, threadContext.results, threadContext.nResultFrames);

	        // Check if something new found and wait until the required number of samples evaluated before changing
            ActivatePendingBestSample(threadContext.results);
            resultsGui.AddResult(earlierSimulatedSamples + resultIndex, resultFitness, false);
        }
    }

    /// <summary>
    /// Main-thread driver called from Update. While a round is in progress, only worker errors are
    /// checked. Once every sample is claimed and the workers are idle, the sampler keeps
    /// prunedSamplesPercentage of nSamples (20 * 50 / 100 = 10 by default), and the round flag
    /// clears so the next call starts a new round. The accuracy level also rises unless capped or
    /// paused for screenshots.
    /// </summary>
    private void AdvanceSimulation()
    {
        // Start round (if not already)
        if (!simulationRoundRunning)
        {
            StartSimulating();
        }
        if (manager.isWorking() || (currentSimulatedSample < nSamples))
        {
            manager.checkErrors();         
        }
        else
        {
            if (simulationRunning)
            {
                Debug.Log("Prune");
                opt.prune(nSamples * prunedSamplesPercentage / 100);
                if (resultFitness == 0)
                {
                    Debug.LogWarning("Zero fitness");
                }
                simulationRoundRunning = false;
                if (maxSimulationAccuracyLevel < 0 || currentSimulationAccuracyLevel < maxSimulationAccuracyLevel)
                {
                    if (!pausedForScreenshot)
                    {
                        currentSimulationAccuracyLevel++;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gets called when a new sample the best result in the current simulation round.
    /// </summary>
    private bool NewBestResult(int index,double fitness, MotionGoal.ResultFrame[] results, int nResultFrames)
    {
        // Updates the best-result state under resultLock, which playback also takes.
        // prevBestSample is reallocated, with its keyframe count noted, only when missing or of a
        // different size. bestSample receives the full sample including outputs. When
        // runUntilFitness is nonzero and reached, the run is marked finished and simulation
        // stopped; with more runs left, false is returned so the caller resets pendingBestFitness.
        lock (resultLock)
        {
            resultIndex = index;
            resultFitness = fitness;
            simulationImprovementDisplay=currentSimulationAccuracyLevel;
            if (nResultFrames == 0)
            {
                Debug.LogError("Included a skipped sample");
            }
            if (!odeStateSaved)
            {
                Debug.LogError("Ode state not saved!");
            }
            foreach (MotionGoal g in goals)
            {
                if (!g.active)
                {
                    continue;
                }
                g.displayErrorsPhase2(rig,results,nResultFrames);
            }
            if (prevBestSample == null || prevBestSample.Length == 0 || prevBestSample.Length != dim)
            {
                prevBestSample = new float[dim];
                prevBestSampleKeyframes = nKeyFrames;
            }

            System.Array.Copy(samples, resultIndex * dim, bestSample, 0, dim);


            StoreSimulationResults(resultIndex,results, nResultFrames);
            recordNewBestSample(runsLeft.ToString(),simulationContext,fitness,earlierSimulatedSamples+resultIndex);
            if (runUntilFitness != 0 && fitness >= runUntilFitness)
            {
                lock (samplingLock)
                {
                    runFinished = true;
                    finishedRunFitness = fitness;
                    stopSimulation();
                    // Update counts the run and raises SimulationFinished after the last one.
                    if (runsLeft > 1)
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Copies the best frames into the pending display buffer for activatePendingResults, leaving
    /// out the last frame when isAfterEvaluationFrame is set. While the round still has free slots,
    /// a smoothed copy of the best sample is queued as one more sample, with a duration of frame
    /// count * timeStep, e.g. 50 * 0.04 = 2 s.
    /// </summary>
    private void StoreSimulationResults(int bestIdx, MotionGoal.ResultFrame[] frames, int numResults )
    {
        isResultsPending = true;
        if (isAfterEvaluationFrame)
        {
            numResults--; // Do not display or loop the calculation frame
        }
        numPendingDisplayedResults = numResults;
        for (int i = 0; i < numPendingDisplayedResults; i++)
        {
            pendingDisplayedResults[i].copyFrom(frames[i]);
        }
        
        if (nextGeneratedSampleIdx < nSamples) // Add smoothing even if this cycle has finished: if no other samples found, post-processing it is
        {
            float timeToReachGoal = numPendingDisplayedResults * timeStep;
            AnimationUtilities.createSmoothedSample(bestSample, ref bestSmoothedSample, nValuesPerFrame, nKeyFrames, timeToReachGoal, smoothToMotorAngles, null);
            addSampleToSimulateAndEvaluate(bestSmoothedSample);
        }

        isResults = true;
    }

    /// <summary>
    /// Shows a single motion outside optimization, with evaluation frames turned off first. A
    /// loaded background guess is simulated physically in thread context 0. Otherwise, index -2
    /// shows the best sample, -1 the smoothed best, and 0 or above picks that pose guess; each of
    /// these is built from keyframe poses without physics. The frames are stored and activated at
    /// once.
    /// </summary>
    public void PlaybackGuess(int index)
    {
        isBeforeEvaluationFrame = false;
        isAfterEvaluationFrame = false;
        rig.poseToMotorAngles(rig, ref currentPose);
        UnityOde.setCurrentOdeContext(0);
        UnityOde.saveOdeState();
        ThreadContext threadContext = threadContexts[0];
        threadContext.sampleIdx = 0;
        if (backgroundGuessSample != null && backgroundGuessSample.Length != 0)
        {
            Debug.Log("Displaying loaded guess");
            for (int i = 0; i < nInputs; i++)
            {
                samples[i] = backgroundGuessSample[i];
            }
            BeforeBackgroundAnimation();
            // computeTime only records while simulationRoundRunning is true, so the flag is raised
            // just for this synchronous simulation.
            simulationRoundRunning = true;
            SimulateSampleThreaded(threadContext);
            simulationRoundRunning = false;
        }
        else if (index == -2)
        {
            sampleDirectlyToNonPhysicalFrames(bestSample, 0, threadContext);
            threadContext.nResultFrames = nKeyFrames;
        } else if (index == -1)
        {
            sampleDirectlyToNonPhysicalFrames(bestSmoothedSample, 0, threadContext);
            threadContext.nResultFrames = nKeyFrames;
        } else {
            Debug.Log("Displaying pose guess");
            PinnedArray<float> initialGuess = GenerateInitialGuessFromPoses(currentPose);
            int startIndex = index * nInputs;
            sampleDirectlyToNonPhysicalFrames(initialGuess.arr, startIndex, threadContext);
            threadContext.nResultFrames = nKeyFrames;
        }
        // Marks one slot as generated, so StoreSimulationResults queues its smoothed sample in
        // slot 1 when nSamples is larger.
        nextGeneratedSampleIdx = 1;
        ODEUtils.restoreOdeStateCheckValue();

        if (threadContext.nResultFrames == 0)
        {
            Debug.LogError("Could not evaluate guess, sample discarted?");
            return;
        }

        StoreSimulationResults(0, threadContext.results, threadContext.nResultFrames);
        activatePendingResults();
        isResults = true;
    }

    /// <summary>
    /// Builds display frames directly from keyframe poses by posing the rig, with no physics steps.
    /// With keepMotionGuessTimeS positive, an extra first frame shows currentPose and gets the
    /// first keyframe's duration. Each keyframe frame gets the next keyframe's duration, and the
    /// last gets 0: durations 0.3, 0.5 and 0.4 give frame times 0.3, 0.5, 0.4 and 0.
    /// </summary>
    private void sampleDirectlyToNonPhysicalFrames(float[] sample, int sampleStartIndex, ThreadContext c)
    {
        int next = 0;
        if (keepMotionGuessTimeS > 0)
        {
            rig.motorAnglesToPose(currentPose, true);
            MotionGoal.ResultFrame firstFrame = c.results[next++];
            firstFrame.readGlobalState(rig);
            rig.poseToMotorAngles(rig, ref firstFrame.motorAngles);
            for (int i = 0, n = rig.bones.Count; i < n; i++)
            {
                Rig.BoneData boneData = rig.bones[i];
                firstFrame.readFrom(boneData, i, true);

            }
            int lengthIdx = sampleStartIndex + nPoseParams + nExtraParams;
            firstFrame.time = sample[lengthIdx];
            Debug.Log("First frame: " + firstFrame.time);
        }
        for (int i = 0; i < nKeyFrames; i++)
        {
            for (int j = 0; j < tempPose.Length; j++)
            {
                tempPose[j] = sample[sampleStartIndex + i * nValuesPerFrame + j];
            }
            rig.motorAnglesToPose(tempPose, true);
            Pose p = Pose.getFromRig(rig, rig, Vector3.zero);
            MotionGoal.ResultFrame frame = c.results[next++];
            p.readResultFrameAndSetOdeAfterTime(0, rig, frame, false);
            if (i < nKeyFrames - 1)
            {
                int lengthIdx = sampleStartIndex +
                                ((i + 1) * nValuesPerFrame + nPoseParams + nExtraParams);
                frame.time = sample[lengthIdx];
                Debug.Log("Guess keyframe time: " + frame.time + " in param: " + lengthIdx);
            }
            else
            {
                frame.time = 0;
            }
        }
    }

    private void resetPlaybackLoop()
    {
        playbackTranslation = new Vector3();
        playbackLoopCounter = 0;

        activatePendingResults();
    }

    /// <summary>
    /// Horizontal x displacement between two displayed frames. In leg mode each frame uses the
    /// smaller x of the right lower leg and spine positions, indexed by their HumanBodyBones
    /// values; otherwise the root body's x is used.
    /// </summary>
    private float getTranslationDifference(int fromFrame, int toFrame)
    {
        if (loopDistanceFromLegDistance)
        {
            float fromLoopRootDist = Mathf.Min(displayedResults[fromFrame].positions[(int)HumanBodyBones.RightLowerLeg].x,
                displayedResults[fromFrame].positions[(int)HumanBodyBones.Spine].x);
            float toLoopRootDist = Mathf.Min(displayedResults[toFrame].positions[(int)HumanBodyBones.RightLowerLeg].x,
                displayedResults[toFrame].positions[(int)HumanBodyBones.Spine].x);
            return toLoopRootDist - fromLoopRootDist;
        }
        else
        {
            return displayedResults[toFrame].positions[0].x - displayedResults[fromFrame].positions[0].x;
        }
    }

    /// <summary>
    /// Adds one loop's x displacement, from playbackStartIndex to the last frame, to
    /// playbackTranslation; does nothing without displayed frames.
    /// </summary>
    private void nextPlaybackLoop()
    {
        if (numDisplayedResults == 0)
        {
            return;
        }
        if (numDisplayedResults < 0)
        {
            Debug.LogError("Bad results");
            return;
        }
        float translationX = getTranslationDifference(playbackStartIndex, numDisplayedResults - 1);
        playbackTranslation.x += translationX;
    }

    /// <summary>
    /// Returns null with zeroed outputs until activatePendingResults has flagged new results. The
    /// before evaluation frame is skipped. The end position is the midpoint of both feet when
    /// matchLegPositions is set, otherwise the root. missingTargetBy is its horizontal offset from
    /// targetAnimationEndPosition with y forced to 0. The clip rate is 1 / fixedDeltaTime, 25 fps
    /// by default.
    /// </summary>
    public AnimationClip getNewAnimationClip( out Vector3 matchAnimationEndPosition,  out Vector3 missingTargetBy, out Quaternion resultRootRotation, bool smoothNonMotored, bool matchLegPositions, bool smoothOnlyLastFrameError) {
        if (!isNewAnimationClip)
        {
            matchAnimationEndPosition = Vector3.zero;
            missingTargetBy = Vector3.zero;
            resultRootRotation = Quaternion.identity;
            return null;
        }
        int numSmoothedFrames = 0;
        if (smoothToRig != null)
        {
            numSmoothedFrames = playbackTransitionSmoothing;
        }

	    int frameOffset = 0;
        int numFrames = numDisplayedResults;
        if (isBeforeEvaluationFrame)
        {
            frameOffset++;
            numFrames--; // This is a calculation frame, do not play from it
        }

        MotionGoal.ResultFrame last = displayedResults[frameOffset+numFrames - 1];

	    if (matchLegPositions) {
            matchAnimationEndPosition = (last.positions[rig.getBoneDataIdxForMecanimPart(HumanBodyBones.LeftFoot)] + last.positions[rig.getBoneDataIdxForMecanimPart(HumanBodyBones.RightFoot)]) / 2;
	    } else {
            matchAnimationEndPosition = last.positions[0];
        }
	    // Take rotation into account?
	    resultRootRotation = last.rotations [0];
	   
	    Vector3 missingPositionBy = matchAnimationEndPosition - targetAnimationEndPosition;
	    missingPositionBy.y = 0;
	    missingTargetBy = missingPositionBy;

	    // With smoothToRig set, the clip end is placed relative to that rig's root.
	    if (smoothToRig != null) {
	        Rig.BoneData boneData = smoothToRig.bones[0];
	        Transform bone = boneData.controlTransform;
            Vector3 pos = bone.position + missingPositionBy;

            matchAnimationEndPosition = pos;
	    }

        return AnimationUtilities.createClip(targetCharacter,displayedResults, frameOffset, numFrames, 1.0f / Time.fixedDeltaTime, rig,numSmoothedFrames,smoothFromRig,smoothToRig,missingPositionBy,targetAnimationEndRotation, smoothNonMotored, smoothOnlyLastFrameError);
    }

    /// <summary>
    /// Moves pending frames into the displayed buffer under resultLock unless paused for
    /// screenshots. A pending set of two frames or fewer is dropped, although the pending flag is
    /// still cleared.
    /// </summary>
    public void activatePendingResults()
    {
        lock (resultLock)
        {
            if (isResultsPending && !pausedForScreenshot) {
                isResultsPending = false;
                if (numPendingDisplayedResults > 2)
                {
                    numDisplayedResults = numPendingDisplayedResults;
                    for (int i = 0; i < numDisplayedResults; i++)
                    {
                        displayedResults[i].copyFrom(pendingDisplayedResults[i]);
                    }
                    displayedSimulationAccuracyLevel = currentSimulationAccuracyLevel;
                    isNewAnimationClip = true;
                }
            }
        }
    }

    /// <summary>
    /// The first call freezes playback at the start frame. Each further call jumps (frame count -
    /// start) / stepCount frames: 10 frames for 60 frames and 6 steps.
    /// </summary>
    public void showNextScreenshotFrame()
    {
        if (!pausedForScreenshot)
        {
            pausedForScreenshot = true;
            displayedResultsFrameIndex = playbackStartIndex;
        }
        else
        {
            displayedResultsFrameIndex += (numDisplayedResults - playbackStartIndex) / stepCount;
        }
    }

    public void continueAfterScreenshots()
    {
        // Resumes optimization, shows any results held back during the pause, and raises accuracy
        // by one level.
        pausedForScreenshot = false;
        activatePendingResults();
        simulationRunning = true;
        currentSimulationAccuracyLevel++;
    }

    /// <summary>
    /// Records original joint rotations and both camera positions once, so both playback cameras
    /// must be assigned before playback.
    /// </summary>
    private void InitResultPlayback()
    {
        if (playbackInitialized)
        {
            return;
        }

        origPlaybackRotations = new Quaternion[rig.bones.Count];
        for (int i = 0; i < rig.bones.Count; i++)
        {
            Rig.BoneData b = rig.bones[i];
            if (b.joint!=null) origPlaybackRotations[i] = b.joint.transform.rotation;
        }
        cameraOriginalPos = playbackCamera.transform.position;
        frontCameraOriginalPos = playbackFrontCamera.transform.position;
        playbackInitialized = true;
    }

    /// <summary>
    /// Replays displayed frames, one per fixed update, when oldPlayback is set, honoring restart
    /// delays, slow motion and screenshot pauses. At the end of the frames it increments the loop
    /// counter, clears the translation, activates pending results and waits about
    /// playbackRestartDelayFrames before starting again.
    /// </summary>
    private void RunResults()
    {
        if (!oldPlayback)
        {
            return;
        }
        InitResultPlayback();
        
        lock (resultLock)
        {
            if (currentRestartDelay > 0)
            {
                currentRestartDelay--;
                if (currentRestartDelay <= 0)
                {
                    displayedResultsFrameIndex = playbackStartIndex;
                }
                else
                {
                    return;
                }
            }

            if (!pausedForScreenshot)
            {
                if (slowMotionPlaybackFactor != 0)
                {
                    runFrameCounter += 1;
                    if (runFrameCounter >= slowMotionPlaybackFactor)
                    {
                        runFrameCounter = 0;
                        displayedResultsFrameIndex++;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    displayedResultsFrameIndex++;
                }
            }

            Debug.Log("Playback: " + displayedResultsFrameIndex + " / " + numDisplayedResults);
            if (displayedResultsFrameIndex >= numDisplayedResults)
            {
                playbackLoopCounter++;
                currentRestartDelay = playbackRestartDelayFrames;
                if (numDisplayedResults == 0)
                {
                    activatePendingResults();
                }
                else
                {
                    resetPlaybackLoop();
                }
                if (currentRestartDelay > 0)
                {
                    currentRestartDelay--;
                    return;
                }
                displayedResultsFrameIndex = playbackStartIndex;
            }

            MotionGoal.ResultFrame frame = displayedResults[displayedResultsFrameIndex];
            Vector3 translation = playbackTranslation;
            Vector3 backAndForthTranslation = new Vector3(getTranslationDifference(playbackStartIndex, displayedResultsFrameIndex), 0, 0);
            float interpolateSwitchLegsVal = 0;
            Debug.Log("Playback: " + displayedResultsFrameIndex);
            UnityOde.setCurrentOdeContext(0);
            ODEUtils.restoreOdeStateCheckValue();
            // Bodies are placed directly at the recorded positions plus the loop translation, and
            // motor angles are then read back from them to pose the rig.
            for (int i = 0; i < rig.bones.Count; i++)
            {
                Rig.BoneData bone = rig.bones[i];
                OdeBody rb = bone.rb;
                rb.position = frame.positions[i] + translation;
                rb.rotation = frame.rotations[i];
                rb.debugValue = frame.boneFitnesses[i];
            }
            float[] mirroredPose = currentPose;
            rig.poseToMotorAngles(rig, ref mirroredPose);
            MotionGoal.ResultFrame backAndForthFrame = null;
            if (interpolateSwitchLegsVal > 0)
            {
                backAndForthFrame = displayedResults[0];
                float[] backAndForthAngles = new float[mirroredPose.Length];
                ODEUtils.restoreOdeStateCheckValue();
                for (int i = 0; i < rig.bones.Count; i++)
                {
                    Rig.BoneData bone = rig.bones[i];
                    OdeBody rb = bone.rb;
                    rb.position = backAndForthFrame.positions[i] + backAndForthTranslation + translation;
                    rb.rotation = backAndForthFrame.rotations[i];
                }
                rig.poseToMotorAngles(rig, ref backAndForthAngles);
                float[] mirroredBackAndForthAngles = new float[backAndForthAngles.Length];
                rig.getMirroredAngles(backAndForthAngles, ref mirroredBackAndForthAngles);
                for (int i = 0; i < mirroredPose.Length; i++)
                {
                    mirroredPose[i] = Mathf.Lerp(mirroredPose[i], mirroredBackAndForthAngles[i], interpolateSwitchLegsVal);
                }
            }
            // With playbackLoopMirrored the angles are replaced by their left-right mirror.
            if (playbackLoopMirrored)
            {
                float[] mirroredMirroredPose = new float[mirroredPose.Length];
                rig.getMirroredAngles(mirroredPose, ref mirroredMirroredPose);
                mirroredPose = mirroredMirroredPose;
            }

            // Only the root body's controlled transform is set here; motorAnglesToPose below poses
            // the remaining joints.
            for (int i = 0; i < 1; i++)
            {
                Rig.BoneData bone = rig.bones[i];
                OdeBody rb = bone.rb;
                Vector3 pos = frame.positions[i];
                Quaternion rot = frame.rotations[i];
                if (backAndForthFrame != null)
                {
                    pos = Vector3.Lerp(pos, backAndForthFrame.positions[i] + backAndForthTranslation,
                        interpolateSwitchLegsVal);
                    rot = Quaternion.Lerp(rot, backAndForthFrame.rotations[i], interpolateSwitchLegsVal);
                }
                pos += translation;
                Vector3 desiredPos;
                Quaternion desiredRot;
                rb.physicsToControlledTransform(pos, rot, out desiredPos, out desiredRot);
                rb.transform.rotation = desiredRot;
                rb.transform.position = desiredPos;
            }

            rig.motorAnglesToPose(mirroredPose, true);

            // The cameras follow 0.7 units ahead in x, plus the root's height change since frame
            // 0.
            if (playbackCamera != null)
            {
                if (cameraOriginalPos != null)
                {
                    Vector3 cameraTargetPos =
                        backAndForthTranslation + translation;
                    cameraTargetPos.x += 0.7f;
                    cameraTargetPos.y += displayedResults[displayedResultsFrameIndex].positions[0].y -
                                          displayedResults[0].positions[0].y;
                    setPlaybackCameraPosition(playbackCamera, cameraOriginalPos.Value + cameraTargetPos);
                    setPlaybackCameraPosition(playbackFrontCamera, frontCameraOriginalPos.Value + cameraTargetPos);
                }
            }
            if (bodyRootNewPos != null)
            {
                Debug.Log("Body pos: " + bodyRootNewPos.Value + ", " + displayedResultsFrameIndex);
                rig.bones[0].rb.transform.position = bodyRootNewPos.Value;
            }

            // ODE state is restored after posing, so playback leaves the simulation at its saved
            // state.
            ODEUtils.restoreOdeStateCheckValue();
        }
    }

    /// <summary>
    /// Eases the camera toward the target by a factor of deltaTime times the squared distance,
    /// capped at 1. At 2 units away and 0.02 s per frame it moves 8% of the way, and distant
    /// targets snap.
    /// </summary>
    private void setPlaybackCameraPosition(Camera camera, Vector3 targetCameraPos)
    {
        camera.GetComponent<EditorCameraControls>().target = null;
        Vector3 cameraPos = camera.transform.position;
        float diff = (targetCameraPos - cameraPos).sqrMagnitude;
        camera.transform.position = Vector3.Lerp(cameraPos, targetCameraPos,
            Mathf.Min(Time.deltaTime * diff, 1.0f));
    }

    public void resetPlaybackTranslation()
    {
        playbackTranslation = Vector3.zero;
    }

    /// <summary>
    /// True if any contact in the frame involves the bone's body on either side.
    /// </summary>
    private bool isFrameContact(MotionGoal.ResultFrame frame, Rig.BoneData boneData)
    {
        int bodyId = boneData.rb.BodyId;
        foreach (MotionGoal.ResultFrame.Contact contact in frame.contacts)
        {
            if (contact.bodyId1 == bodyId || contact.bodyId2 == bodyId)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Setting the minimum raises the maximum if needed. timesChanged lets updateLoopTargetTimes
    /// rebuild the duration bounds.
    /// </summary>
    public float minAnimationTimeS {
        get{
            return minTimeS;
        }
        set {
            if (minTimeS == value) return;
            minTimeS = value;
            if (maxTimeS < value) maxTimeS = value;
            timesChanged = true;
        }
    }

    /// <summary>
    /// Counterpart of minAnimationTimeS: a lower maximum pulls the minimum down with it.
    /// </summary>
    public float maxAnimationTimeS {
        get
        {
            return maxTimeS;
        }
        set
        {
            if (maxTimeS == value) return;
            maxTimeS = value;
            if (minTimeS > value) minTimeS = value;
            timesChanged = true;
        }
    }

    /// <summary>
    /// Rewrites only the duration bounds of each keyframe, re-initializes the sampler and
    /// invalidates it, so the next round seeds with the previous best. Returns early unless a time
    /// limit changed.
    /// </summary>
    private void updateLoopTargetTimes()
    {
        if (!timesChanged) return;
        timesChanged = false;
        for (int i = 0; i < nKeyFrames; i++)
        {
            minValues[i * nValuesPerFrame + nPoseParams + nExtraParams] = minTimeS / nKeyFrames;
            maxValues[i * nValuesPerFrame + nPoseParams + nExtraParams] = maxTimeS / nKeyFrames;
        }

        opt.init(nInputs, nOutputs, minValues, maxValues);
        optimizerInvalidated = true;
    }

    private bool spreadTriesVal=false;
    /// <summary>
    /// Toggling stops the current round, prunes the sampler and marks its landscape changed. While
    /// on, rounds use a 5% greedy share.
    /// </summary>
    public bool spreadTries {
        get {
            return spreadTriesVal;
        }
        set {
            if (spreadTriesVal == value) return;
            spreadTriesVal = value;
            lock (samplingLock)
            {
                simulationRoundRunning = false;
                opt.prune(nSamples * prunedSamplesPercentage / 100);
                opt.landscapeUpdated();
            }
        }
    }

    public bool gravity {
        get {
            return gravityVal;
        }
        set {
            gravityVal = value;
            if (value)
            {
                // Gravity is applied along -y, against the ground plane's normal (0, 1, 0).
                UnityOde.odeWorldSetGravity(0.0f, -9.81f, 0.0f);
            }
            else
            {
                UnityOde.odeWorldSetGravity(0.0f, 0.0f, 0.0f);
            }
        }
    }

    /// <summary>
    /// Accumulates a joint-chain offset for the bone by walking up to the root. The bone's own
    /// rotation comes from targetPose at its offset among the motored bones: one freedom is an
    /// angle about the hinge axis, two or three are Euler angles, all in degrees as Unity expects.
    /// Each joint offset is extended by the bone's thickness and halved for the first bone, and
    /// intermediate transforms come from the stored hierarchy arrays.
    /// </summary>
    private Vector3 getBoneRelativePosition(ref float[] targetPose, Rig.BoneData boneData) {
        Vector3 boneRelativePosition = Vector3.zero;
        Vector3 parentJointPos = Vector3.zero;
        bool isFirstBone = true;
        Rig.BoneData tmpBoneData;
        Rig.BoneData iterBone = boneData.parent;
        int jointLocalHierarchyIdx = -1;
        while (true)
        {
            if (jointLocalHierarchyIdx < 0)
            {
                Quaternion firstBoneRot = Quaternion.identity;
                int motorOffset = 0;
                for (int j = 0; j < motoredBones.Count; j++)
                {
                    tmpBoneData = motoredBones[j];
                    if (tmpBoneData == boneData)
                    {
                        switch (boneData.numFreedoms)
                        {
                            case 0:
                                // continue acts on the outer loop without advancing motorOffset,
                                // so a bone without freedoms keeps the identity rotation.
                                continue;
                            case 1:
                                Vector3 axis;
                                UnityOde.odeJointGetHingeAxis(tmpBoneData.joint.JointId, out axis.x, out axis.y, out axis.z);
                                firstBoneRot = Quaternion.AngleAxis(targetPose[motorOffset], axis);
                                break;
                            case 2:
                                firstBoneRot =
                                    Quaternion.Euler(new Vector3(targetPose[motorOffset], targetPose[motorOffset + 1],
                                        0));
                                break;
                            case 3:
                                firstBoneRot =
                                        Quaternion.Euler(new Vector3(targetPose[motorOffset], targetPose[motorOffset + 1],
                                            targetPose[motorOffset + 2]));
                                break;
                            default:
                                Debug.LogError("Unknown number for freedoms: " + boneData.numFreedoms);
                                return Vector3.zero;
                        }
                        break;
                    }
                    motorOffset += tmpBoneData.numFreedoms;
                }

                boneRelativePosition += parentJointPos;

                boneRelativePosition = boneData.defaultRotation * firstBoneRot *
                                boneRelativePosition;

                parentJointPos = boneData.defaultJointLocalPosition;
                parentJointPos += parentJointPos.normalized * boneData.thickness;
                if (isFirstBone)
                {
                    parentJointPos *= 0.5f;
                    isFirstBone = false;
                }

                iterBone = boneData.parent;

                if (iterBone == null)
                {
                    break;
                }
                if (boneData.transformHierarchyToParent != null)
                {
                    jointLocalHierarchyIdx = 0;
                }
                else
                {
                    boneData = iterBone;
                }
            }
            else
            {
                boneRelativePosition = boneData.localRotationHierarchyToParent[jointLocalHierarchyIdx] * boneRelativePosition;
                parentJointPos = boneData.localPositionHierarchyToParent[jointLocalHierarchyIdx];

                jointLocalHierarchyIdx++;
                if (jointLocalHierarchyIdx >= boneData.localPositionHierarchyToParent.Length)
                {
                    boneData = iterBone;
                    iterBone = null;
                    jointLocalHierarchyIdx = -1;
                }
            }
        }

        return boneRelativePosition;
    }

    /// <summary>
    /// Sums the duration values of every keyframe of sample idx in the shared samples buffer.
    /// </summary>
    private float computeSampleLength(int idx){
        float time = 0;
        for (int kf = 0; kf < nKeyFrames; kf++)
        {
            time += samples[idx * dim + kf * nValuesPerFrame + nPoseParams + nExtraParams];
        }
        return time;
    }
    private float computeKeyframeLength(int idx, int keyframe)
    {
        return samples[idx * dim + keyframe * nValuesPerFrame + nPoseParams + nExtraParams];
    }

    /// <summary>
    /// Scores the rig's current pose as a single frame for debugging, using thread context 0's
    /// results. Phase 1 runs with each goal's debug flag set, and the flag is cleared after phase
    /// 2.
    /// </summary>
    public void testGoals(bool phase1)
    {
        foreach (MotionGoal g in goals)
        {
            g.updateTargets(rig);
        }
        MotionGoal.ResultFrame[] results= threadContexts[0].results;
        MotionGoal.ResultFrame result1 = results[0];
        result1.readGlobalState(rig);
        result1.time = timeStep;
        for (int i = 0; i < rig.bones.Count; i++)
        {
            Rig.BoneData boneData = rig.bones[i];
            result1.readFrom(boneData, i, true);

        }
        if (phase1)
        {
            foreach (MotionGoal g in goals)
            {
                if (!g.active)
                    continue;
                g.debug = true;
                g.displayErrorsPhase1(rig, results, 1);
            }
        }
        foreach (MotionGoal g in goals)
        {
            if (!g.active)
                continue;
            g.displayErrorsPhase2(rig, results, 1);
            g.debug = false;
        }
    }

    /// <summary>
    /// Scores recorded frames; a failed simulation (no frames) scores 0. Goal outputs are written
    /// into the sample's output slots in goal order. Without a combiner, fitness is the product of
    /// (1 - bias) * fitness + bias over all goals: goals at 0.8 with bias 0 and 0.5 with bias 0.2
    /// give 0.8 * 0.6 = 0.48. With a combiner, its combined fitness replaces the product.
    /// </summary>
    private double evaluateSample(int sampleIndex, MotionGoal.ResultFrame[] results, ref int nResultFrames)
    {
        double fitness = 1;
        if (nResultFrames == 0)
        {
            // Simulation failed, the sample is unfeasible
            fitness = 0;
        }
        else
        {
            int outputIdx = 0;
            foreach (MotionGoal g in goals)
            {
                g.timeStep = timeStep;
            }
            if (isGoalCombiner)
            {
                goalCombiner.evaluateGoals(goals, rig, results, nResultFrames);
            }
            else
            {
                MotionGoalCombiner.defaultEvaluateGoals(goals, rig, results, nResultFrames);
            }
            foreach (MotionGoal g in goals)
            {
                for (int i = 0; i < g.nTargets; i++)
                {
                    samples[sampleIndex * dim + nInputs + outputIdx] = g.outputVariables[i];
                    outputIdx++;
                }
                if (!isGoalCombiner)
                {
                    fitness *= (1.0 - g.fitnessBias) * g.fitness + g.fitnessBias;
                }
                // For a generic pose goal targeting the motion's end, the frames are cut right
                // after the frame that came closest, and the shorter count goes back to the caller
                // for display.
                if (g is MotionGoalGenericPose && !anySample && cutAnimationToBestPose)
                {
                    MotionGoalGenericPose pg = (MotionGoalGenericPose)g;
                    if (pg.targetRelativeTime == 1)
                    {
                        // Cut the animation at the frame that reached the pose best
                        int bestFrame = pg.currentSelectedFrame;
                        nResultFrames = Mathf.Min(nResultFrames, bestFrame + 1);
                    }
                }
            }
            if (isGoalCombiner)
            {
                fitness = goalCombiner.getCombinedFitness();
            }
        }
        return fitness;
    }

    /// <summary>
    /// Writes the clamped inputs into the next generated slot. The slot must exist, so
    /// StartNewBatch and StoreSimulationResults check nextGeneratedSampleIdx &lt; nSamples first.
    /// </summary>
    private void addSampleToSimulateAndEvaluate(float[] sampleInputs)
    {
        for (int i = 0; i < nInputs; i++)
        {
            samples[nextGeneratedSampleIdx * dim + i] = Math.Min(maxValues[i], Math.Max(minValues[i], sampleInputs[i]));
        }
        nextGeneratedSampleIdx++;
    }

    /// <summary>
    /// Diagnostic. It re-simulates the best sample in thread context 1, so at least two contexts
    /// are needed, and compares fitness. It then steps one step twice from the same restored state
    /// and compares the motored bodies. Unity's Vector3 and Quaternion equality operators allow a
    /// small tolerance, so only larger differences are logged.
    /// </summary>
    private void debugCheckCausality()
    {
        // Re-simulate the best sample in another context and compare fitness
        ThreadContext checkContext = threadContexts[1];
        checkContext.sampleIdx = resultIndex;
        SimulateSampleThreaded(checkContext);
        double checkFitness = evaluateSample(checkContext.sampleIdx, checkContext.results, ref checkContext.nResultFrames);
        double originalFitness = resultFitness;
        if (checkFitness != originalFitness)
        {
            Debug.LogWarning(string.Format("Causality check failed: re-simulated best fitness {0} does not match the original {1}, result index {2}!", checkFitness, originalFitness, checkContext.sampleIdx));
        }

        // Step the same sample twice from the same state and compare body states
        UnityOde.setCurrentOdeContext(0);
        ThreadContext mainContext = threadContexts[0];
        restoreState(mainContext);
        // A copy is stepped because AdvanceSample shifts keyframes in place.
        float[] sample = new float[dim];
        for (int i = 0; i < dim; i++)
        {
            sample[i] = samples[resultIndex * dim + i];
        }
        AdvanceSample(timeStep, ref sample, 0, ref mainContext.controlParams, mainContext);
        AdvanceOde(timeStep, mainContext, true);

        List<Vector3> firstPositions = new List<Vector3>();
        List<Quaternion> firstRotations = new List<Quaternion>();
        List<Vector3> firstVelocities = new List<Vector3>();
        List<Vector3> firstAngularVelocities = new List<Vector3>();
        for (int i = 0; i < motoredBones.Count; i++)
        {
            firstPositions.Add(motoredBones[i].rb.position);
            firstRotations.Add(motoredBones[i].rb.rotation);
            firstVelocities.Add(motoredBones[i].rb.velocity);
            firstAngularVelocities.Add(motoredBones[i].rb.angularVelocity);
        }

        restoreState(mainContext);
        for (int i = 0; i < dim; i++)
        {
            sample[i] = samples[resultIndex * dim + i];
        }
        AdvanceSample(timeStep, ref sample, 0, ref mainContext.controlParams, mainContext);
        AdvanceOde(timeStep, mainContext, true);

        for (int i = 0; i < motoredBones.Count; i++)
        {
            OdeBody rb = motoredBones[i].rb;
            string boneName = motoredBones[i].controlTransform.name;
            if (firstPositions[i] != rb.position)
            {
                Debug.LogError("Bone     " + boneName + " position simulation not causal! First: " + firstPositions[i] + ", second: " + rb.position + ", error: " + (firstPositions[i] - rb.position).magnitude);
            }
            if (firstRotations[i] != rb.rotation)
            {
                Debug.LogError("Bone " + boneName + " rotation simulation not causal! First: " + firstRotations[i] + ", second: " + rb.rotation + ", error: " + Quaternion.Angle(firstRotations[i], rb.rotation));
            }
            if (firstVelocities[i] != rb.velocity)
            {
                Debug.LogError("Bone " + boneName + " velocity simulation not causal! First: " + firstVelocities[i] + ", second: " + rb.velocity + ", error: " + (firstVelocities[i] - rb.velocity).magnitude);
            }
            if (firstAngularVelocities[i] != rb.angularVelocity)
            {
                Debug.LogError("Bone " + boneName + " angular velocity simulation not causal! First: " + firstAngularVelocities[i] + ", second: " + rb.angularVelocity + ", error: " + (firstAngularVelocities[i] - rb.angularVelocity).magnitude);
            }
        }
    }

    /// <summary>
    /// Fills an array with currentPose's layout: joint angles first, then force limits starting
    /// right after the rig's freedom count.
    /// </summary>
    private void getCurrentParamsFromCharacter(ref float[] currentPose)
    {
        rig.getCurrentSteppedPoseFromCharacter(ref currentPose);
        rig.getCurrentFMaxForEachCategory(ref currentPose, rig.GetRigNumFreedoms());
    }

    public bool useBoxesForFeet;

    MotionGoal.ResultFrame[] displayedResults=null; // Stores the list of results without projections etc transformations
    [HideInInspector]
    public int numDisplayedResults;
    MotionGoal.ResultFrame[] pendingDisplayedResults = null; // Stores the list of results without projections etc transformations
    /// <summary>
    /// Frame count of the pending set; activatePendingResults copies the set only when this is
    /// above 2.
    /// </summary>
    int numPendingDisplayedResults;
    /// <summary>
    /// First frame of each playback loop and of screenshot stepping.
    /// </summary>
    int playbackStartIndex = 0;
    public Camera playbackCamera;
    public Camera playbackFrontCamera;
    Vector3? cameraOriginalPos=null;
    Vector3? frontCameraOriginalPos = null;
    /// <summary>
    /// Slot of the activated best sample within the current round's samples buffer.
    /// </summary>
    private int resultIndex = 0;

    /// <summary>
    /// Full copy, inputs and outputs, of the activated best sample; bestSmoothedSample is its
    /// smoothed version, queued as an extra sample.
    /// </summary>
    float[] bestSample;
    float[] bestSmoothedSample;
    float[] smoothToMotorAngles;
    /// <summary>
    /// Distance to target when motion objective is to reach a target pose (- best distance)
    /// </summary>
    public float distToGuess;
    /// <summary>
    /// Contact softness for simulation; a change is applied, and a fresh start state saved, at the
    /// next round.
    /// </summary>
    public float targetContactSoftCFM = 0.0e-5f;
    public float currentSimulationContactSoftCFM;

    /// <summary>
    /// Start pose of the previous round, compared with the current one to warn about changes.
    /// </summary>
    private float[] checkPrevPose=null;

    private bool odeStateSaved = false;
    /// <summary>
    /// Previous best, used as a seed after invalidation; its first prevBestSampleKeyframes *
    /// nValuesPerFrame values are read.
    /// </summary>
    [HideInInspector]
    public float[] prevBestSample=null;
    /// <summary>
    /// Cache for GenerateInitialGuessFromPoses, cleared by initKeyframes.
    /// </summary>
    private PinnedArray<float> backgroundSimulationInitialGuesses;
    /// <summary>
    /// Loaded guess. When non-empty it becomes each round's first seed and is what PlaybackGuess
    /// simulates. It needs at least nInputs values.
    /// </summary>
    [HideInInspector]
    public float[] backgroundGuessSample;

    /// <summary>
    /// Backing field for startingPose, whose angles after keepMotionGuessTimeS form the first
    /// keyframe of the pose guesses.
    /// </summary>
    private Pose startingPoseVal=null;
    /// <summary>
    /// Copy state from this edited pose to driven pose when:
    /// - change driver pose
    /// </summary>
    [HideInInspector]
    public Pose startingPose {
        get {
            return startingPoseVal;
        }
        set {
            startingPoseVal = value;
        }
    }
    /// <summary>
    /// Enables per-sample force limits in AdvanceOde.
    /// </summary>
    public bool optimizeFmax=false;
	
    /// <summary>
    /// Its angles after keepMotionGuessTimeS fill the keyframe that follows the guessed ones.
    /// </summary>
    public Pose endingPose;
    /// <summary>
    /// Show the calculation frame before the switch frame to see position and velocity difference errors
    /// </summary>
    [HideInInspector]
    public bool isBeforeEvaluationFrame;

    /// <summary>
    /// Show the calculation frame after the end frame to see position and velocity difference errors
    /// </summary>
    [HideInInspector]
    public bool isAfterEvaluationFrame;
    /// <summary>
    /// Fixed frames copied into results around each simulation when the evaluation frame flags are
    /// set.
    /// </summary>
    public MotionGoal.ResultFrame beforeEvaluationFrame;
    public MotionGoal.ResultFrame afterEvaluationFrame;
    /// <summary>
    /// Value that resetGuessRounds copies into initialGuessRoundsLeft; StartSimulating decrements
    /// the copy each round.
    /// </summary>
    public int initialGuessRounds = 0;
    private int initialGuessRoundsLeft = 0;
    public PhysicalInterpolationResultsGUI resultsGui;
	/// <summary>
	/// 0 disables the target; otherwise reaching it ends the current run.
	/// </summary>
	public double runUntilFitness = 0;
	/// <summary>
	/// Completed rounds allowed per run; 0 sets no limit.
	/// </summary>
	public int maxRoundCount = 0, roundCount = 0;
	float runStartTimeS;
	public float dispRunTimeS;
	/// <summary>
	/// Set under samplingLock and consumed by Update on the main thread.
	/// </summary>
	bool runFinished=false;
	private double finishedRunFitness = 0;
	/// <summary>
	/// Runs remaining. Update decrements it per finished run, and its text names the sample log
	/// file.
	/// </summary>
	public int runsLeft = 0;

    int nFull; // Vector size of one keyframe for full optimization (max freedoms)
    int nInputs; // Number of input parameters (degrees of freedom)
    int nOutputs; // Number of goal target outputs
    int dim; // Total vector size
    int nPoseParams; // Number of (pose) params
    int nExtraParams; // Number of extra params
    /// <summary>
    /// Stride between keyframes: nPoseParams + nExtraParams + 1.
    /// </summary>
    int nValuesPerFrame;
    PinnedArray<float> minValues, maxValues; // Array of minimum/maximum values for parameters
    PinnedArray<float> targetOutputs;
	PinnedArray<float> targetOutputStdevs;
    [HideInInspector]
	public float[] currentPose; // Stores the current pose
	float[] tempPose;
    PinnedArray<float> storedInputs=null, storedOutputs=null;
    /// <summary>
    /// nSamples blocks of dim floats each, with inputs first and outputs after.
    /// </summary>
    float[] samples;

    /// <summary>
    /// Indexed by thread index; context i runs ODE context i + 1.
    /// </summary>
    ThreadContext[] threadContexts; // simulation contexts
    WorkerThreadManager manager; // Thread management for a single instance of a round
    int nContexts;

    /// <summary>
    /// Samples from the current run's finished rounds, added to per-round indices for logs and the
    /// GUI.
    /// </summary>
    private int earlierSimulatedSamples = 0;
    /// <summary>
    /// Next index to claim this round. When claims reach nextGeneratedSampleIdx, StartNewBatch must
    /// generate more first.
    /// </summary>
    private int currentSimulatedSample = 0;
    private IntPtr pSamples;

    
    
    [HideInInspector]
    /// <summary>
    /// Determines the visual buttons to display
    /// </summary>
    public bool isResults = false;
    [HideInInspector]
    public int displayedResultsFrameIndex = 0;
    /// <summary>
    /// Set by StoreSimulationResults, cleared by activatePendingResults or stopSimulation.
    /// </summary>
    bool isResultsPending = false;

    [HideInInspector]
    public int displayedSimulationAccuracyLevel;

    /// <summary>
    /// Number of slots filled this round; seeds, sampler draws and smoothed bests each take the
    /// next slot.
    /// </summary>
    int nextGeneratedSampleIdx = 0;

    [HideInInspector]
    /// <summary>
    /// Cumulative display of total improvements from the beginning
    /// </summary>
    public int simulationImprovementDisplay = 0;

    /// <summary>
    /// Best fitness and slot seen since the last activation; an index of -1 means none is pending.
    /// </summary>
    private double pendingBestFitness=-1;
    int pendingBestIdx=-1;
    int pendingNResultFrames=-1;
    [HideInInspector]
    public float simulationProgress;

    static bool firstFrame = true;

    /// <summary>
    /// Number of screenshot steps across one loop.
    /// </summary>
    public int stepCount=6;
    /// <summary>
    /// Fixed updates to wait before a playback loop restarts.
    /// </summary>
    public int playbackRestartDelayFrames = 5;
    public int samplesToEvaluateBeforeActivating=30;

    public bool cutAnimationToBestPose=true;

    /// <summary>
    /// Workers currently inside SimulateAndEvaluateRemainingSamplesThreaded; guarded by
    /// threadShutdownLock.
    /// </summary>
    int activeThreadCounter=0;
    /// <summary>
    /// Guards the best-result and display buffers shared between workers and main-thread playback.
    /// </summary>
    private object resultLock = new object();
    private object threadShutdownLock = new object();

    /// <summary>
    /// Stops the round and blocks until every worker has decremented the counter, so ODE and the
    /// native sampler are released only after no worker uses them. Each departing worker pulses,
    /// and the loop rechecks the count.
    /// </summary>
    private void OnApplicationQuit()
    {
        lock (threadShutdownLock)
        {
            simulationRoundRunning = false;
            while (activeThreadCounter > 0)
                Monitor.Wait(threadShutdownLock);
            
            Debug.Log("ODE uninitialized");
            UnityOde.uninitOde();
            if (opt != null)
            {
                opt.Dispose(); 
                opt = null;
            }
        }
    }

    void Uninit()
    {
        if (uninitYet)
        {
            Debug.LogError("Already uninitialized");
        }
        uninitYet = true;
        Debug.Log("Uninit ODE");
        UnityOde.uninitOde();
    }

    public float softConstrainPositionTo2D=10;
    
    public float softConstrainRotationTo2D=0.1f;

    /// <summary>
    /// Label written first in each run-result and best-sample log line.
    /// </summary>
    public string simulationContext = String.Empty;
    /// <summary>
    /// File that recordResult appends to; an empty path disables this logging.
    /// </summary>
    public string resultsFile=String.Empty;
    
    /// <summary>
    /// Keep pose after starting it as a guess if above zero (seconds)
    /// </summary>
    public float keepMotionGuessTimeS=0.3f;
    public bool guessesForVariableKeyframeCount = true;
    public float firstStartGreedyPercentage = 70;
    public float subsequentStartGreedyPercentage = 20;
    
    /// <summary>
    /// Guards the samples buffer, the round counters, sampler calls and pending-best state; workers
    /// and StartSimulating take it.
    /// </summary>
    private object samplingLock = new object();
    [HideInInspector]
    public Vector3 playbackTranslation;
    int playbackLoopCounter = 0;
    Quaternion[] origPlaybackRotations;
    [HideInInspector]
    public Rig smoothFromRig;
    /// <summary>
    /// When set, clips smooth into this rig's pose and are placed relative to its root.
    /// </summary>
    [HideInInspector]
    public Rig smoothToRig;
    [HideInInspector] 
    public bool isNewAnimationClip;
    [HideInInspector]
    public Vector3 targetAnimationEndPosition;
    [HideInInspector] 
    public Quaternion targetAnimationEndRotation;

	/// <summary>
	/// Holds back pending results, and AdvanceSimulation does not raise accuracy while this is set.
	/// </summary>
	private bool pausedForScreenshot=false;
    public bool poseInitialGuesses=false;
    /// <summary>
    /// Loop is joined with the simulation start point by mirroring the motion.
    /// </summary>
    private bool playbackLoopMirrored;
    /// <summary>
    /// 0 advances every fixed update; N &gt; 0 advances on every Nth.
    /// </summary>
    public int slowMotionPlaybackFactor=0;

    
    private int runFrameCounter=0;
    
    private Vector3? bodyRootNewPos=null;

    private int currentRestartDelay=0;

    private bool playbackInitialized = false;

    public bool oldPlayback = false;

    public void resetFitness()
    {
        lock (samplingLock)
        {
            resultFitness = 0;
            pendingBestFitness = 0;
        }
    }
    /// <summary>
    /// Stops workers from claiming samples and resets the round counters and pending state.
    /// AdvanceSimulation stays idle until restartSimulation sets simulationRunning again.
    /// </summary>
    public void stopSimulation()
    {
        lock (samplingLock)
        {
            simulationRunning = false;
            simulationRoundRunning = false;
            pendingBestFitness = 0;
            pendingBestIdx = -1;
            isResultsPending = false;
            currentSimulatedSample = 0;
            nextGeneratedSampleIdx = 0;
        }
    }

    /// <summary>
    /// Appends one line, context;seconds;fitness, per finished run, with numbers formatted in the
    /// current culture.
    /// </summary>
    private void recordResult(string context, double fitness, float timeS)
    {
		if (resultsFile.Length == 0)
		{
			return;
		}
        StreamWriter writer = new StreamWriter(resultsFile, true);
        try
        {
            writer.WriteLine(context+";"+timeS+";"+fitness);
        }
        finally
        {
            writer.Close();
        }
    }

    public string sampleFilePrefix=String.Empty;
    public string recordSeparator="\t";

    /// <summary>
    /// Half-width of the triangular smoothing window in processRecordedData.
    /// </summary>
    public int recordSmoothAveraging = 30;

    /// <summary>
    /// Appends context, global sample index and fitness, separated by recordSeparator, to prefix +
    /// run id + ".txt". The fitness text loses its commas and its dots become commas, so 0.4567 is
    /// written as 0,4567.
    /// </summary>
    private void recordNewBestSample(string sampleRunId, string context, double fitness, int sampleTotalIndex)
    {
		if (sampleFilePrefix.Length == 0)
		{
			return;
		}

		string rFitness = fitness.ToString();
        rFitness = rFitness.Replace(",", string.Empty).Replace('.', ',');

        StreamWriter writer = new StreamWriter(sampleFilePrefix + sampleRunId + ".txt", true);
        try
        {
            writer.WriteLine(context + recordSeparator + sampleTotalIndex + recordSeparator + rFitness);
        }
        finally
        {
            writer.Close();
        }
    }

    /// <summary>
    /// Averages logged best-fitness curves per name across all files in the working directory whose
    /// names start with sampleFilePrefix, then writes one processed_ file per name.
    /// </summary>
    public void processRecordedData()
    {
        Dictionary<string, List<List<double>>> filesPerName = new Dictionary<string, List<List<double>>>();


        var files = Directory.GetFiles(".");
        foreach (var file in files)
        {
            // Only files in the working directory whose names start with the prefix are read.
            if (!Path.GetFileName(file).StartsWith(sampleFilePrefix)) continue;
            Debug.Log("Processing file: "+file);

            var nameToBestFitnessByTime = loadRecordedDataFile(file);

            foreach (var kv in nameToBestFitnessByTime)
            {
                if (!filesPerName.ContainsKey(kv.Key))
                {
                    filesPerName.Add(kv.Key, new List<List<double>>());
                }
                var filesPerNameList = filesPerName[kv.Key];
                filesPerNameList.Add(kv.Value);
            }
        }

        Dictionary<string, List<double>[]> combined = new Dictionary<string, List<double>[]>();
        foreach (var fpn in filesPerName)
        {
            var sequences = fpn.Value;
            List<double> interpolated = new List<double>();
            int d = 0;
            // A sequence shorter than the current index contributes its last value, and averaging
            // stops once no sequence reaches the index. For example, [0.2, 0.4] and [0.3] average
            // to 0.25 and 0.35.
            while (true)
            {
                bool anySamples = false;
                double sumFitness = 0;
                foreach (var seq in sequences)
                {
                    if (seq.Count <= d)
                    {
                        //clamp
                        sumFitness += seq[seq.Count - 1];
                    }
                    else
                    {
                        sumFitness += seq[d];
                        anySamples = true;
                    }
                }
                if (!anySamples) 
                {
                    break;
                }
                interpolated.Add(sumFitness);
                d++;
            }
            for (int i = 0; i < interpolated.Count; i++)
            {
                interpolated[i] /= fpn.Value.Count;
            }
            // Four series: 0 the averaged fitness, 1 its smoothed version, 2 the log10 of the
            // first positive value at or after each index (0 if none), and 3 the smoothed log.
            List<double>[] fitnessLogLin = new List<double>[4];
            fitnessLogLin[0] = interpolated;
            for (int i = 1; i < fitnessLogLin.Length; i++)
            {
                fitnessLogLin[i] = new List<double>();
            }
            for (int i = 0; i < interpolated.Count; i++)
            {
                double logVal = 0;
                int k = i;
                while (k < interpolated.Count)
                {
                    double trial = interpolated[k++];
                    if (trial <= 0) continue;
                    logVal = Math.Log10(trial);
                    break;
                }
                fitnessLogLin[2].Add(logVal);
            }
            for (int i = 0; i < interpolated.Count; i++)
            {
                double valSum = 0;
                double logSum = 0;
                double idxSum = 0;
                // Triangular weights 1 - |j| / R, with indices clamped at the ends. For R = 2 the
                // weights are 0, 0.5, 1, 0.5 and 0, summing to 2.
                for (int j = -recordSmoothAveraging; j <= recordSmoothAveraging; j++)
                {
                    int sample = i + j;
                    if (sample < 0) sample = 0;
                    if (sample >= interpolated.Count) sample = interpolated.Count - 1;
                    float mul = 1 - Mathf.Abs(j) / (float)recordSmoothAveraging;
                    valSum += mul * interpolated[sample];
                    logSum += mul * fitnessLogLin[2][sample];
                    idxSum += mul;
                }
                fitnessLogLin[1].Add(valSum / idxSum);
                fitnessLogLin[3].Add(logSum / idxSum);
            }
            combined.Add(fpn.Key,fitnessLogLin);
        }
        
        foreach (var kv in combined)
        {
            StreamWriter writer = new StreamWriter("processed_" + sampleFilePrefix + "_"+kv.Key, false);
            try
            {
                // Each row holds the index, index / 1000, then the four series values, all
                // formatted by doubleToCsvString.
                for (int i = 0; i < kv.Value[0].Count; i++)
                {
                    StringBuilder builder = new StringBuilder();
                    
                    builder.Append(i);
                    builder.Append(recordSeparator);
                    builder.Append(doubleToCsvString((i / 1000.0)));

                    for (int j=0;j<kv.Value.Length;j++) {
                        if (builder.Length > 0)
                        {
                            builder.Append(recordSeparator);
                        }
                        builder.Append(doubleToCsvString(kv.Value[j][i]));
                    }

                    writer.WriteLine(builder.ToString());
                }
            }
            finally
            {
                writer.Close();
            }
        }
    }

    /// <summary>
    /// Current-culture text with commas removed and dots turned into commas.
    /// </summary>
    string doubleToCsvString(double value)
    {
        return value.ToString().Replace(",", string.Empty).Replace('.', ',');
    }

    /// <summary>
    /// Builds one best-fitness curve per name from a log. Lines are split on the first character of
    /// recordSeparator, or on ';' if that yields one field. Field 0 is the name, field 3 the sample
    /// index and field 4 the fitness. Gaps up to each index are filled by linear interpolation from
    /// the previous line, whose index and fitness are shared by all names in the file.
    /// </summary>
    Dictionary<string, List<double>> loadRecordedDataFile(string filename)
    {
        Dictionary<string, List<double>> nameToBestFitnessByTime = new Dictionary<string, List<double>>();

        StreamReader reader = new StreamReader(filename);

        try
        {
            int lines = 0;
            int lastFinishedRun = -1;
            double lastFitness = 0;
            // Peek returns -1 at the end of the stream.
            while (reader.Peek() > 0)
            {
                string nextLine = reader.ReadLine();
                string[] strfit = nextLine.Split(recordSeparator[0]);
                bool comma = false;
                if (strfit.Length == 1)
                {
                    comma = true;
                    strfit = nextLine.Split(';');
                }
                string name = strfit[0];
                if (!nameToBestFitnessByTime.ContainsKey(name))
                {
                    nameToBestFitnessByTime.Add(name, new List<double>());
                }
                List<double> bestFitnessByTime = nameToBestFitnessByTime[name];
                int sampleIdx = int.Parse(strfit[3]);
                string fitval = strfit[4];
                // In separator-split lines, decimal commas become dots before parsing in the
                // current culture.
                if (!comma)
                {
                    fitval = fitval.Replace(',', '.');
                }
                double fit = double.Parse(fitval);
                // Example: a previous point at index 2 with fitness 0.4, a new point at index 6
                // with fitness 0.8, and 3 entries so far add 0.5, 0.6, 0.7 and 0.8 at indices 3 to
                // 6. The first line interpolates from index -1 and fitness 0.
                while (true)
                {
                    int currentSize = bestFitnessByTime.Count;
                    if (currentSize > sampleIdx)
                    {
                        break;
                    }
                    float step = (currentSize - lastFinishedRun) / (float)(sampleIdx - lastFinishedRun);
                    double sampleFit = (1.0f-step)*lastFitness + step * fit;
                    bestFitnessByTime.Add(sampleFit);
                }
                lastFinishedRun = sampleIdx;
                lastFitness = fit;
                lines++;
            }
        }
        finally
        {
            reader.Close();
        }

        return nameToBestFitnessByTime;
    }

    /// <summary>
    /// Set by the time-limit properties and consumed by updateLoopTargetTimes.
    /// </summary>
    private bool timesChanged = false;

    /// <summary>
    /// Applied to ODE through the gravity property in initialize.
    /// </summary>
    public bool gravityVal = true;

    static Func<MotionGoal, bool> gs;

    /// <summary>
    /// Passed to the Mecanim rig builder.
    /// </summary>
    public bool constrainTo2d;

    private bool isGoalCombiner;
    /// <summary>
    /// Scratch input vector, reused under samplingLock for seeds and sampler draws.
    /// </summary>
    private float[] tempSampleBuffer;
    public MotionGoalCombiner goalCombiner;

    public Quaternion[] bonesToDefaultRotations;

    private bool uninitYet = false;
    private int pendingEvaluatedSamples = 0;

    /// <summary>
    /// Set when bounds or keyframes change; the next StartSimulating seeds with the previous best
    /// and clears it.
    /// </summary>
    private bool optimizerInvalidated = false;
    /// <summary>
    /// Simulation time below which force values are capped at tempFmaxLimit.
    /// </summary>
    private float fmaxLimitEndTime = 0;
    
    private float tempFmaxLimit;

	public bool readPoseBackToInterpolators = false;

	/// <summary>
	/// Set by maxForce's setter, so the next round rebuilds keyframes.
	/// </summary>
	[HideInInspector]
	public bool keyframesInvalidated = false;

    /// <summary>
    /// Per-worker state: the claimed sample, a consumable copy of its inputs, the control splines
    /// and preallocated result frames. The manager hands out each context's index to one thread at
    /// a time.
    /// </summary>
    private class ThreadContext
    {
        public int sampleIdx;
        public int threadIdx;
        public float[] inputs;
        public float[] tempFloats;
        public RecursiveTCBSpline[] controlParams;
        public float simulationTime;
        public int nResultFrames;
        public Dictionary<string, object> cachedObjects = new Dictionary<string, object>();
        public MotionGoal.ResultFrame[] results = new MotionGoal.ResultFrame[maxFrames];
    }
}
