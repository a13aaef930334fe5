/*
 * Plans and applies motor control for a humanoid character by running many short sampled physics
 * rollouts for every fixed step. initialize builds the physics rig, the joint or reduced-pose
 * bounds, the enabled goals and one physics context per sample, plus a master context numbered 0.
 * Optimize runs nControlSteps planning steps; in each, every sample restores its parent's physics
 * state, draws a control from the optimizer, simulates, scores the result with the goals and a
 * jerk term, and reports back. FixedUpdate then applies the best first control to the master
 * context, steps it and saves its state as the start of the next plan. threadingMode decides
 * whether Optimize runs inline, fans samples out to worker threads, or runs on a background thread
 * between frames.
 */
using UnityEngine;
using UnityEngine.Assertions;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Linq;
using RennoVex;

/// <summary>
/// Implements interactive Simulated Motor Control for a humanoid character.
/// 
/// An overview of the class:
/// - Start and FixedUpdate are called from the main thread
/// - Optimize may be run in a separate thread, so that also physics
///   simulation can run before the rendering.
/// </summary>
public class MotionOptimizer3 : MonoBehaviour {
    public enum ControlTypes
    {
        Velocity,
        Pose,
        Torque
    }
    /// <summary>
    /// Must run once before any FixedUpdate, because it creates every array, context and optimizer
    /// that Optimize and FixedUpdate index into. Start calls it after looking up the balance and
    /// locomotion goals that it reads.
    /// </summary>
    public void initialize()
    {
        // Setting maximumDeltaTime to the same value as the fixed step caps a frame's delta time
        // at one fixed step, so Unity runs at most one FixedUpdate, and therefore at most one
        // Optimize, per rendered frame.
        Time.fixedDeltaTime = simulationTimeStep;
        Time.maximumDeltaTime = simulationTimeStep;


        //make sure nSamples is divisable by nSamplesPerThread
        nSamples = (nSamples/nSamplesPerThread)*nSamplesPerThread;
        // nSamples has just been rounded down to a multiple of nSamplesPerThread (e.g. 20 samples
        // with 3 per thread gives 18), because runControlStep handles nSamplesPerThread
        // consecutive samples per call. There is one simulation context per sample.
        nContexts = nSamples;

        // Slot 0 is reserved for the master (real) character and slots 1..nContexts for the sample
        // rollouts, hence nContexts+1 physics contexts.
        UnityOde.initOde(nContexts+1);
        UnityOde.odeRandSetSeed((uint)System.DateTime.Now.Ticks);


        // Settings applied while ALLTHREADS is current go to every context, so all rollouts share
        // the same gravity and contact softness as the master.
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        UnityOde.odeSetContactSoftCFM(0);
        UnityOde.odeWorldSetGravity(0, -9.81f, 0);


        // The custom manager is created only when the .NET thread pool is not used; Optimize and
        // OnApplicationQuit pick the matching dispatch and wait calls from the same flag.
        if (!useThreadPool)
        {
            manager = new WorkerThreadManager(System.Environment.ProcessorCount);
        }
        //SETUP THE ENVIRONMENT

        int planeGeomID = UnityOde.odeCreatePlane(0, 0, 1, 0, 0);
        Debug.Log("Ground plane: " + planeGeomID);
        UnityOde.odeGeomSetCategoryBits(planeGeomID, 0xF0000000u);
        UnityOde.odeGeomSetCollideBits(planeGeomID, System.UInt32.MaxValue);

        ////CONSTRUCT THE CONTROLLED CHARACTER

        threadEvents = new ManualResetEvent[nContexts];
        // One event per sample, indexed by sample index: Optimize resets them all before each
        // planning step and runControlStep sets each one after reporting that sample's result.
        for (int i = 0; i < threadEvents.Length; i++)
        {
            threadEvents[i] = new ManualResetEvent(false);
        }
        

        //this is the minimum amount of things needed for the rendering
        rig.targetCharacter = this.transform;
        // The rig drives this transform and creates its own physics bodies, which are then copied
        // into every context by the state saves at the end of initialize.
        rig.createPhysicsObjects = true;

        //the following is more-less for setting up/getting a simulator-optimized version of the character
        if (this.GetComponent<Animator>() != null)
        {
            Debug.Log("MotionOptimizer: The target character rig type appears to be a Mecanim Biped, building...");
            if (!this.GetComponent<Animator>().isHuman)
            {
                Debug.LogException(new System.Exception("The target character is not a human. Check import settings."));
            }

            // Only a Mecanim humanoid is supported; without an Animator the rig is not built, and
            // later lookups such as mecanimBoneToBoneData would have nothing to find.
            rig.useBoxesForFeet = false;
            rig.chestThicknessMul = torsoThicknessMul;
            rig.neckThicknessMul = torsoThicknessMul;
            rig.relaxedJointLimits = false;
            //Build the physics proxies
            rig.buildMecanimBipedRig(false);
            //Print the resulting mapping
            rig.printRig();
            rig.setKinematic(false);

            //Setup motors, ie. actuated joint motors and feedback for applied force/torque
            rig.initJointMotors(simulationTimeStep, 10000f, 1000f, 1, motorFmax);

            rig.setFMaxForAllMotors(motorFmax);
        }
        else
        {
            Debug.LogException(new System.Exception("The target character is missing an Animator component!"));
        }

        //initialize the additional geoms of the scene
        AddOdeGeom[] addedGeoms = FindObjectsOfType<AddOdeGeom>();
        foreach (AddOdeGeom addedGeom in addedGeoms)
        {
            addedGeom.initialize();
        }



        //////////////////////////////
        //SETUP TRAINING POSES TO REDUCE
        //THE SEARCH SPACE

        nFullPoseParams = rig.GetRigNumFreedoms();
        // Defaults to optimizing every rig freedom directly; the counts switch to the reduced
        // dimensions only if a reduction is loaded below.
        nReducedPoseParams = 0;
        nPoseParams = nFullPoseParams;
        // A reduction is loaded only when the training pose string is longer than one character;
        // nPCAComponents sets how many reduced dimensions are kept.
        if (trainingPoses.Length > 1)
        {
            DimensionReductionEditor dimRedEditor = new DimensionReductionEditor();
            dimRedEditor.mirroring = symmetricTrainingPoses;
            dimRedEditor.PCANumReduced = nPCAComponents;
            dimRedEditor.physicsRig = rig;
            dimRedEditor.uniformDeviation = 20;
        
            dimRedEditor.load(trainingPoses, nPCAComponents);
            dimred = dimRedEditor.dimred;
        }
        if (dimred != null)
        {
            nReducedPoseParams = dimred.getNumReducedDimensions();
            nPoseParams = nReducedPoseParams;
        }
        // Two passes over the bones: first count the motorized joints to size the pinned array,
        // then fill it in the same bone order that setMotorVelocities and
        // clampControlVelocitiesAtStops expect.
        int jointIdx = 0;
        
        foreach (Rig.BoneData bd in rig.bones)
        {
            if (bd.motor != null) jointIdx++;
        }
        motorJointIds = new PinnedArray<int>(jointIdx);
        jointIdx = 0;
        foreach (Rig.BoneData bd in rig.bones)
        {
            if (bd.motor != null)
            {
                motorJointIds[jointIdx++] = bd.motor.JointId;
            }
        }

        // Bounds per optimized pose parameter: in reduced space they come from the reduction,
        // otherwise from each joint's stops. angleRanges then scales every pose-related prior
        // standard deviation.
        if (dimred != null)
        {

            minAngles = new float[nReducedPoseParams];
            maxAngles = new float[nReducedPoseParams];
            angleRanges = new float[nReducedPoseParams];
            //get intervals from the dimred
            PinnedArray<float> minDef = new PinnedArray<float>(nReducedPoseParams);
            PinnedArray<float> maxDef = new PinnedArray<float>(nReducedPoseParams);
            dimred.getReducedDimensionBounds(minDef, maxDef);
            System.Array.Copy(minDef.arr, minAngles, nReducedPoseParams);
            System.Array.Copy(maxDef.arr, maxAngles, nReducedPoseParams);

            for (int i = 0; i < nReducedPoseParams; i++)
            {
                angleRanges[i] = maxAngles[i] - minAngles[i];
            }
        }
        else
        {
            int angleIdx = 0;

            minAngles = new float[nFullPoseParams];
            maxAngles = new float[nFullPoseParams];
            angleRanges = new float[nFullPoseParams];
            //get intervals from the bones
            foreach (Rig.BoneData bd in rig.bones)
            {
                for (int i = 0; i < bd.numFreedoms; i++)
                {
                    // Freedom 0, 1 and 2 of a joint map to its first, second and third stop pairs;
                    // e.g. a joint with two freedoms fills two consecutive slots from
                    // lostop/histop and lostop2/histop2.
                    switch (i)
                    {
                        case 0:
                            OdeJointDefinition def = bd.joint.def;
                            minAngles[angleIdx] = def.lostop;
                            maxAngles[angleIdx] = def.histop;
                            angleRanges[angleIdx] = maxAngles[angleIdx] - minAngles[angleIdx];
                            break;
                        case 1:
                            def = bd.joint.def;
                            minAngles[angleIdx] = def.lostop2;
                            maxAngles[angleIdx] = def.histop2;
                            angleRanges[angleIdx] = maxAngles[angleIdx] - minAngles[angleIdx];
                            break;
                        case 2:
                            def = bd.joint.def;
                            minAngles[angleIdx] = def.lostop3;
                            maxAngles[angleIdx] = def.histop3;
                            angleRanges[angleIdx] = maxAngles[angleIdx] - minAngles[angleIdx];
                            break;
                    }
                    // The index advances for every freedom, so slots stay aligned with the rig's
                    // flat angle order used by firstAngleIndex.
                    angleIdx++;

                }
            }
        }




        //////////////////////////////
        //INIT GOALS
        goals = GetComponents<MotionGoal2>().Where(g => g.enabled).ToArray();

        // Goals are captured once here; enabling a goal component later has no effect on the
        // optimization.
        Debug.Log("MotionOptimizer3 found " + goals.Length + " enabled goal components");

        // Each goal gets the physics step so its per-frame costs match simulationTimeStep.
        foreach (MotionGoal2 m in goals)
        {
            m.timeStep = simulationTimeStep;
            m.Init(rig);
        }
        // 39 equals the layout written by computeStateVector: 3 values for the up vector plus 6
        // bones with 3 position and 3 velocity values each (3 + 6*6 = 39).
        nStateDimensions = 39;
        currentState = new float[nStateDimensions];

        stateKernelStd = new PinnedArray<float>(nStateDimensions);


        // Control vector layout: the pose parameters first, then, for Velocity and Pose control, 4
        // force-limit values (legs, torso and two arm entries, per recomputeSamplingParams).
        nControlDimensions = nPoseParams;
        if (controlType == ControlTypes.Velocity || controlType == ControlTypes.Pose)
        {
            nControlDimensions += 4;
        }

        minValues = new PinnedArray<float>(nControlDimensions);
        maxValues = new PinnedArray<float>(nControlDimensions);
        controlPriorStd = new PinnedArray<float>(nControlDimensions);
        controlMean = new PinnedArray<float>(nControlDimensions);
        controlDiffPriorStd = new PinnedArray<float>(nControlDimensions);
        controlDiffDiffPriorStd = new PinnedArray<float>(nControlDimensions);

        poseMean = new float[nPoseParams];
        poseStd = new float[nPoseParams];

        // 14.7.2017: If goal is given, use it to init
        if (balanceGoal != null || locomotionGoal != null)
        {
            // With a balance or locomotion goal, the pose prior spans the full joint range around
            // the goal's target angles rather than around zero.
            for (int i = 0; i < nPoseParams; i++)
            {
                poseStd[i] = angleRanges[i];
            }

            
                // Target angles are gathered in full rig dimensions first so they can be projected
                // into the reduced space when a reduction exists.
                PinnedArray<float> targetAnglesFullDim = new PinnedArray<float>(nFullPoseParams);
            if (balanceGoal!=null)
              Array.Copy(balanceGoal.targetAngles, targetAnglesFullDim.arr, nFullPoseParams);
            
            // With a reduction, the full-dimension target is projected into poseMean through a
            // pinned wrapper of that array; otherwise it is copied as is.
            if (dimred != null)
            {
                rig.motorAnglesToPose(targetAnglesFullDim.arr, true);
                PinnedArray<float> target = new PinnedArray<float>(poseMean);
                dimred.fullToReduced(targetAnglesFullDim, target);
            }
            else
            {
                Array.Copy(targetAnglesFullDim.arr, poseMean, nPoseParams);
            }


        }
        else
        {
            // Without goals, the pose prior is centered on zero with a spread of each parameter's
            // full range.
            for (int i = 0; i < nPoseParams; i++)
            {
                poseMean[i] = 0;
                poseStd[i] = angleRanges[i];
            }
        }
        // Must run before opt.init, which takes the bound and prior arrays that this call fills.
        recomputeSamplingParams();
        //////////////////
        //(preliminary) init NCE optimizer, i.e. the core optimization algorithm
        nControlSteps = Mathf.RoundToInt(planningHorizonSeconds / (nThreadSteps * simulationTimeStep));
            

        // nControlSteps is the planning horizon in control segments; e.g. 0.5 s / (1 * 1/60 s) =
        // 30 segments.
        opt = new NestedControlSMC();
        // A zero backPropagationKernelScale passes null instead of the state kernel widths.
        opt.init(nSamples, nControlSteps, nStateDimensions, nControlDimensions, minValues, maxValues, controlMean, controlPriorStd, controlDiffPriorStd, controlDiffDiffPriorStd, controlMutationRelStdev, (backPropagationKernelScale==0)?null:stateKernelStd);

        // Start and end position of the root body for every segment and sample, filled by
        // runControlStep and drawn by FixedUpdate.
        debugPaths = new Vector3[nControlSteps, nSamples, 2];

        ///////////////////
        //initialize OPTIMIZATION THREADS
        /////////////////////////
        contexts = new SimulationContext[nSamples];


            //Init jerk computation bodies
            //1) neck, 2) pelvis, 3,4) feet, 5,6) hands
            jerkComputeBodies = new OdeBody[] {
            rig.mecanimBoneToBoneData[HumanBodyBones.Neck].rb,
            rig.mecanimBoneToBoneData[HumanBodyBones.Hips].rb,
            rig.mecanimBoneToBoneData[HumanBodyBones.LeftFoot].rb,
            rig.mecanimBoneToBoneData[HumanBodyBones.RightFoot].rb,
            rig.mecanimBoneToBoneData[HumanBodyBones.LeftHand].rb,
            rig.mecanimBoneToBoneData[HumanBodyBones.RightHand].rb
        };


        // Each sample owns its own buffers so that concurrent runControlStep calls never write to
        // shared arrays; only the rig and the physics slot numbering are shared.
        for (int i = 0; i < nContexts; i++)
        {
            var ctx = new SimulationContext(jerkComputeBodies.Length);
            contexts[i] = ctx;
            ctx.threadIdx = i;
            ctx.control = new PinnedArray<float>(nControlDimensions);
            // Full-dimension control holds the full pose part followed by the non-pose tail (the 4
            // force limits), e.g. nFullPoseParams + 4 when the control has 4 extra entries.
            ctx.fullDimControl = new PinnedArray<float>(nFullPoseParams + nControlDimensions - nPoseParams);
            ctx.controlState = new PinnedArray<float>(nStateDimensions);
            ctx.newControlState = new PinnedArray<float>(nStateDimensions);

            ctx.perStepPriorMean = new PinnedArray<float>(nControlDimensions);
            ctx.perStepPriorStd = new PinnedArray<float>(nControlDimensions);

            ctx.tempPose = new PinnedArray<float>(nFullPoseParams);

            ctx.rig = rig;

            // Sample i uses physics slot i+1, leaving slot 0 for the master.
            ctx.physicsContext = i + 1;
        }
        // The master context mirrors the sample buffers but drives the real character in
        // FixedUpdate.
        masterContext = new SimulationContext(jerkComputeBodies.Length);
        masterContext.rig = rig;
        masterContext.physicsContext = 0;
        
        masterContext.control = new PinnedArray<float>(nControlDimensions);
        masterContext.fullDimControl = new PinnedArray<float>(nFullPoseParams + nControlDimensions - nPoseParams);
        masterContext.controlState = new PinnedArray<float>(nStateDimensions);

        masterContext.newControlState = new PinnedArray<float>(nStateDimensions);

        masterContext.perStepPriorMean = new PinnedArray<float>(nControlDimensions);
        masterContext.perStepPriorStd = new PinnedArray<float>(nControlDimensions);

        masterContext.tempPose = new PinnedArray<float>(nFullPoseParams);
        UnityOde.setCurrentOdeContext(masterContext.physicsContext);
        // A state file name longer than one character replaces the initial master state with a
        // stored one, such as the file written by pressing S in Update.
        if (stateFileName.Length > 1)
        {
            UnityOde.loadOdeStateFromFile(stateFileName, masterContext.physicsContext,0);
            UnityOde.restoreOdeState(masterContext.physicsContext);
        }
        // Every slot gets an initial snapshot, so the restores in FixedUpdate and runControlStep
        // have a saved state even before the first planning step.
        UnityOde.saveOdeState(masterContext.physicsContext);
        foreach (SimulationContext ctx in contexts)
        {
            UnityOde.saveOdeState(ctx.physicsContext);
        }
    }

    private const float stateAngleScale = 1f;

    //internal stuff
    private ManualResetEvent optimizationDoneEvent = new ManualResetEvent(true);

    ////////
    //optimization parameters that are shown in the GUI

    private bool useThreadPool=true;


    public string trainingPoses = "";
    public bool symmetricTrainingPoses = true;
    public int nPCAComponents = 2;
    public string stateFileName = "";
    public float simulationTimeStep = 1 / 60.0f;
    public float planningHorizonSeconds = 0.5f;
    public float terminalCostDurationSeconds = 0.5f;
    /// <summary>
    /// Physics steps per control segment; a rollout changes its control only at segment boundaries.
    /// </summary>
    public int nThreadSteps = 1;
    /// <summary>
    /// Samples handled by one runControlStep call; nSamples is rounded down to a multiple of it.
    /// </summary>
    public int nSamplesPerThread = 1;
    private float posePriorStdev = 0.2f;
    /// <summary>
    /// Component x scales the per-step pose prior, y the control prior, z the first-difference
    /// prior and w the second-difference prior; recomputeSamplingParams blends low and high by the
    /// current effort level.
    /// </summary>
    public Vector4 highEffortSds = new Vector4(1f, 3f, 1f, 10f);
    public Vector4 lowEffortSds = new Vector4(0.15f, 0.5f, 1f, 10f);

    /// <summary>
    /// Component x scales the force-limit prior by motorFmax, y and z scale the first- and
    /// second-difference priors by each limit's min-to-max range.
    /// </summary>
    public Vector4 highEffortFMax = new Vector3(200, 0.5f, 10.0f);
    public Vector4 lowEffortFMax = new Vector3(10, 0.1f, 10.0f);
    /// <summary>
    /// Divides the squared jerk in updateVelocitiesAndComputeJerkCost; halving it makes the jerk
    /// cost four times larger.
    /// </summary>
    public float jerkSd = 0.5f;

    /// <summary>
    /// Lower bounds for the force-limit controls; the torso bound applies to control offset 1, the
    /// arm bound to offsets 2 and 3, and the leg bound to the rest.
    /// </summary>
    public float torsoMinFMax = 50.0f;
    public float legsMinFMax = 1.0f;
    public float armsMinFMax = 1.0f;

    public float controlMutationRelStdev = 0.25f;

    public int nSamples = 20;

    /// <summary>
    /// Scales the tanh-capped end-of-segment goal costs outside the terminal window; the value is
    /// squared before use, so 0.1 scales by 0.01.
    /// </summary>
    public double runningCostMultiplier = 0.1;
    public double runningCostCap = 40;
    public double resampleThreshold = 0.5;
    public double uniformBias = 0.9999;
    public float backPropagationKernelScale = 1.0f;
    public ControlTypes controlType = ControlTypes.Pose; //do NOT change during runtime; controls type of optimized command
    public float motorFmax = 100.0f;
    public bool useGaussianBackPropagation = true;

    //rig is public so that optimized control can be applied in other scripts (but not visible in gui)
    [HideInInspector]
    public Rig rig = new Rig(); //main skeletal rig for a humanoid character

    /// <summary>
    /// Multiplies the Velocity-mode pose prior spread for four parameters starting at the left
    /// upper arm's first angle.
    /// </summary>
    [HideInInspector]
    public float leftArmSdScale = 1.0f;

    public float torsoThicknessMul = 1.0f;

    /////
    //state

    public bool paused = true;
    /// <summary>
    /// Neither paused flag is read inside this class.
    /// </summary>
    public bool physicsPaused = true;

    /// <summary>
    /// SingleThread runs every rollout inline; DispatchFromFixedUpdate runs Optimize inside
    /// FixedUpdate but fans samples to workers; DispatchFromBackgroundThread starts Optimize on a
    /// new thread after each FixedUpdate and waits for it at the next one.
    /// </summary>
    public enum ThreadingMode
    {
        SingleThread,
        DispatchFromFixedUpdate,
        DispatchFromBackgroundThread
    }
    public ThreadingMode threadingMode;

    public MotionGoal2[] goals { get; protected set; }

    /// <summary>
    /// Sign per hand (left, right) for the wrist velocity forced during impacts.
    /// </summary>
    private float[] wristUpDirs = new float[] { 1, -1 };
    void Start ()
    {
        // Looked up before initialize because initialize seeds the pose prior from these goals
        // when either exists.
        balanceGoal = this.GetComponent<MG_BalanceInPose_s2015>();
        locomotionGoal = this.GetComponent<MG_ControlledLocomotion_s2015>();
        initialize();
    }

    /// <summary>
    /// Per-dimension bounds and prior spreads handed to the optimizer; recomputeSamplingParams
    /// rewrites them before every iteration.
    /// </summary>
    private PinnedArray<float> minValues;
    private PinnedArray<float> maxValues;
    private PinnedArray<float> controlPriorStd;
    private PinnedArray<float> controlMean;
    private PinnedArray<float> controlDiffPriorStd;
    private PinnedArray<float> controlDiffDiffPriorStd;
    private PinnedArray<float> stateKernelStd;

    private PinnedArray<float> storedInputs;
    private PinnedArray<float> storedOutputs;
    private Vector3[,,] debugPaths;

    /// <summary>
    /// Center and spread of the pose prior in optimized (possibly reduced) dimensions;
    /// runControlStep turns the center into a velocity prior for each segment.
    /// </summary>
    private float[] poseMean;
    private float[] poseStd;

    /// <summary>
    /// beforeEachStep is invoked before every physics step, in the master and in every rollout, so
    /// under worker threading it runs on worker threads; betweenFrames runs once per FixedUpdate.
    /// </summary>
    public delegate void MotionOptimizerDelegate();
    public MotionOptimizerDelegate betweenFrames;
    public MotionOptimizerDelegate beforeEachStep;

    private int nContexts;

    /// <summary>
    /// Per-rollout state: which sample and segment it is working on, its physics slot, its buffers
    /// and its jerk history.
    /// </summary>
    public class SimulationContext
    {
        public int threadIdx;
        public int sampleIdx;
        public int stepIdx;
        public float simulationTime;
        public Rig rig;
        public int physicsContext;

        public PinnedArray<float> control;
        public PinnedArray<float> fullDimControl;
        public PinnedArray<float> controlState;
        public PinnedArray<float> newControlState;

        public PinnedArray<float> perStepPriorMean;
        public PinnedArray<float> perStepPriorStd;

        public PinnedArray<float> tempPose;

        /// <summary>
        /// The last two sampled velocities of each jerk body, used for the second difference in the
        /// jerk cost; Optimize copies them from the parent sample at each step.
        /// </summary>
        public Vector3[] vel;
        public Vector3[] prevVel;

        public double previousCost;
        /// <summary>
        /// Sum of the largest transition variance reported by the goals in each segment of this
        /// rollout; divided by nControlSteps it becomes currentEffortLevel.
        /// </summary>
        public float varianceLevel;

        public Dictionary<string, object> cachedObjects=new Dictionary<string, object>();

        public SimulationContext(int nBones)
        {
            vel = new Vector3[nBones];
            prevVel = new Vector3[nBones];
        }
    }

    private MG_BalanceInPose_s2015 balanceGoal;
    private MG_ControlledLocomotion_s2015 locomotionGoal;

    private SimulationContext[] contexts;
    public SimulationContext masterContext;
    private double[] evaluatedFitnesses;

    private ManualResetEvent[] threadEvents;
    /// <summary>
    /// exp(-0.5 * best squared cost) from the last iteration.
    /// </summary>
    private double bestFitness;
    public double bestSqCost;
    public float[] currentState;

    private float[] minAngles;
    private float[] maxAngles;
    private float[] angleRanges;

    private int nControlSteps;
    /// <summary>
    /// Physics steps left until the master's next control change; it shortens the first planned
    /// segment so planned boundaries stay aligned with real frames.
    /// </summary>
    private int nFirstSegmentSteps;

    private int nStateDimensions;

    public double currentStateCost;
    public float currentEffortLevel;

    private WorkerThreadManager manager;


    private DimensionReduction dimred;
    private int nFullPoseParams;
    private int nPoseParams;
    private int nReducedPoseParams;
    private int nControlDimensions;

    private PinnedArray<int> motorJointIds;
    /// <summary>
    /// Built lazily on the first call to computeStateVector and reused afterwards.
    /// </summary>
    private List<int> stateVectorBoneIndices;

    public float jerkCost;


    public bool verifyDeterminism;

    private float simulationTime;

    public float smoothAmount;
    public double volumeExponent;

    /// <summary>
    /// The limit applies while simulationTime is below this end time, in both master and sampled
    /// control.
    /// </summary>
    private float fmaxLimitEndTime;
    private float tempFmaxLimit;

    private int[] handBodies;
    private Rig.BoneData[] handBoneData;

    /// <summary>
    /// Temporarily limits fmax to a given value. Useful for special cases, such as shield blocking.
    /// </summary>
    /// <param name="fmaxLimit"></param>
    /// <param name="time"></param>
    public void setTemporaryFmaxLimit(float fmaxLimit, float time)
    {
        // The window is measured in simulation time, which grows by one fixed step per
        // FixedUpdate; e.g. calling with (30, 0.5) at time 2.0 caps each force-limit control at 30
        // until 2.5.
        fmaxLimitEndTime = simulationTime + time;
        tempFmaxLimit = fmaxLimit;
    }


    public bool offline;


    /// <summary>
    /// Fills controlState with the 39-value layout: the first bone's up vector, then position and
    /// velocity for pelvis, left and right hand, left and right foot and neck, in that order.
    /// </summary>
    private void computeStateVector(SimulationContext c)
    {
        List<Rig.BoneData> b = c.rig.bones;

        
        if (stateVectorBoneIndices == null)
        {
            stateVectorBoneIndices = new List<int>();

            //get pelvis
            stateVectorBoneIndices.Add(rig.getBoneDataIdxForMecanimPart(HumanBodyBones.Hips));

            //hands
            stateVectorBoneIndices.Add(rig.getBoneDataIdxForMecanimPart(HumanBodyBones.LeftHand));
            stateVectorBoneIndices.Add(rig.getBoneDataIdxForMecanimPart(HumanBodyBones.RightHand));

            //feet
            stateVectorBoneIndices.Add(rig.getBoneDataIdxForMecanimPart(HumanBodyBones.LeftFoot));
            stateVectorBoneIndices.Add(rig.getBoneDataIdxForMecanimPart(HumanBodyBones.RightFoot));

            //neck
            stateVectorBoneIndices.Add(rig.getBoneDataIdxForMecanimPart(HumanBodyBones.Neck));
        }


        // The first bone's rotation gives the body's tilt; only its up axis is stored.
        Vector3 up = b[0].rb.rotation * Vector3.up;
        int idx = 0;

        //theta
        pushVector3ToFloatArray(ref idx, c.controlState.arr, up);

        // Each bone adds 6 values through pushVector3ToFloatArray, which advances idx by 3 per
        // vector.
        for (int i = 0; i < stateVectorBoneIndices.Count; i++)
        {
            
            pushVector3ToFloatArray(ref idx, c.controlState.arr, b[stateVectorBoneIndices[i]].rb.position);
            pushVector3ToFloatArray(ref idx, c.controlState.arr, b[stateVectorBoneIndices[i]].rb.velocity);
        }

    }
    /// <summary>
    /// Writes three floats at idx and leaves idx just past them.
    /// </summary>
    private void pushVector3ToFloatArray(ref int idx, float[] arr, Vector3 v)
    {
        arr[idx++] = v.x;
        arr[idx++] = v.y;
        arr[idx++] = v.z;
    }

    /// <summary>
    /// Applies one control vector to the rig in the currently selected physics context;
    /// nPhysicsStepsToNextControl is the remaining time, in steps, for Pose control to reach its
    /// target.
    /// </summary>
    private void applyControl(Rig rig, PinnedArray<float> control, int nPhysicsStepsToNextControl,float currTime)
    {
        if (controlType == ControlTypes.Velocity)
        {
                // The motor velocities are read from the start of the control; force limits start
                // at nFullPoseParams.
                UnityOde.setMotorVelocities(motorJointIds.arr.Length, (SWIGTYPE_p_int)motorJointIds, (SWIGTYPE_p_float)control);

                // While a temporary limit is active, every force-limit entry is lowered to it in
                // place, so the clamped values are also what stays in the caller's buffer.
                if (currTime < fmaxLimitEndTime)
                {
                    for (int i = nFullPoseParams; i < control.arr.Length; i++)
                    {
                        control[i] = Mathf.Min(control[i], tempFmaxLimit);
                    }
                }
            
                rig.setFMaxForEachCategorySimple(control.arr, nFullPoseParams);
        }
        else if (controlType == ControlTypes.Pose)
        {
                // Pose control drives motors toward the target over the remaining segment time and
                // then sets the force limits from the same tail.
                rig.driveMotorsToTarget(simulationTimeStep * nPhysicsStepsToNextControl, control.arr);
                //HACK
                rig.setFMaxForEachCategorySimple(control.arr, nFullPoseParams);
        }
        else
        {
            // Torque control passes the whole vector as joint torques.
            rig.setMotorTorques(control.arr);
        }

    }

    /// <summary>
    /// For each hand moving fast, casts a ray of length 1 along its velocity; on a hit the wrist's
    /// first angle is given a fixed spin and its other two angles are zeroed.
    /// </summary>
    private void overrideWristAnglesOnImpacts(float[] targetVelocities)
    {
        if (handBodies == null)
        {
            handBodies = new int[2] { rig.mecanimBoneToBoneData[HumanBodyBones.LeftHand].rb.BodyId,
                rig.mecanimBoneToBoneData[HumanBodyBones.RightHand].rb.BodyId};
            handBoneData = new Rig.BoneData[2] { rig.mecanimBoneToBoneData[HumanBodyBones.LeftHand],
                rig.mecanimBoneToBoneData[HumanBodyBones.RightHand]};
        }

        for (int i = 0; i < handBodies.Length; i++)
        {
            int bodyID = handBodies[i];
            Vector3 pos = UnityOde.odeBodyGetPosition(bodyID);
            Vector3 dir = UnityOde.odeBodyGetLinearVel(bodyID);
            // Squared speed above 2 means speed above about 1.41; slower hands are left unchanged.
            if (dir.sqrMagnitude > 2.0f)
            {
                dir.Normalize();
                Vector3 worldPos;
                float t;
                if (UnityOde.odeRaycastGeom(
                    pos.x, pos.y, pos.z,
                    dir.x, dir.y, dir.z,
                    1, out worldPos, out t,
                    0x0F000000u, 0xF0000000u))
                {
                    int firstWristIdx = handBoneData[i].firstAngleIndex;

                    // Left hand gets +360 and right hand -360 through wristUpDirs.
                    targetVelocities[firstWristIdx] = wristUpDirs[i] * 360.0f;
                    targetVelocities[firstWristIdx + 1] = 0;
                    targetVelocities[firstWristIdx + 2] = 0;

                }

            }



        }
    }

    /// <summary>
    /// Worker entry point; o is the first sample index, and the call processes nSamplesPerThread
    /// consecutive samples, each in its own physics context.
    /// </summary>
    private void runControlStep(object o)
    {
        int scIdx = (int)o;
        for (int scx = scIdx; scx < scIdx+nSamplesPerThread; scx++)
        {
            SimulationContext c = contexts[scx];

            int idx = c.sampleIdx; //sample index
            int si = c.stepIdx; //step index
            // The first segment may be shorter (nFirstSegmentSteps) so the plan lines up with how
            // many master steps remain before the next control change.
            int nSteps = (si == 0) ? nFirstSegmentSteps : nThreadSteps;

            
            // After selecting this sample's context, the parent sample's snapshot taken in
            // Optimize is restored, so the rollout continues from where the parent's previous
            // segment ended.
            UnityOde.setCurrentOdeContext(c.physicsContext);
            
            //HACK
            UnityOde.restoreOdeState(contexts[opt.getPreviousSampleIdx(idx)].physicsContext);
            if (controlType == ControlTypes.Velocity)
            {
                // posePriorStdev is rewritten by recomputeSamplingParams from the effort level
                // before each iteration.
                float hackSd = posePriorStdev;



                if (dimred == null)
                    rig.getCurrentSteppedPoseFromCharacter(ref c.perStepPriorMean.arr);
                else
                {
                    rig.getCurrentSteppedPoseFromCharacter(ref c.tempPose.arr);

                    dimred.fullToReduced(c.tempPose, c.perStepPriorMean);
                }
                float timeMul = nSteps * simulationTimeStep;

                for (int i = 0; i < nPoseParams; i++)
                {
                    // The prior mean is the velocity that reaches the pose prior center in this
                    // segment; e.g. a center of 0.5 and a current value of 0.2 over one 1/60 s
                    // step gives (0.5-0.2)*60 = 18.
                    c.perStepPriorMean[i] = (poseMean[i] - c.perStepPriorMean[i]) / timeMul;
                    c.perStepPriorStd[i] = angleRanges[i] * hackSd / timeMul;
                }

                int leftArmIdx = rig.mecanimBoneToBoneData[HumanBodyBones.LeftUpperArm].firstAngleIndex;
                for (int i = leftArmIdx; i < leftArmIdx+4; i++)
                {
                    c.perStepPriorStd[i]*=leftArmSdScale;
                }


                // Entries past the pose parameters are the force limits, with a zero-centered wide
                // prior.
                for (int i = angleRanges.Length; i < nControlDimensions; i++)
                {
                    c.perStepPriorMean[i] = 0;
                    c.perStepPriorStd[i] = motorFmax*4;

                }

                // With a reduction the optimizer works in reduced space; the result is expanded to
                // full joint velocities and the 4 force-limit values are copied after the full
                // pose part.
                if (dimred != null)
                {

                    opt.getControl(idx, c.control, c.perStepPriorMean, c.perStepPriorStd);
                    dimred.reducedDisplacementToFull(c.control, c.fullDimControl);


                    Array.ConstrainedCopy(c.control.arr, nReducedPoseParams, c.fullDimControl.arr, nFullPoseParams, nControlDimensions - nReducedPoseParams);
                }
                else
                {
                    opt.getControl(idx, c.fullDimControl, c.perStepPriorMean, c.perStepPriorStd);
                    Array.Copy(c.fullDimControl.arr, c.control.arr, nControlDimensions);
                }

            }
            else
            {
                // Other control types only use the plain control draw and pass no per-step prior.
                if (dimred != null)
                {
                    Debug.LogError("Not implemented!");
                }

                opt.getControl(idx, c.control);
            }
            
            //global hack to prevent wrists from rotating during impacts
            if (controlType == ControlTypes.Velocity)
            {
                // The wrist override and velocity clamping act in full space; mapping back to
                // reduced and out again keeps the stored control consistent with what is actually
                // applied.
                overrideWristAnglesOnImpacts(c.fullDimControl.arr);
                UnityOde.clampControlVelocitiesAtStops(motorJointIds.arr.Length, (SWIGTYPE_p_int)motorJointIds, (SWIGTYPE_p_float)c.fullDimControl);
                if (dimred != null)
                {
                    dimred.fullDisplacementToReduced(c.fullDimControl, c.control);
                    dimred.reducedDisplacementToFull(c.control, c.fullDimControl);
                }
                else
                {
                    Array.Copy(c.fullDimControl.arr, c.control.arr, nControlDimensions);
                }
            }

            // Root position before the segment is stored for drawing.
            debugPaths[si, idx, 0] = c.rig.bones[0].rb.position;

            double cost = 0;
            float optTransitionVariance = 0, varianceToAdd;
            // Each physics step gets the control, the callback, a physics step, the per-step goal
            // costs and the jerk cost; the time passed is the segment start plus the step offset.
            for (int i = 0; i < nSteps; i++)
            {
                applyControl(c.rig, c.fullDimControl, nSteps - i, simulationTime + simulationTimeStep * (si * nThreadSteps + i));
                if (beforeEachStep != null) beforeEachStep();

                //step physics sim
                UnityOde.stepOde(simulationTimeStep, false);

                //compute pose/task/effort costs
                for (int j = 0; j < goals.Length; j++)
                {
                    // Goals marked for every step add cost each step; the others are scored once
                    // at segment end below.
                    if (goals[j].mustUpdateForEveryStep)
                    {
                        cost += goals[j].computeFrameSquaredCost(c.rig, 
                                    simulationTimeStep * (si * nThreadSteps + i), out varianceToAdd);
                        optTransitionVariance = Mathf.Max(varianceToAdd, optTransitionVariance);
                    }
                }

                cost += updateVelocitiesAndComputeJerkCost(c);


            }

            debugPaths[si, idx, 1] = c.rig.bones[0].rb.position;

            //state update
            bool terminalCostFlag = (si + 1) * simulationTimeStep * nThreadSteps > planningHorizonSeconds - terminalCostDurationSeconds;
            // The terminal window holds segments ending after horizon minus terminal duration;
            // with the defaults 0.5 - 0.5 = 0, every segment is terminal.
            double tempCost = 0;
            for (int j = 0; j < goals.Length; j++)
            {
                if (!goals[j].mustUpdateForEveryStep)
                {
                        tempCost += goals[j].computeFrameSquaredCost(c.rig,
                                simulationTimeStep * (si * nThreadSteps + nSteps), out varianceToAdd);
                        optTransitionVariance = Mathf.Max(varianceToAdd, optTransitionVariance);
                }
            }

            if (!terminalCostFlag)
            {
                // Outside the terminal window the end-of-segment cost is softly capped; e.g. 40
                // becomes tanh(1)*40, about 30.5, then times 0.01 with the default multiplier.
                tempCost = System.Math.Tanh(tempCost / runningCostCap) * runningCostCap;

                tempCost *= runningCostMultiplier * runningCostMultiplier;
            }
            cost += tempCost;

            //HACK
            computeStateVector(c);
            // The state must be computed before reporting, because the optimizer receives
            // controlState as the outcome of this sample.
            if (controlType == ControlTypes.Velocity)
            {
                opt.updateResults(idx, c.control, c.controlState, cost, c.perStepPriorMean, c.perStepPriorStd);
            }
            else
            {

                opt.updateResults(idx, c.control, c.controlState, cost);
            }


            // The largest variance seen in this segment is added to the running effort sum
            // inherited from the parent.
            c.varianceLevel += optTransitionVariance;

            // Signals this sample's completion; Optimize waits on all events before ending the
            // planning step.
            threadEvents[idx].Set();
        }
    }
    /// <summary>
    /// Sums, over the six tracked bodies, the squared second difference of velocity (-v[t-2] +
    /// 2v[t-1] - v[t]), then shifts the history and normalizes by jerkSd squared times the body
    /// count.
    /// </summary>
    private float updateVelocitiesAndComputeJerkCost(SimulationContext c)
    {

        float cost = 0f;
        for (int ib = 0; ib < jerkComputeBodies.Length; ib++)
        {
            Vector3 v = jerkComputeBodies[ib].velocity;
            float sqJerk = (-c.prevVel[ib] + 2 * c.vel[ib] - v).sqrMagnitude;
            c.prevVel[ib] = c.vel[ib];
            c.vel[ib] = v;
            cost += sqJerk;
        }
        cost /= jerkSd * jerkSd * jerkComputeBodies.Length;
        return cost;
    }

    OdeBody[] jerkComputeBodies;

    public void WaitThreads()
    {
        //thread is started before the first frame.
        // so we need to cancel waiting for it
        if (useThreadPool && !firstFrame && threadingMode!=ThreadingMode.SingleThread)
        {
            WaitHandle.WaitAll(threadEvents);
        }
        // Skips the per-sample events on the first frame or in SingleThread mode because rollouts
        // then run inline; the final wait covers a background Optimize.
        optimizationDoneEvent.WaitOne();
    }
    /// <summary>
    /// Pressing S saves the master physics state to a file that stateFileName can later load.
    /// </summary>
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.S))
        {
            UnityOde.saveOdeStateToFile("physicsState.bin", masterContext.physicsContext);
            Debug.Log("state saved!");
        }

    }

    /// <summary>
    /// Runs one full planning iteration from the master's current state: it refreshes sampling
    /// parameters, then for each planning step prepares every sample from its parent, runs the
    /// rollouts and closes the step, and finally publishes the cost and effort level.
    /// </summary>
    private void Optimize()
    {
        recomputeSamplingParams();
            opt.setSamplingParams(controlPriorStd, controlDiffPriorStd, controlDiffDiffPriorStd, controlMutationRelStdev, null);
            opt.setParams(uniformBias, resampleThreshold, backPropagationKernelScale, smoothAmount, volumeExponent, useGaussianBackPropagation, 0.001f);

        UnityOde.setCurrentOdeContext(masterContext.physicsContext);
        computeStateVector(masterContext);

        // Online, one master step has passed since the last plan, so one fewer step remains in the
        // current segment.
        if (!offline) nFirstSegmentSteps--;


        // When the segment is used up a new one starts; e.g. with 3 steps per segment the first
        // segment length goes 3, 2, 1, 3 over four frames, and the new-segment flag tells the
        // optimizer the plan can shift by one segment.
        if (nFirstSegmentSteps <= 0) nFirstSegmentSteps = nThreadSteps;
        opt.startIteration((nFirstSegmentSteps == nThreadSteps) && !offline, masterContext.controlState);
        for (int i = 0; i < nControlSteps; i++)
        {
            for (int j = 0; j < threadEvents.Length; j++)
            {
                threadEvents[j].Reset();
            }
            opt.startPlanningStep(i);
            // The parents' jerk history and effort level as they were before this loop overwrites
            // them.
            Vector3[][] parentPrevVels = Array.ConvertAll(contexts, x => (Vector3[])x.prevVel.Clone());
            // Snapshots are taken before the loop because a context may be another sample's
            // parent; copying in place would overwrite a parent's history before its children read
            // it.
            Vector3[][] parentVels = Array.ConvertAll(contexts, x => (Vector3[])x.vel.Clone());
            float[] parentVarianceLevels = Array.ConvertAll(contexts, x => x.varianceLevel);
            for (int j = 0; j < nSamples; j++)
            {
                SimulationContext c = contexts[j];
                c.sampleIdx = j;
                c.stepIdx = i;
                // Step 0 starts every sample from the master state and jerk history with zero
                // accumulated variance.
                if (i == 0)
                {


                    UnityOde.saveOdeState(c.physicsContext, masterContext.physicsContext);

                    Array.Copy(masterContext.prevVel, c.prevVel, c.prevVel.Length);
                    Array.Copy(masterContext.vel, c.vel, c.prevVel.Length);
                    
                    c.varianceLevel = 0;
                }
                else
                {
                    // Later steps snapshot each context in its own slot; runControlStep then
                    // restores the parent's snapshot and the parent's jerk history and variance
                    // are copied here.
                    UnityOde.saveOdeState(c.physicsContext, c.physicsContext);
                    
                    int prev = opt.getPreviousSampleIdx(j);

                    c.varianceLevel = parentVarianceLevels[prev];
                    Array.Copy(parentPrevVels[prev], c.prevVel, c.prevVel.Length);
                    Array.Copy(parentVels[prev], c.vel, c.prevVel.Length);
                    
                    
                }
            }
            

            for (int j = 0; j < nSamples; j += nSamplesPerThread)
            {

                // On the first frame rollouts run inline, matching WaitThreads, which does not
                // wait then.
                if (threadingMode == ThreadingMode.SingleThread || firstFrame)
                {

                    runControlStep(j);
                }
                else
                {
                    if (useThreadPool)
                        ThreadPool.QueueUserWorkItem(new WaitCallback(runControlStep), j);
                    else
                        manager.submit(new WaitCallback(runControlStep), j, -1);
                }
            }

            // Every sample must finish before endPlanningStep reads their results.
            if (!firstFrame && threadingMode != ThreadingMode.SingleThread)
            {
                if (useThreadPool)
                    WaitHandle.WaitAll(threadEvents);
                else
                    manager.waitAll();

            }


            opt.endPlanningStep(i);
        }
        opt.endIteration();

        // e.g. a squared cost of 2 gives exp(-1), about 0.37.
        bestFitness = Math.Exp(-0.5 * opt.getSquaredCost());
        bestSqCost = opt.getSquaredCost() / nControlSteps;

        int bestIdx = opt.getBestSampleLastIdx();
        // The best sample's accumulated variance per segment feeds the next
        // recomputeSamplingParams through currentEffortLevel.
        currentEffortLevel = contexts[bestIdx].varianceLevel / ((float)nControlSteps);

        // Releases FixedUpdate when this iteration ran on the background thread.
        optimizationDoneEvent.Set();
    }


    private bool firstFrame=true;
    /// <summary>
    /// Gets a plan (by running Optimize or waiting for the background one), applies the best first
    /// control to the master, steps it and records state, cost and jerk, draws the sampled paths,
    /// updates goal targets and, in background mode, starts the next Optimize.
    /// </summary>
    void FixedUpdate()
    {
        // The first frame always optimizes inline; in background mode later frames reuse the plan
        // started at the end of the previous frame.
        if (firstFrame || threadingMode != ThreadingMode.DispatchFromBackgroundThread)
        {
            UnityOde.restoreOdeState(masterContext.physicsContext);
            Optimize();
            
        }
        else
        {
            optimizationDoneEvent.WaitOne();
        }

        UnityOde.setCurrentOdeContext(masterContext.physicsContext);
        // Offline, the master is not stepped and keeps its state.
        if (!offline)
        {
            UnityOde.restoreOdeState(masterContext.physicsContext);



            // The best control for segment 0 is expanded to full dimensions in the same way as in
            // runControlStep.
            if (dimred != null)
            {
                opt.getBestControl(0, masterContext.control);
                dimred.reducedDisplacementToFull(masterContext.control, masterContext.fullDimControl);

                Array.ConstrainedCopy(masterContext.control.arr, nReducedPoseParams, masterContext.fullDimControl.arr, nFullPoseParams, nControlDimensions - nReducedPoseParams);
            }
            else
            {
                opt.getBestControl(0, masterContext.fullDimControl);
            }

            // The master step passes the remaining steps in the current segment, matching the
            // sampled first segment.
            applyControl(masterContext.rig, masterContext.fullDimControl, nFirstSegmentSteps,simulationTime);
            if (beforeEachStep!=null) beforeEachStep();
            UnityOde.stepOde(simulationTimeStep, true);

            // The saved master state is where the next Optimize starts.
            UnityOde.saveOdeState(masterContext.physicsContext);

            currentStateCost = 0;
            // The extra true argument distinguishes this master-state evaluation from the rollout
            // calls; the variance output is not used here.
            for (int i = 0; i < goals.Length; i++)
            {
                float varianceLevel;
                    currentStateCost += goals[i].computeFrameSquaredCost(masterContext.rig, 0, out varianceLevel, true);
            }

            //HACK
            computeStateVector(masterContext);
            Array.Copy(masterContext.controlState.arr, currentState, nStateDimensions);



            jerkCost = updateVelocitiesAndComputeJerkCost(masterContext);

        }
        // Sample 0 is drawn green, sample 1 yellow when Gaussian back propagation is on, and all
        // others gray.
        for (int i = 0; i < nControlSteps; i++)
        {
            for (int j = 0; j < nSamples; j++)
            {
                if (j == 0)
                    Debug.DrawLine(debugPaths[i, j, 0], debugPaths[i, j, 1], UnityEngine.Color.green);
                else if (j == 1 && useGaussianBackPropagation)
                    Debug.DrawLine(debugPaths[i, j, 0], debugPaths[i, j, 1], UnityEngine.Color.yellow);
                else
                    Debug.DrawLine(debugPaths[i, j, 0], debugPaths[i, j, 1], UnityEngine.Color.gray);
            }

        }

        foreach (MotionGoal2 g in goals)
        {
            g.updateTargets(rig);
        }

            if (betweenFrames != null)
            {
                betweenFrames();
            }
        // Advanced only here, so temporary force limits and rollout times both count in fixed
        // steps.
        simulationTime += simulationTimeStep;
        // The background thread starts after the master state is saved, so it plans from the state
        // just reached while Unity renders.
        if (threadingMode == ThreadingMode.DispatchFromBackgroundThread)
        {
            optimizationDoneEvent.Reset();
            Thread t = new Thread(Optimize);
            t.Start();
        }
        firstFrame = false;
    }

    /// <summary>
    /// Recomputes bounds and prior spreads from the last effort level before each iteration and
    /// before opt.init.
    /// </summary>
    private void recomputeSamplingParams()
    {
        // Effort is clamped to 0..1 and used as the blend between low- and high-effort settings.
        float leveler = Mathf.Clamp01(currentEffortLevel);

        if (controlType == ControlTypes.Pose)
        {
            Debug.LogError("Not implemented!");
        }
        else if (controlType == ControlTypes.Velocity)
        {
            // e.g. an effort of 0.5 gives 0.575, 1.75, 1, 10 from the default low and high values.
            Vector4 sds = Vector4.Lerp(lowEffortSds, highEffortSds, leveler);
            
            // A 0.001 floor keeps every spread positive even if a setting is zero.
            sds.x = Mathf.Max(0.001f, sds.x);
            sds.y = Mathf.Max(0.001f, sds.y);
            sds.z = Mathf.Max(0.001f, sds.z);
            sds.w = Mathf.Max(0.001f, sds.w);
            posePriorStdev = sds.x;

            
                for (int i = 0; i < angleRanges.Length; i++)
                {
                    controlMean[i] = 0;
                    minValues[i] = -360;
                    maxValues[i] = 360;
                    controlPriorStd[i] = sds.y * angleRanges[i];
                    controlDiffPriorStd[i] = sds.z * angleRanges[i];
                    controlDiffDiffPriorStd[i] = sds.w * angleRanges[i];
                }
            
        }
        else
        {
            Debug.LogError("Not implemented!");
        }

        Vector3 fMaxes = Vector3.Lerp(lowEffortFMax, highEffortFMax, leveler);
        
        // Offset 0 is legs, 1 is torso, 2 and 3 are arms; e.g. torso with the defaults and effort
        // 0 gets bounds 50..100, a prior spread of 100*10 = 1000 and a first-difference spread of
        // 50*0.1 = 5.
        for (int i = nPoseParams; i < nControlDimensions; i++)
        {
            maxValues[i] = motorFmax;

            if (i - nPoseParams == 1) minValues[i] = torsoMinFMax;
            else if (i - nPoseParams == 2 || i - nPoseParams == 3) minValues[i] = armsMinFMax;
            else minValues[i] = legsMinFMax;

            controlPriorStd[i] = motorFmax * fMaxes.x;

            float a = (maxValues[i] - minValues[i]);
            controlDiffPriorStd[i] = a * fMaxes.y;
            controlDiffDiffPriorStd[i] = a * fMaxes.z;
            controlMean[i] = 0;
        }



        // Every state dimension gets the same kernel width.
        for (int i = 0; i < nStateDimensions; i++)
        {
            stateKernelStd[i] = 0.5f;
        }

    }

    /// <summary>
    /// Waits for any background Optimize and any running rollouts before shutting down physics, so
    /// no rollout steps a context after it is released.
    /// </summary>
    void OnApplicationQuit()
    {
        optimizationDoneEvent.WaitOne();
        if (useThreadPool)
            WaitHandle.WaitAll(threadEvents);
        else manager.waitAll();
        UnityOde.uninitOde();

        opt = null;
        GC.Collect();
    }

    NestedControlSMC opt;
}
