/*
 * Evaluates the pose goal first to learn its selected frame, then evaluates every other goal only
 * up to and including that frame. With frame 4 selected out of 10, the others see 5 frames.
 * Combined fitness multiplies all goals' fitness, including the pose goal's, and needs
 * evaluateGoals to have run first.
 */
using UnityEngine;

public class MotionGoalCombinerEndPoseSelected : MotionGoalCombiner {

    public MotionGoalGenericPose poseGoal;
    MotionGoal[] goals;

    public override void evaluateGoals(MotionGoal[] goals, RennoVex.Rig rig,
                                       MotionGoal.ResultFrame[] results, int nResultFrames)
    {
        this.goals = goals;
        poseGoal.updateOutputs(rig,results,nResultFrames);
        int lastFrame = poseGoal.currentSelectedFrame+1;
        if(lastFrame < nResultFrames) {
            nResultFrames = lastFrame;
        }
        foreach(MotionGoal goal in goals) {
            if(object.ReferenceEquals(goal, poseGoal)) {
                continue;
            }
            goal.updateOutputs(rig,results,nResultFrames);

        }
    }

    public override double getCombinedFitness() {
        double fitness = 1;
        foreach(MotionGoal goal in goals) {
            fitness *= goal.fitness;
        }
        return fitness;
    }
}
