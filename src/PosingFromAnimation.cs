/*
 * Prepares a character to start or end at a chosen normalized time in a clip: it freezes the
 * animator at that time, plays both rigs to normalized 0.2 to record a speed reference pose, and
 * then returns the character to the chosen pose. Update runs the stages set by the flags, one per
 * frame, and each stage waits for the animator to report the expected time. For times of 0.5 or
 * more, an extra stage first poses the clip end and shifts the transform by the root offset. When
 * the last stage passes, ready is set and StartingCalculationsDone fires. After that,
 * applyVelocities can turn the reference into velocities, and TransitionPoint wraps one Animator
 * so it can be played or frozen at normalized times.
 */
using UnityEngine;
using System.Collections.Generic;
using RennoVex;

public class PosingFromAnimation : MonoBehaviour
{
   
    // Time between current and target values for calculating speed, relative to film duration
    const float targetSpeedCalculationDeltaRelTime = 0.2f; //normalized time

    /// <summary>
    /// Seconds of clip between the pose and the speed reference, taken as state normalizedTime ×
    /// length when the animator reaches 0.2; a 2 s clip gives 0.4. It stays zero until then.
    /// </summary>
    float speedCalculationDeltaS; //in seconds                                          
    public event PosingFromAnimationListener StartingCalculationsDone;
    public AnimationClip clip;
    public float normalizedTime;
    public Transform speedPosingRig;
    public Rig physicsRig;

    [HideInInspector]
    public Vector3 physicsRigTranslation;
    [HideInInspector]
    public Poser poser;
    [HideInInspector]
    public TransitionPoint transitionPoint;
    [HideInInspector]
    public TransitionPoint speedPosingTransitionPoint;
    [HideInInspector]
    public Vector3 posingTransformPosition;
    [HideInInspector]
    public Vector3 posingAnimatorRoot;
    [HideInInspector]
    public Vector3 startingPointTransformPosition;
    [HideInInspector]
    public Vector3 startingPointAnimatorRoot;
    /// <summary>
    /// Stage flags read by Update. Its else-if chain runs only the first flag that is set each
    /// frame, and resetingPosingPos is checked first.
    /// </summary>
    bool findingPosingPos = false;
    bool findingVelocities = false;
    bool findingStartPoint = false;
    bool resetingPosingPos = false;
    [HideInInspector]
    public bool ready = false;

    Pose speedReferencePose;

    public Pose displayReferencePose;
    
    Vector3 animatorRoot {
        get {
            return transitionPoint.animator.pivotPosition;
        }
    }

    /// <summary>
    /// Root displacement since the posing stage captured posingAnimatorRoot; it is zero right after
    /// that capture.
    /// </summary>
    public Vector3 translationFromPosingPosition {
        get {
            return animatorRoot - posingAnimatorRoot;
        }
    }

    /// <summary>
    /// Starts the sequence; until this is called no stage flag is set and Update does nothing.
    /// poser, physicsRig and speedPosingRig must also be assigned, because later stages use them.
    /// </summary>
    public void init()
    {
        posingTransformPosition = transform.position;
        transitionPoint = TransitionPoint.getForCharacter(transform, clip, normalizedTime);
        // A time above 0.5 is frozen at normalizedTime − 1, so 0.8 shows at −0.2; any other time
        // is frozen at the time itself.
        if (normalizedTime > 0.5f)
            transitionPoint.apply(-1f);
        else
            transitionPoint.apply(0f);
        findingPosingPos = true;
        speedPosingRig.position = transform.position;
        speedPosingTransitionPoint = TransitionPoint.getForCharacter(speedPosingRig, clip, normalizedTime);
    }

    /// <summary>
    /// Resets the physics rig, so that it is at the position used for starting the clip.
    /// </summary>
    public void resetToStartingPoint()
    {
        transform.position = posingTransformPosition;
        transitionPoint.apply(0f);
    }

    /// <summary>
    /// Last stage: moves the character back to the posing position and time, and Update then waits
    /// for the animator to report that exact time.
    /// </summary>
    void onReady()
    {
        resetingPosingPos = true;
        resetToStartingPoint();
    }

    void Update()
    {
        if (resetingPosingPos)
        {
            // Exact float equality: the frozen animator must report the very value that apply(0)
            // requested.
            if (transitionPoint.currentAnimationNormalizedTime == normalizedTime)
            {
                resetingPosingPos = false;
                ready = true;
                if (StartingCalculationsDone != null)
                    StartingCalculationsDone(this);
            }
        }
        else if (findingPosingPos)
        {
            posingAnimatorRoot = animatorRoot;
            // A zero pivot is taken to mean the animator has not evaluated yet, so the capture
            // repeats on the next frame.
            if (posingAnimatorRoot.sqrMagnitude > 0)
            {
                findingPosingPos = false;
                findAnimationSpeed();
            }
        }
        else if (findingStartPoint)
        {
            // Reached after findAnimationSpeed froze the animator at normalized time 1.
            if (transitionPoint.currentAnimationNormalizedTime == 1f)
            {
                findingStartPoint = false;
                startingPointAnimatorRoot = animatorRoot;
                // Offsets the transform by the negative root travel from the posing point to the
                // clip end; if the end root lies 2 units further along +x, the transform moves 2
                // units along −x.
                startTranslation = startingPointAnimatorRoot - posingAnimatorRoot;
                Vector3 deltaPos = posingTransformPosition - startTranslation;
                startingPointTransformPosition = deltaPos;
                transform.position = deltaPos;
                speedPosingRig.position = deltaPos;
                if (findingVelocities)
                {
                    // Both rigs jump to normalized 0.2 of the "reverse" state when normalizedTime
                    // exceeds 0.5, and freeze there.
                    transitionPoint.play(normalizedTime > 0.5f, targetSpeedCalculationDeltaRelTime, true);
                    speedPosingTransitionPoint.play(normalizedTime > 0.5f, targetSpeedCalculationDeltaRelTime, true);
                }
                else
                {
                    onReady();
                }
            }
        }
        else if (findingVelocities)
        {
            // Polls layer 0 until its normalized time is within 0.01 of 0.2, that is, until the
            // freeze set by play has taken effect.
            AnimatorStateInfo currentState = transitionPoint.animator.GetCurrentAnimatorStateInfo(0);
            float animationLength = currentState.length;
            float stateNormalizedTime = currentState.normalizedTime;
            float currentTimeS = currentState.normalizedTime * animationLength;
            if (Mathf.Abs(stateNormalizedTime - targetSpeedCalculationDeltaRelTime) < 0.01f)
            {
                speedCalculationDeltaS = currentTimeS;
                CharacterOpacityControl opacityControl = speedPosingRig.GetComponent<CharacterOpacityControl>();
                if (opacityControl != null)
                {
                    // The 0.2 constant is also used as the opacity, so the speed rig is drawn
                    // faint with a yellow tint.
                    opacityControl.opacity = targetSpeedCalculationDeltaRelTime;
                    opacityControl.tintFactor = 0.4f;
                    opacityControl.tintColor = Color.yellow;
                }

                findingVelocities = false;
                // The reference pose is read while both rigs are still frozen at 0.2, before
                // onReady moves the character back.
                readSpeedTarget();
                onReady();
            }
        }
    }

    /// <summary>
    /// Root offset from the posing point to the clip end; it stays zero for times below 0.5.
    /// </summary>
    Vector3 startTranslation = Vector3.zero;

    /// <summary>
    /// For times below 0.5, the current placement is used as the start and the velocity stage
    /// follows directly; for later times, the clip end is posed first through the start-point
    /// stage. findingVelocities is set on both paths.
    /// </summary>
    void findAnimationSpeed()
    {
        if (normalizedTime < 0.5f)
        {
            speedPosingRig.position = transform.position;
            startingPointTransformPosition = transform.position;
            startingPointAnimatorRoot = animatorRoot;

            transitionPoint.play(false, targetSpeedCalculationDeltaRelTime, true);
            speedPosingTransitionPoint.play(normalizedTime > 0.5f, targetSpeedCalculationDeltaRelTime, true);
        }
        else
        {
            findingStartPoint = true;
            // Posed at the clip end, normalized time 1, which the start-point stage waits for.
            transitionPoint.apply(1f - normalizedTime);
        }
        findingVelocities = true;
    }

    public bool showReferencePose = true;

    /// <summary>
    /// Draws each joint's linear velocity in yellow and its angular velocity, scaled by 0.01, in
    /// blue. The other two lists are indexed up to the count of bodyVelocities, so they must be at
    /// least as long.
    /// </summary>
    void OnDrawGizmos()
    {
        if (displayReferencePose == null || !showReferencePose)
            return;
        for (int jointIdx = 0; jointIdx<displayReferencePose.bodyVelocities.Count; jointIdx++)
        {
            Vector3 jointPos = displayReferencePose.jointBodyPositionsWithBoneless[jointIdx];
            Vector3 bodyVel = displayReferencePose.bodyVelocities[jointIdx];
            Gizmos.color = Color.yellow;
            Gizmos.DrawLine(jointPos, jointPos + bodyVel);
            Vector3 bodyAngularVel = displayReferencePose.bodyAngularVelocities[jointIdx];
            Gizmos.color = Color.blue;
            Gizmos.DrawLine(jointPos, jointPos + bodyAngularVel * 0.01f);
        }
    }

    public void setToTransitionPoint()
    {
        transitionPoint.apply(0f);
    }

    public void readSpeedTarget()
    {
       speedReferencePose = Pose.getFromRig(poser.rig, physicsRig, physicsRigTranslation);
    }

    public void applyVelocities(Pose toPose, Rig physicsObjectsRig, bool copyFromReferencePoseIfAvailable)
    {
        if (copyFromReferencePoseIfAvailable && displayReferencePose != null)
        {
            // New lists are made so that later edits to toPose do not change displayReferencePose.
            toPose.bodyVelocities = new List<Vector3>();
            toPose.bodyVelocities.AddRange(displayReferencePose.bodyVelocities);
            toPose.bodyAngularVelocities = new List<Vector3>();
            toPose.bodyAngularVelocities.AddRange(displayReferencePose.bodyAngularVelocities);
            toPose.motorSpeeds = new List<float>();
            toPose.motorSpeeds.AddRange(displayReferencePose.motorSpeeds);
        }
        else
        { 
            // Signed time step: with a 2 s clip, speedCalculationDeltaS is 0.4, giving −0.4 for
            // times below 0.5 and +0.4 otherwise. This needs readSpeedTarget to have run first.
            toPose.getVelocitiesFromDifferenceTo(speedReferencePose, (normalizedTime < 0.5 ? (-1) : (+1)) * speedCalculationDeltaS, physicsObjectsRig);
         }
    }
}

/// <summary>
/// Class containing information of a transition point in a clip.
/// </summary>
public class TransitionPoint
{
    public GameObject gameObject;
    public AnimationClip clip;
    public Animator animator;
    public float normalizedTime;

    /// <summary>
    /// Per-instance serial number from a static counter that starts at 1.
    /// </summary>
    public int idx = nextIdx++;
    static int nextIdx = 1; //just for debugging
    public bool withStates = true;
    bool animationAdded=false;

    /// <summary>
    /// Get the transition point for the given animation clip and the time
    /// </summary>
    public static TransitionPoint getForCharacter(Transform poserTransform, AnimationClip animation, float time)
    {
        return new TransitionPoint
        {
            gameObject = poserTransform.gameObject,
            clip = animation,
            animator = poserTransform.GetComponent<Animator>(),
            normalizedTime = time
        };
    }

    /// <summary>
    /// Adds the clip to the animator once, on the first apply or play. If there is no Animator, it
    /// logs an error and returns without setting the flag.
    /// </summary>
    void init()
    {
        if (animationAdded)
            return;
        if (animator == null)
        {
            Debug.LogError("No animator");
            return;
        }
        AnimationUtilities.setSingleStateAnimation(animator, clip, withStates, false);
        animationAdded = true;
    }

    /// <summary>
    /// Removes the Animator component; apply and play must not be called after this.
    /// </summary>
    public void destroy()
    {
        Object.Destroy(animator);
        animator = null;
    }

    /// <summary>
    /// Apply with offset at the stored time
    /// </summary>
    /// <param name="offsetNormalizedTime"></param>
    public void apply(float offsetNormalizedTime = 0)
    {
        init();
        // The requested time is the stored point plus the offset, so 0.8 + (−1) gives −0.2.
        animator.Play("", -1, normalizedTime + offsetNormalizedTime);
        animator.speed = 0f; //freezes in place
    }

    /// <summary>
    /// With pauseAtTime, the speed is zeroed right after Play, so the call jumps to
    /// startAtNormalizedTime and holds there; PosingFromAnimation samples 0.2 this way.
    /// </summary>
    public void play(bool reverse=false, float startAtNormalizedTime = 0, bool pauseAtTime = false)
    {
        init();
        animator.speed = 1;
        if (reverse)
            animator.Play("reverse", -1, startAtNormalizedTime);
        else
            animator.Play("", -1, startAtNormalizedTime);
        if (pauseAtTime)
            animator.speed = 0f; //freezes in place
    }

    /// <summary>
    /// Play requests show here only after the animator next updates, which is why callers poll this
    /// value.
    /// </summary>
    public float currentAnimationNormalizedTime
    {
        get
        {
            return animator.GetCurrentAnimatorStateInfo(0).normalizedTime; //in [0,1]
        }
    }

    public bool finished
    {
        get
        {
            return currentAnimationNormalizedTime >= 1;            
        }
    }
}
