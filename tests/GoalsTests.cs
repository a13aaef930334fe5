using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Each goal of the Goals scene scores frames that keep its rule above frames that break it.</summary>
public class GoalsTests
{
    static MotionOptimizer Optimizer { get { return Scenes.Character.GetComponent<MotionOptimizer>(); } }

    /// <summary>The Goals scene with the goal (or the named scene that has it), a few frames in, so that the optimizer has initialized it and the feet touch the ground.</summary>
    static T Goal<T>(string scene = "Goals") where T : MotionGoal
    {
        if (scene == "Goals") Run.Scene(scene, typeof(T).Name);
        else Run.Scene(scene);
        Run.For(0.2f);
        Optimizer.waitForThreadsDone();
        UnityOde.setCurrentOdeContext(0);
        return Scenes.Character.GetComponent<T>();
    }

    /// <summary>Frames of the standing character, each changed by change(frame index, frame).</summary>
    static MotionGoal.ResultFrame[] Frames(Action<int, MotionGoal.ResultFrame> change, int n = 15)
    {
        MotionGoal.ResultFrame[] frames = new MotionGoal.ResultFrame[n];
        for (int f = 0; f < n; f++)
        {
            frames[f] = Run.Frame(Optimizer.rig);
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
        MotionGoalUpright upright = Goal<MotionGoalUpright>();
        AssertPrefers(upright, Keep, tilted);
        AssertPrefers(Goal<MotionGoalBalance>(), Keep, tilted);
        AssertPrefers(Goal<MotionGoalBalance_Tassa2012>(), Keep, tilted);

        // Upright's two segments (rig bones 0-1 and 1-8 over 0-2 and 0-5): one frame leans 20 degrees
        // as a whole, one keeps the lower segment vertical and bends the upper one level. The leaning
        // one is the more upright.
        MotionGoal.ResultFrame[] frames = Frames(Keep, 2);
        Quaternion lean = Quaternion.AngleAxis(20, Vector3.right);
        Vector3[] segments = { Vector3.zero, Vector3.up, Vector3.down, Vector3.down, Vector3.up };
        int[] bones = { 0, 1, 2, 5, 8 };
        for (int b = 0; b < bones.Length; b++)
        {
            frames[0].positions[bones[b]] = lean * (bones[b] == 8 ? 2 * Vector3.up : segments[b]);
            frames[1].positions[bones[b]] = bones[b] == 8 ? Vector3.up + Vector3.right : segments[b];
        }
        upright.updateOutputs(Optimizer.rig, frames, 2);
        Assert.True(upright.outputVariables[1] < 0.5f, "the bent frame was taken: " + upright.outputVariables[1]);

        // A pose reference with no relative bone keeps the bone's own up direction.
        MotionGoalStayStraight straight = Goal<MotionGoalStayStraight>();
        straight.bone = Scenes.Character.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Chest);
        frames = Frames(tilted);
        double ownUp = Score(straight, frames);
        var none = new System.Collections.Generic.Dictionary<int, Vector3>();
        straight.reference = new Pose(new System.Collections.Generic.List<Quaternion>(), new System.Collections.Generic.List<float>(), none, new System.Collections.Generic.Dictionary<int, Quaternion>(), none, new System.Collections.Generic.Dictionary<int, Quaternion>(), 0, 0);
        Assert.Equal(ownUp, Score(straight, frames));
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
        Action<int, MotionGoal.ResultFrame> jerky = (f, frame) =>
        {
            for (int i = 0; i < frame.angularVelocities.Length; i++) frame.angularVelocities[i] = Vector3.right * (f % 2 == 0 ? 5 : -5);
        };
        MotionGoalMinContactJerk jerk = Goal<MotionGoalMinContactJerk>();
        AssertPrefers(jerk, Keep, jerky);
        // Every bone of the rig, more than its output slots, is scored.
        jerk.boneMode = BoneMode.All;
        AssertPrefers(jerk, Keep, jerky);
    }

    [Fact]
    public void GoalsScoreTooFewFramesWithFiniteValues()
    {
        // Fewer frames than Tassa2012's prediction horizon: the last one is evaluated.
        Assert.False(double.IsNaN(Score(Goal<MotionGoalBalance_Tassa2012>(), Frames(Keep, 3))));

        MotionGoalHandMovementRange range = Goal<MotionGoalHandMovementRange>();
        MotionGoal.ResultFrame[] frames = Frames(Keep);
        range.updateOutputs(Optimizer.rig, frames, 0);
        Assert.False(float.IsNaN(range.outputVariables[0]));
        MotionGoalMinFMax fmax = Scenes.Character.GetComponent<MotionGoalMinFMax>();
        fmax.updateOutputs(Optimizer.rig, frames, 0);
        Assert.False(double.IsNaN(fmax.fitness));
        // Two frames have an acceleration but no jerk.
        Assert.False(double.IsNaN(Score(Scenes.Character.GetComponent<MotionGoalSmoothness>(), Frames(Keep, 2))));
    }

    [Fact]
    public void BalanceInPose2ZeroesFramesWithTheHipsOnTheGroundAndInIkModeScoresTheBonesAgainstThePose()
    {
        MotionGoalBalanceInPose2 goal = Goal<MotionGoalBalanceInPose2>("StairDismount");
        int hips = Optimizer.rig.mecanimBoneToBoneData[HumanBodyBones.Hips].rb.BodyId;
        AssertPrefers(goal, Keep, (f, frame) => frame.contacts = frame.contacts.Append(new MotionGoal.ResultFrame.Contact { bodyId1 = hips, bodyId2 = 0 }).ToArray());

        // At rest, so that the velocity terms do not hide the pose's.
        Action<int, MotionGoal.ResultFrame> still = (f, frame) => Array.Clear(frame.velocities);
        goal.ikMode = true;
        goal.Init(Optimizer.rig);
        int hand = Optimizer.rig.getBoneDataIdxForMecanimPart(HumanBodyBones.LeftHand);
        AssertPrefers(goal, still, (f, frame) => { still(f, frame); frame.positions[hand] += Vector3.up * 0.3f; });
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
