using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Each goal of the Goals scene scores frames that keep its rule above frames that break it.</summary>
public class GoalsTests
{
    static MotionOptimizer Optimizer { get { return Scenes.Character.GetComponent<MotionOptimizer>(); } }

    /// <summary>The Goals scene with the goal, a few frames in, so that the optimizer has initialized it and the feet touch the ground.</summary>
    static T Goal<T>() where T : MotionGoal
    {
        Run.Scene("Goals", typeof(T).Name);
        Run.For(0.2f);
        Optimizer.waitForThreadsDone();
        UnityOde.setCurrentOdeContext(0);
        return Scenes.Character.GetComponent<T>();
    }

    /// <summary>Frames of the standing character, each changed by change(frame index, frame).</summary>
    static MotionGoal.ResultFrame[] Frames(Action<int, MotionGoal.ResultFrame> change, int n = 15)
    {
        RennoVex.Rig rig = Optimizer.rig;
        MotionGoal.ResultFrame[] frames = new MotionGoal.ResultFrame[n];
        for (int f = 0; f < n; f++)
        {
            frames[f] = new MotionGoal.ResultFrame(rig.bones.Count, rig.GetRigNumFreedoms());
            frames[f].readGlobalState(rig);
            for (int i = 0; i < rig.bones.Count; i++) frames[f].readFrom(rig.bones[i], i, true);
            change(f, frames[f]);
        }
        return frames;
    }

    static void Keep(int f, MotionGoal.ResultFrame frame) { }

    /// <summary>The goal's fitness, or for a goal that only has outputs, how near they are to its targets.</summary>
    static double Score(MotionGoal goal, MotionGoal.ResultFrame[] frames)
    {
        goal.updateTargets(Optimizer.rig);
        goal.updateOutputs(Optimizer.rig, frames, frames.Length);
        if (goal.nTargets == 0) return goal.fitness;
        double sum = 0;
        for (int i = 0; i < goal.nTargets; i++)
            sum += Math.Pow((goal.outputVariables[i] - goal.targets[i]) / goal.targetStdevs[i], 2);
        return -sum;
    }

    /// <summary>The whole body turned by rotation about the point between the feet.</summary>
    static Action<int, MotionGoal.ResultFrame> Turned(Quaternion rotation)
    {
        return (f, frame) =>
        {
            Vector3 pivot = new Vector3(frame.positions[0].x, 0, frame.positions[0].z);
            for (int i = 0; i < frame.positions.Length; i++)
            {
                frame.positions[i] = pivot + rotation * (frame.positions[i] - pivot);
                frame.rotations[i] = rotation * frame.rotations[i];
            }
        };
    }

    static void AssertPrefers(MotionGoal goal, Action<int, MotionGoal.ResultFrame> kept, Action<int, MotionGoal.ResultFrame> broken)
    {
        double keeping = Score(goal, Frames(kept)), breaking = Score(goal, Frames(broken));
        Assert.True(keeping > breaking, goal.GetType().Name + " scores " + keeping + " keeping its rule, " + breaking + " breaking it");
    }

    [Fact]
    public void PostureGoalsPreferTheUprightCharacterToATiltedOne()
    {
        Action<int, MotionGoal.ResultFrame> tilted = Turned(Quaternion.AngleAxis(60, Vector3.right));
        AssertPrefers(Goal<MotionGoalUpright>(), Keep, tilted);
        AssertPrefers(Goal<MotionGoalBalance>(), Keep, tilted);
        AssertPrefers(Goal<MotionGoalBalance_Tassa2012>(), Keep, tilted);
    }

    [Fact]
    public void SidewaysTurnPrefersTheChestTurnedSideways()
    {
        AssertPrefers(Goal<MotionGoalSidewaysTurn>(), Turned(Quaternion.AngleAxis(80, Vector3.up)), Keep);
    }

    [Fact]
    public void MovementGoalsPreferTheCharacterStandingStill()
    {
        Action<int, MotionGoal.ResultFrame> moving = (f, frame) =>
        {
            for (int i = 0; i < frame.positions.Length; i++)
            {
                frame.positions[i] += Vector3.right * 0.05f * f;
                frame.velocities[i] = Vector3.right * 1.25f;
            }
        };
        AssertPrefers(Goal<MotionGoalMinMovement>(), Keep, moving);
        AssertPrefers(Goal<MotionGoalConstVel>(), Keep, moving);
        AssertPrefers(Goal<MotionGoalMinContactJerk>(), Keep, (f, frame) =>
        {
            for (int i = 0; i < frame.angularVelocities.Length; i++) frame.angularVelocities[i] = Vector3.right * (f % 2 == 0 ? 5 : -5);
        });
    }

    [Fact]
    public void TargetPosPrefersTheBoneAtItsTarget()
    {
        MotionGoalTargetPos goal = Goal<MotionGoalTargetPos>();
        int bone = Optimizer.rig.bones.FindIndex(b => b.mecanimBone == goal.targetBone);
        AssertPrefers(goal, (f, frame) => frame.positions[bone] = goal.target.position, (f, frame) => frame.positions[bone] = goal.target.position + Vector3.right * 2);
    }

    [Fact]
    public void BodyHitPenaltyPrefersNoHardHeadContact()
    {
        MotionGoalBodyHitPenalty goal = Goal<MotionGoalBodyHitPenalty>();
        int head = Optimizer.rig.mecanimBoneToBoneData[HumanBodyBones.Neck].rb.BodyId;
        AssertPrefers(goal, Keep, (f, frame) => frame.contacts = frame.contacts.Append(new MotionGoal.ResultFrame.Contact { bodyId1 = head, bodyId2 = 0, vel = Vector3.down * 3 }).ToArray());
    }

    [Fact]
    public void HandMovementRangePrefersTheArmNearItsTargetAngles()
    {
        AssertPrefers(Goal<MotionGoalHandMovementRange>(), Keep, (f, frame) => { for (int i = 0; i < frame.motorAngles.Length; i++) frame.motorAngles[i] += 60; });
    }
}
