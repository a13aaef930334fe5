/*
 * Each LateUpdate, turns the character's head toward a reach target or along the neck's recent
 * motion, on top of the head's initial local rotation. Neck velocity is read in the optimizer's
 * master physics context and averaged over 5 samples. Its upward part is clamped to zero, so only
 * sideways or downward motion steers the head.
 */
using RennoVex;
using UnityEngine;

public class BalanceDemoHeadfix : MonoBehaviour
{
    MotionOptimizer3 optimizer;
    RennoVex.Rig rig;
    Quaternion initialRotation;
    Animator animator;
    Transform headTransform;

    MG_BalanceInPose_s2015 goal;
    MG_Reach_s2015 reachGoal;

    Quaternion deltaRotation = Quaternion.identity;

    RunningVector3Mean velFilter = new RunningVector3Mean(5);

    private void Start()
    {
        optimizer = GetComponent<MotionOptimizer3>();
        rig = optimizer.rig;
        animator = GetComponent<Animator>();
        goal = GetComponent<MG_BalanceInPose_s2015>();
        reachGoal = GetComponent<MG_Reach_s2015>();
        headTransform = animator.GetBoneTransform(HumanBodyBones.Head);
        initialRotation = headTransform.localRotation;
    }

    void LateUpdate()
    {
        UnityOde.setCurrentOdeContext(optimizer.masterContext.physicsContext);
        var vel = rig.mecanimBoneToBoneData[HumanBodyBones.Neck].rb.velocity;
        velFilter.putSample(vel);
        vel = velFilter.output;
        vel.y = Mathf.Min(vel.y, 0);
        rig.mecanimBoneToBoneData[HumanBodyBones.Neck].rb.updateTransfromFromPhysics();

        var velocity = new Vector3(0, 0, 0);
        var strength = 0f;
        var max_angle = 0f;
        var max_angle_amt = 0f;
        // Reaching looks at the target at full strength, up to 75% of the way and capped at 90°.
        // Otherwise strength grows with speed, e.g. 3 m/s gives 0.6, turning at most 50% of the
        // way and 45°.
        if (reachGoal.reaching)
        {
            velocity = reachGoal.reachTarget - headTransform.position;
            strength = 1;
            max_angle_amt = 0.75f;
            max_angle = 90f;
        }
        else if (vel.magnitude > 0.1f)
        {
            velocity = vel;
            strength = Mathf.Clamp01(vel.magnitude * 0.2f);
            max_angle_amt = 0.5f;
            max_angle = 45f;
        }

        var delta = Quaternion.identity;
        // Squared-length threshold, so directions shorter than about 0.32 leave the head to ease
        // back to rest.
        if (velocity.sqrMagnitude > 0.1f)
        {
            var v2 = headTransform.InverseTransformDirection(velocity);

            var raw = Quaternion.LookRotation(v2);

            var target = Quaternion.Slerp(initialRotation, raw, max_angle_amt);

            delta = Quaternion.Inverse(initialRotation) * Quaternion.RotateTowards(initialRotation, target, max_angle);

            delta = Quaternion.Slerp(Quaternion.identity, delta, strength);

            // Keeps whichever of delta or its inverse brings the head closer to the raw look
            // rotation.
            if (Quaternion.Angle(raw, initialRotation * Quaternion.Inverse(delta)) < Quaternion.Angle(raw, initialRotation * delta))
            {
                delta = Quaternion.Inverse(delta);
            }
        }
        // Moves 10% toward the new offset each frame, which smooths turns and the return to rest.
        deltaRotation = Quaternion.Slerp(deltaRotation, delta, 0.1f);
        headTransform.localRotation = initialRotation * deltaRotation;
    }
}
