/*
 * Combines the balance-in-pose fitness with a weighted balance2 term, then multiplies by each
 * optional goal found present and enabled when init ran. The flags are set only in init, so
 * enabling a goal later has no effect.
 */
using UnityEngine;

public class MotionGoalCombinerBalanceDemo4 : MotionGoalCombiner
{
    MotionGoalBalanceInPose balanceInPose;
    MotionGoalBalance2 balance2;
    MotionGoalMinFMax minFMax;
    MotionGoalSmoothness smoothness;
    MotionGoalAvoidDamage avoidDamage;
    bool useFMax;
    bool useSmoothness;
    bool useBalance2;
    bool useAvoidDamage;

    public double balance2weight = 0.01;

    public override void init()
    {
        balanceInPose = GetComponent<MotionGoalBalanceInPose>();

        balance2 = GetComponent<MotionGoalBalance2>();
        if (balance2 != null && balance2.enabled)
        {
            useBalance2 = true;
        }

        minFMax = GetComponent<MotionGoalMinFMax>();

        smoothness = GetComponent<MotionGoalSmoothness>();

        if (minFMax != null && minFMax.enabled)
        {
            useFMax = true;
        }

        if (smoothness != null && smoothness.enabled)
        {
            useSmoothness = true;
        }

        avoidDamage = GetComponent<MotionGoalAvoidDamage>();
        if (avoidDamage != null && avoidDamage.enabled)
        {
            useAvoidDamage = true;
        }
    }

    public override double getCombinedFitness()
    {
        // The balance2 term is added before the multipliers, so they scale it too: pose 0.8,
        // balance2 1.0 and weight 0.01 give 0.81, and a smoothness of 0.5 then gives 0.405.
        var result = balanceInPose.fitness;
        if (useBalance2)
        {
            result += balance2weight * balance2.fitness;
        }
        if (useFMax)
        {
            result *= minFMax.fitness;
        }
        if (useSmoothness)
        {
            result *= smoothness.fitness;
        }
        if (useAvoidDamage)
        {
            result *= avoidDamage.fitness;
        }
        return result;
    }
}
