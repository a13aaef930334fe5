/*
 * Defines the base MonoBehaviour for goals that score a simulated motion of an ODE-driven Rig.
 * ResultFrame captures one time step. readFrom fills per-node body state and accumulated forces
 * through UnityOde, readGlobalState fills motor angles, force limits and contacts, and copyFrom
 * copies a frame into reusable buffers. updateOutputs and the other virtuals do nothing in this
 * class. The output helpers expect initOutputPushing, then pushes into outputVariables, then
 * testPushedOutputsCount, then one of the two exponential fitness functions. displayErrorsPhase1
 * compares against the error displayErrorsPhase2 stored on its previous run, so the phases run in
 * that order.
 */
using RennoVex;
using System;

using System.Linq;

public class MotionGoal : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Snapshot of the simulation at one moment; time is set by callers, not by the read methods
    /// here.
    /// </summary>
    public class ResultFrame
    {
        public UnityEngine.Quaternion[] rotations;
        public UnityEngine.Vector3[] positions;

        public UnityEngine.Vector3[] velocities;
        public UnityEngine.Vector3[] angularVelocities;

        public UnityEngine.Vector3[] forces;
        public UnityEngine.Vector3[] torques;
        public OdeBody[] odeBodies;
        public float[] fmax;
        public float[] fmaxPerCategory;
        public float[] masses;

        public float time;
        public int nNodes;

        /// <summary>
        /// Null for a node with no joint; left unchanged when readFrom is told not to read anchors.
        /// </summary>
        public UnityEngine.Vector3?[] jointAnchors;

        public struct Contact
        {
            public int bodyId1, bodyId2;
            public UnityEngine.Vector3 pos, normal, vel;
        }

        public float[] motorAngles;
        public Contact[] contacts;

        public float[] boneFitnesses;

        /// <summary>
        /// Per-node arrays get nNodes entries, fmaxPerCategory four and motorAngles nMotorAngles.
        /// contacts stays null, so readGlobalState must run before this frame is the source of
        /// copyFrom.
        /// </summary>
        public ResultFrame(int nNodes, int nMotorAngles)
        {
            this.nNodes = nNodes;
            this.time = 0f;
            rotations = new UnityEngine.Quaternion[nNodes];
            positions = new UnityEngine.Vector3[nNodes];
            velocities = new UnityEngine.Vector3[nNodes];
            angularVelocities = new UnityEngine.Vector3[nNodes];
            forces = new UnityEngine.Vector3[nNodes];
            torques = new UnityEngine.Vector3[nNodes];
            angularVelocities = new UnityEngine.Vector3[nNodes];
            odeBodies = new OdeBody[nNodes];

            fmax = new float[nNodes];
            fmaxPerCategory = new float[4];
            masses = new float[nNodes];

            jointAnchors = new UnityEngine.Vector3?[nNodes];

            motorAngles = new float[nMotorAngles];

            boneFitnesses = new float[nNodes];
        }

        public void readGlobalState(Rig rig)
        {
            rig.getCurrentSteppedPoseFromCharacter(ref motorAngles);
            rig.getCurrentFMaxForEachCategory(ref fmaxPerCategory, 0);

            // contacts is reallocated on every call to the current contact count, so its length
            // can differ between frames.
            int nContacts = UnityOde.odeGetContactCount();
            contacts = new Contact[nContacts];
            for (int j = 0; j < nContacts; j++)
            {
                contacts[j] = new Contact();
                // Contact is a struct, so the out arguments write straight into the array element.
                UnityOde.odeGetContactInfo(j, out contacts[j].bodyId1, out contacts[j].bodyId2, out contacts[j].pos, out contacts[j].normal, out contacts[j].vel);
            }
        }

        /// <summary>
        /// Fills only slot nodeIndex, so callers loop over the bones; pose, velocities and
        /// accumulators are read from ODE by body id.
        /// </summary>
        public void readFrom(Rig.BoneData boneData, int nodeIndex, bool readJointAnchors)
        {
            OdeBody odeBody = boneData.rb;
            int odeId = odeBody.BodyId;
            positions[nodeIndex] = UnityOde.odeBodyGetPosition(odeId);
            rotations[nodeIndex] = UnityOde.odeBodyGetQuaternion(odeId);
            velocities[nodeIndex] = UnityOde.odeBodyGetLinearVel(odeId);
            angularVelocities[nodeIndex] = UnityOde.odeBodyGetAngularVel(odeId);

            UnityOde.odeBodyGetAccumulatedForce(odeId, (int)UnityOde.odeAccumulate.k_ACC_USER, out forces[nodeIndex]);
            UnityEngine.Vector3 gravityForce = new UnityEngine.Vector3(0.0f, 0.0f, 0.0f);
            UnityOde.odeBodyGetAccumulatedForce(odeId, (int)UnityOde.odeAccumulate.k_ACC_GRAVITY, out gravityForce);//hack: assumes getBodyForce gives the total forces
            // The stored force is the user accumulator plus the gravity accumulator; torques below
            // are built the same way, reusing gravityForce as scratch.
            forces[nodeIndex] += gravityForce;

            UnityOde.odeBodyGetAccumulatedTorque(odeId, (int)UnityOde.odeAccumulate.k_ACC_USER, out torques[nodeIndex]);
            UnityOde.odeBodyGetAccumulatedTorque(odeId, (int)UnityOde.odeAccumulate.k_ACC_GRAVITY, out gravityForce);
            torques[nodeIndex] += gravityForce;//hack: assumes getBodyTorqueGravity gives the total torques

            masses[nodeIndex] = UnityOde.odeBodyGetMass(odeId);
            odeBodies[nodeIndex] = odeBody;

            // A bone with neither hinge nor amotor keeps the fmax it held before, which is zero
            // for a new frame.
            if (boneData.hinge != null)
            {
                fmax[nodeIndex] = boneData.hinge.fmax;
            }
            else if (boneData.amotor != null)
            {
                fmax[nodeIndex] = boneData.amotor.fmax;
            }

            if (readJointAnchors)
            {
                if (boneData.joint == null)
                {
                    jointAnchors[nodeIndex] = null;
                }
                else
                {
                    var anchor = boneData.joint.getAnchor() ;
                    jointAnchors[nodeIndex] = anchor;
                }
            }
            
            boneFitnesses[nodeIndex] = 0.0f;// needs to be computed elsewhere
        }

        /// <summary>
        /// Destination arrays are reused when their lengths match and replaced otherwise, so a
        /// frame can be recycled without reallocating. Every array of from must be non-null,
        /// contacts included.
        /// </summary>
        public void copyFrom(MotionGoal.ResultFrame from)
        {
            nNodes = from.nNodes;
            time = from.time;

            //rotations    clone                                          
            if (this.rotations == null || this.rotations.Length != from.rotations.Length)
            {
                this.rotations = new UnityEngine.Quaternion[from.rotations.Length];
            }
            for (int i = 0; i != from.rotations.Length; ++i)
            {
                var q = from.rotations[i];
                this.rotations[i] = new UnityEngine.Quaternion(q.x,q.y,q.z,q.w);
            }

            //positions    clone                                     
            if (this.positions == null || this.positions.Length != from.positions.Length)
            {
                this.positions = new UnityEngine.Vector3[from.positions.Length];
            }
            for (int i = 0; i != from.positions.Length; ++i)
            {
                var v = from.positions[i];
                this.positions[i] = new UnityEngine.Vector3(v.x,v.y,v.z);
            }

            //velocities    clone                                          
            if (this.velocities == null || this.velocities.Length != from.velocities.Length)
            {
                this.velocities = new UnityEngine.Vector3[from.velocities.Length];
            }
            for (int i = 0; i != from.velocities.Length; ++i)
            {
                var v = from.velocities[i];
                this.velocities[i] = new UnityEngine.Vector3(v.x,v.y,v.z);
            }

            //angularVelocities    clone                                          
            if (this.angularVelocities == null || this.angularVelocities.Length != from.angularVelocities.Length)
            {
                this.angularVelocities = new UnityEngine.Vector3[from.angularVelocities.Length];
            }
            for (int i = 0; i != from.angularVelocities.Length; ++i)
            {
                var v = from.angularVelocities[i];
                this.angularVelocities[i] = new UnityEngine.Vector3(v.x,v.y,v.z);
            }

            //odeBodies   clone                                          
            if (this.odeBodies == null || this.odeBodies.Length != from.odeBodies.Length)
            {
                this.odeBodies = new OdeBody[from.odeBodies.Length];
            }
            Array.Copy(from.odeBodies, this.odeBodies, from.odeBodies.Length);

            //masses clone                                     
            if (this.masses == null || this.masses.Length != from.masses.Length)
            {
                this.masses = new float[from.masses.Length];
            }
            Array.Copy(from.masses, this.masses, from.masses.Length);

            //fmax clone                                          
            if (this.fmax == null || this.fmax.Length != from.fmax.Length)
            {
                this.fmax = new float[from.fmax.Length];
            }
            Array.Copy(from.fmax, this.fmax, from.fmax.Length);

            //fmaxPerCategory clone                                          
            if (this.fmaxPerCategory == null || this.fmaxPerCategory.Length != from.fmaxPerCategory.Length)
            {
                this.fmaxPerCategory = new float[from.fmaxPerCategory.Length];
            }
            Array.Copy(from.fmaxPerCategory, this.fmaxPerCategory, from.fmaxPerCategory.Length);

            //forces    clone                                     
            if (this.forces == null || this.forces.Length != from.forces.Length)
            {
                this.forces = new UnityEngine.Vector3[from.forces.Length];
            }
            Array.Copy(from.forces, this.forces, from.forces.Length);

            //torques    clone                                     
            if (this.torques == null || this.torques.Length != from.torques.Length)
            {
                this.torques = new UnityEngine.Vector3[from.torques.Length];
            }
            Array.Copy(from.torques, this.torques, from.torques.Length);

            
            //jointAnchors   clone                                          
            if (this.jointAnchors == null || this.jointAnchors.Length != from.jointAnchors.Length)
            {
                this.jointAnchors = new UnityEngine.Vector3?[from.jointAnchors.Length];
            }
            for (int i = 0; i != from.jointAnchors.Length; ++i)
            {
                var v = from.jointAnchors[i];
                if (v == null)
                {
                    this.jointAnchors[i] = null;
                }
                else
                {
                    var v2 = v.Value;
                    this.jointAnchors[i] = new UnityEngine.Vector3(v2.x,v2.y,v2.z);
                }
            }

            //motorAngles clone                                     
            if (this.motorAngles == null || this.motorAngles.Length != from.motorAngles.Length)
            {
                this.motorAngles = new float[from.motorAngles.Length];
            }
            Array.Copy(from.motorAngles, this.motorAngles, from.motorAngles.Length);

            //contacts    clone                                     
            if (this.contacts == null || this.contacts.Length != from.contacts.Length)
            {
                this.contacts = new Contact[from.contacts.Length];
            }
            Array.Copy(from.contacts, this.contacts, from.contacts.Length);

            //boneFitnesses clone                                   
            if (this.boneFitnesses == null || this.boneFitnesses.Length != from.boneFitnesses.Length)
            {
                this.boneFitnesses = new float[from.boneFitnesses.Length];
            }
            Array.Copy(from.boneFitnesses, this.boneFitnesses, from.boneFitnesses.Length);
        }

        /// <summary>
        /// Mass-weighted mean velocity sum(m_i v_i) / sum(m_i), using each body's own mass rather
        /// than the masses array. Example: masses 1 and 3 with velocities (2,0,0) and (0,0,0) give
        /// (2,0,0) / 4 = (0.5,0,0).
        /// </summary>
        public UnityEngine.Vector3 getCOMVelocity()
        {
            //calculate com velocity q_0
            float totalMass = 0;
            var comVelocity = UnityEngine.Vector3.zero;
            for (int i = 0; i != odeBodies.Length; ++i)
            {
                var b = odeBodies[i];
                totalMass += b.mass;
                comVelocity += b.mass * velocities[i];
            }
            comVelocity *= 1.0f / totalMass;
            return comVelocity;
        }

        /// <summary>
        /// Converts the chest body's physics-space orientation to Unity's convention and returns
        /// its Euler yaw, which Unity reports in degrees from 0 up to 360.
        /// </summary>
        public float findHorizontalAngle(int chestIndex)
        {
            UnityEngine.Quaternion chestOrientation = rotations[chestIndex];
            return odeBodies[chestIndex].physicsToUnityRotation(chestOrientation).eulerAngles.y;
        }
    }

    //----     statics       -------------

    // See how close the given value is to a "good" value within a level of tolerance.

    //  If,    |value|  < goodDistance,   then the value is rewarded (multiplied by goodMul).
    // If goodDistance <= |value| < maxDistance, then the value is returned unchanged.
    // If maxDistance <= |value|, then the value is penalized (badMul * value).
    public static float evaluateGoodEnough(float value, float goodDistance, float goodMul, float maxDistance, float badMul)
    {
        // The sign is kept because value, not its magnitude, is scaled. Example with goodDistance
        // 0.1, goodMul 0.5, maxDistance 1, badMul 2: -0.05 gives -0.025, 0.5 stays 0.5, and -2
        // gives -4. A magnitude exactly equal to goodDistance or maxDistance falls into the next
        // band up.
        float distanceFromGoodValue = UnityEngine.Mathf.Abs(value);

        if (distanceFromGoodValue < goodDistance)
        {
            return goodMul * value;
        }
        else if (distanceFromGoodValue < maxDistance)
        {
            return value;
        }
        else
        {
            return badMul * value;
        }
    }

    //---------------------------------
    // Public attributes

    [UnityEngine.HideInInspector]
    public float fitnessMultiplier = 1.0f;

    /// <summary>
    /// Number of entries computeDefaultGaussianFitness compares; targets, targetStdevs and
    /// outputVariables each need at least this many.
    /// </summary>
    [UnityEngine.HideInInspector]
    public int nTargets;

    [UnityEngine.HideInInspector]
    public float[] targets;

    [UnityEngine.HideInInspector]
    public UnityEngine.Color visualizationColor = UnityEngine.Color.white;

    [UnityEngine.HideInInspector]
    public bool visualizationZTest = true;

    [UnityEngine.HideInInspector]
    public float[] targetStdevs;

    /// <summary>
    /// Filled through pushOutputFloat; its length is the count testPushedOutputsCount expects.
    /// </summary>
    [UnityEngine.HideInInspector]
    public float[] outputVariables;

    /// <summary>
    /// Both error display phases switch this off while they run and restore it afterwards.
    /// </summary>
    public bool visualize = false;

    [UnityEngine.HideInInspector]
    public float errorDisplay = 0.0f;

    /// <summary>
    /// Error stored by displayErrorsPhase2; zero means no baseline yet, which disables the
    /// consistency check in phase 1.
    /// </summary>
    [UnityEngine.HideInInspector]
    public float previousBestError = 0.0f;

    [UnityEngine.HideInInspector]
    public float errorDisplayStdev = 0.0f;

    /// <summary>
    /// Scales every target standard deviation in the Gaussian fitness; a value of 2 means a
    /// residual counts as half as many deviations.
    /// </summary>
    [UnityEngine.HideInInspector]
    public float stdMultiplier = 1.0f;

    // If set to true at some point, the error visualizations were inconsistent with some previous results.
    [UnityEngine.HideInInspector]
    public bool detectedInconsistency = false;

    /// <summary>
    /// Set from enabled in Start.
    /// </summary>
    [UnityEngine.HideInInspector]
    public bool active = true;

    // Fitness function without the bias and multiplier.
    [UnityEngine.HideInInspector]
    public double fitness;

    // The fitness after which there is little room for improvement.
    public double bestFitness;

    // Constant value added to the fitness.
    [UnityEngine.HideInInspector]
    public double fitnessBias;

    //---------------------------------
    // Protected attributes

    protected ErrorDisplayMode errorDisplayMode;

    [UnityEngine.HideInInspector]
    public float timeStep;

    [UnityEngine.HideInInspector]
    public bool debug = false;

    //---------------------------------

    public virtual void updateOutputs(Rig rig, MotionGoal.ResultFrame[] frames, int nFrames)
    {
    }

    // Calculates the whole simulation fitness from the times series of the goal values (frames).
    // Doesn't update any attributes of this goal, but instead returns only the fitness.
    //
    // If you update the description here, be sure to update it on MotionGoals.cs as well!
    public virtual float calculateFitnessThreadSafe(Rig rig, MotionGoal.ResultFrame[] frames, int nFrames)
    {
        // The base class returns -1 without reading its arguments.
        return -1.0f;
    }

    /// <summary>
    /// No-op in the base class.
    /// </summary>
    public virtual void updateTargets(Rig rig)
    {
    }

    // Uses the pruned best frames to display the errors corresponding to the output variables.
    // Can set `detectedInconsistency` to `true`.
    public virtual void displayErrorsPhase1(Rig rig, MotionGoal.ResultFrame[] prunedBestFrames, int nPrunedBestFrames)
    {
        // Runs updateOutputs with visualization off, then restores the flag; errorDisplayMode is
        // set first so an override can read which frame set it receives.
        bool vis = visualize; visualize = false;
        errorDisplayMode = ErrorDisplayMode.PRUNED_BEST;
        updateOutputs(rig, prunedBestFrames, nPrunedBestFrames);
        // Flags a difference over 1e-6 between the pruned best error and the baseline from the
        // last phase 2; e.g. 0.5 against 0.5000021 is flagged. Skipped while no baseline exists.
        if (previousBestError != 0.0f && Math.Abs(errorDisplay - previousBestError) > 1e-6)
            detectedInconsistency = true;
        visualize = vis;
    }

    // Uses the current best frames to display the errors corresponding to the output variables.
    public virtual void displayErrorsPhase2(Rig rig, MotionGoal.ResultFrame[] bestFrames, int nBestFrames)
    {
        bool vis = visualize; visualize = false;
        // Stores this run's error and fitness as the baseline for the next phase 1, then clears
        // the display mode.
        errorDisplayMode = ErrorDisplayMode.CURRENT_BEST;
        updateOutputs(rig, bestFrames, nBestFrames);
        errorDisplayMode = ErrorDisplayMode.NONE;
        previousBestError = errorDisplay;
        bestFitness = fitness;
        visualize = vis;
    }

    /// <summary>
    /// No-op in the base class.
    /// </summary>
    virtual public void Init(RennoVex.Rig rig)
    {
    }

    void Start()
    {
        // Reflects the component's enabled state at startup only.
        active = enabled;
    }

    virtual public double computeFrameSquaredCost(Rig rig, float timeSeconds, bool outputDebug = false)
    {
        // The base version logs an error and returns zero cost.
        UnityEngine.Debug.LogError("computeFrameSquaredCost not implemented");
        return 0;
    }

    /// <summary>
    /// Write cursor into outputVariables, advanced by each push.
    /// </summary>
    int outputPushIdx;

    protected void initOutputPushing()
    {
        // Call before pushing: resets the cursor and zeroes stale outputs.
        outputPushIdx = 0;
        for (int i = 0; i < outputVariables.Length; i++)
        {
            outputVariables[i] = 0.0f;
        }
    }

    protected void pushOutputVector3(UnityEngine.Vector3 v)
    {
        pushOutputFloat(v.x);
        pushOutputFloat(v.y);
        pushOutputFloat(v.z);
    }

    protected void pushOutputFloat(float v)
    {
        // Pushing more values than outputVariables holds throws IndexOutOfRangeException.
        outputVariables[outputPushIdx++] = v;
    }

    protected void testPushedOutputsCount()
    {
        // Only logs on a mismatch; fitness can still be computed afterwards.
        if (outputPushIdx != outputVariables.Length)
        {
            UnityEngine.Debug.LogError("Pushed outputs and predefined nTargets don't match!");
        }
    }

    /// <summary>
    /// fitness = exp(-0.5 * sum((target - output)^2 / (stdev*stdMultiplier)^2)), between 0 and 1,
    /// and 1 when every residual is zero. Example: residual 2, stdev 1, stdMultiplier 2 gives 4/4 =
    /// 1, so fitness is exp(-0.5), about 0.607. A zero stdev with a nonzero residual makes that
    /// term infinite and fitness 0.
    /// </summary>
    protected void computeDefaultGaussianFitness()
    {
        float residualSquaredSum = 0.0f;
        for (int i = 0; i < nTargets; i++)
        {
            float residual = targets[i] - outputVariables[i];
            float stdev = targetStdevs[i] * stdMultiplier;
            residualSquaredSum += (residual * residual) / (stdev * stdev);
        }
        fitness = Math.Exp(-0.5f * residualSquaredSum);
    }

    /// <summary>
    /// Treats outputVariables as already scaled residuals and sums squares over all of them, not
    /// just nTargets, accumulating in double. Example: outputs 1 and -1 sum to 2, giving fitness
    /// exp(-1), about 0.368.
    /// </summary>
    protected void computeFitnessFromResiduals()
    {
        double residualSquaredSum = 0.0f;
        for (int i = 0; i < outputVariables.Length; i++)
        {
            residualSquaredSum += outputVariables[i] * outputVariables[i];
        }
        fitness = Math.Exp(-0.5f * residualSquaredSum);
    }
}
