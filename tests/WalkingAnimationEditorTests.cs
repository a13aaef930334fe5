/*
 * Drives the walking animation editor scene through scripted clicks and timed frame runs, then
 * checks the character's optimizer and motion goals. Each test loads the scene fresh and runs it
 * briefly before it reads the rig through the optimizer. Some tests score goals in isolation by
 * calling updateOutputs on hand-built result frames. Others go through the editor's buttons, the
 * optimizer's worker simulation and the physics stepping.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class WalkingAnimationEditorTests
{
    /// <summary>
    /// Looked up on every access, so it always follows the character of the most recently loaded
    /// scene.
    /// </summary>
    static BackgroundMotionOptimizer Optimizer { get { return Scenes.Character.GetComponent<BackgroundMotionOptimizer>(); } }

    [Fact]
    public void SettingThePosesAndSimulatingOptimizesAWalkLoopAndPlaysIt()
    {
        Run.Scene("WalkingAnimationEditor");
        // The first level starts from the guess built from the poses.
        Optimizer.initialGuessRounds = 1;
        Optimizer.poseInitialGuesses = true;
        // Captures the log of the whole scripted run so the asserts below can search it for the
        // goal count and for any exception.
        string log = Run.Logged(() =>
        {
            // Clicks Set >> for the starting pose, then the passing pose tab, Set >> again and
            // finally Simulate, over half a second.
            Run.For(0.5f, "click Set >>\n0.1 click Passing pose\n0.2 click Set >>\n0.3 click Simulate");
            // The samples are simulated by worker threads while the frames go on, so a level can take
            // many cheap frames. highestFitness is the best of the finished levels; resultFitness
            // starts again from 0 with the next level.
            Run.Until(() => Optimizer.numDisplayedResults > 0 && Optimizer.highestFitness > 0, 1000);
        });
        Assert.Contains("Simulating with 8 goals", log);
        Assert.DoesNotContain("Exception", log);
        Assert.True(Optimizer.numDisplayedResults > 0, "no result is played");
        Assert.True(Optimizer.highestFitness > 0, "the result fitness stays " + Optimizer.highestFitness);
        // The level's best is kept for the next levels.
        Assert.Contains(Optimizer.prevBestSample, v => v != 0);
    }

    [Fact]
    public void APoseGoalScoresTheBestFrameOfItsWindowWithAFiniteOutput()
    {
        Run.Scene("WalkingAnimationEditor");
        Run.For(0.1f, "click Set >>");
        RennoVex.Rig rig = Optimizer.rig;
        // Takes the first pose goal that has a target, because updateTargets and the frames below
        // read that target's joint positions.
        MotionGoalPoseNew goal = Scenes.Character.GetComponents<MotionGoalPoseNew>().First(g => g.target != null);
        goal.updateTargets(rig);
        goal.isHalfLoop = false;
        goal.mode = PoseTargetMode.End;
        // The goal scores the end of the loop against a root one unit along x, which matches the
        // offset given to every frame below.
        goal.targetRootPosition = Vector3.right;
        // Frames in the target pose, at the end of the loop's travel.
        MotionGoal.ResultFrame[] frames = new MotionGoal.ResultFrame[9];
        for (int f = 0; f < frames.Length; f++)
        {
            frames[f] = new MotionGoal.ResultFrame(rig.bones.Count, rig.GetRigNumFreedoms());
            // Every bone sits at its target position shifted by the target root position, so each
            // of the nine frames is an exact match.
            for (int b = 0; b < rig.bones.Count; b++) frames[f].positions[b] = goal.target.jointBodyPositions[b] + Vector3.right;
        }
        double Fitness()
        {
            goal.updateOutputs(rig, frames, frames.Length);
            return goal.fitness;
        }
        // With all frames identical, the best frame of the window equals any single frame, so a
        // zero frameThreshold or EndCopyStart must give the same fitness to six decimal places.
        double window = Fitness();
        Assert.True(window > 0);
        goal.frameThreshold = 0;
        Assert.Equal(window, Fitness(), 6);
        goal.mode = PoseTargetMode.EndCopyStart;
        Assert.Equal(window, Fitness(), 6);

        // Raising every bone ten units puts the pose far from the target: fitness must drop to
        // exactly zero while the first output stays finite.
        foreach (MotionGoal.ResultFrame frame in frames)
            for (int b = 0; b < rig.bones.Count; b++) frame.positions[b] += Vector3.up * 10;
        Assert.Equal(0, Fitness());
        Assert.False(float.IsInfinity(goal.outputVariables[0]));
    }

    [Fact]
    public void GaitMatchInItsLegsModeComparesTheVelocitiesOfTheLegsOnly()
    {
        Run.Scene("WalkingAnimationEditor");
        Run.For(0.1f, "click Set >>");
        RennoVex.Rig rig = Optimizer.rig;
        MotionGoalGaitMatch gait = Scenes.Character.GetComponent<MotionGoalGaitMatch>();
        // Two still frames with no contacts, where only the given bone moves at 2 along x in the
        // second frame; output 3 of the gait goal is returned.
        float Mismatch(HumanBodyBones moving)
        {
            MotionGoal.ResultFrame[] frames = new MotionGoal.ResultFrame[2];
            for (int f = 0; f < frames.Length; f++)
            {
                frames[f] = new MotionGoal.ResultFrame(rig.bones.Count, rig.GetRigNumFreedoms());
                frames[f].contacts = new MotionGoal.ResultFrame.Contact[0];
            }
            frames[1].velocities[rig.getBoneDataIdxForMecanimPart(moving)] = Vector3.right * 2;
            gait.updateOutputs(rig, frames, frames.Length);
            return gait.outputVariables[3];
        }
        // A foot's velocity raises the mismatch, while a hand's has no effect in legs mode.
        Assert.True(Mismatch(HumanBodyBones.LeftFoot) > 0);
        Assert.Equal(0, Mismatch(HumanBodyBones.LeftHand));
    }

    [Fact]
    public void SwitchingPoseTabsShowsEachSavedPoseInThePoser()
    {
        Run.Scene("WalkingAnimationEditor");
        Run.For(0.1f);
        Transform[] bones = GameObject.Find("Poser").GetComponent<RennoVex.Poser>().rig.bones.Select(b => b.controlTransform).ToArray();
        Vector3[] extreme = bones.Select(b => b.position).ToArray();
        // The passing pose is the extreme one raised.
        Run.For(0.1f, "click Passing pose");
        // Only the passing pose is changed, so going back to the extreme tab must put every bone
        // within a centimetre of where it started.
        bones[0].position += Vector3.up * 0.2f;
        Run.For(0.1f, "click Extreme pose");
        for (int i = 0; i < bones.Length; i++)
            Assert.True(Vector3.Distance(extreme[i], bones[i].position) < 0.01f, bones[i].name + " is at " + bones[i].position + ", not " + extreme[i]);
    }

    [Fact]
    public void PhysicsOnlyStepsThePhysicsWithoutOptimizingAndResetRestoresIt()
    {
        Run.Scene("WalkingAnimationEditor");
        Run.For(0.1f);
        // The character is lifted half a metre, so that stepped physics shows as a fall.
        UnityOde.setCurrentOdeContext(0);
        foreach (RennoVex.Rig.BoneData bone in Optimizer.rig.bones) bone.rb.position += Vector3.up * 0.5f;
        Vector3 lifted = Optimizer.rig.bones[0].rb.position;
        Run.For(1, "click Physics only");
        Assert.True(Optimizer.paused);
        // The hips must fall more than 0.3 of the 0.5 lift within one second, while the optimizer
        // stays paused.
        Assert.True(Optimizer.rig.bones[0].rb.position.y < lifted.y - 0.3f, "the hips stay at " + Optimizer.rig.bones[0].rb.position);
        Run.For(0.04f, "click Reset");
        // Reset must bring the hips back to within 0.05 of the lifted position, not to the
        // position where they landed.
        Assert.True(Vector3.Distance(lifted, Optimizer.rig.bones[0].rb.position) < 0.05f, "the hips are at " + Optimizer.rig.bones[0].rb.position);
    }
}
