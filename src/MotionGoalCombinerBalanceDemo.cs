/*
 * Fitness is the balance goal plus a tenth of the balance2 goal; init must fetch both before
 * getCombinedFitness is called.
 */
using UnityEngine;

public class MotionGoalCombinerBalanceDemo : MotionGoalCombiner
{
    MotionGoalBalance balance;
    MotionGoalBalance2 balance2;
    MotionGoalMinFMax minFMax;

    public override void init()
    {
        balance = GetComponent<MotionGoalBalance>();
        balance2 = GetComponent<MotionGoalBalance2>();
    }

    public override double getCombinedFitness()
    {
        return balance2.fitness * 0.1 + balance.fitness;
    }
}
