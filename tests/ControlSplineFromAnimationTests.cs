/*
 * Scene tests for ControlSplineFromAnimation: each test loads the scene with Run.Scene, advances
 * it for a simulated time with Run.For, and then checks the log or the components on
 * Scenes.Character. The first test reads the best fitness of five optimizer iterations from the
 * log. The second builds result frames from the current physics state and scores them with the
 * reference-animation goal. The third runs with the extra arguments "1" and "frames" in a
 * temporary directory, and checks that the dumps it writes load back into the rig.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class ControlSplineFromAnimationTests
{
    [Fact]
    public void TheSingleTrajectoryKeepsTheBestFitnessOfItsIterations()
    {
        Run.Scene("ControlSplineFromAnimation");
        string log = Run.Logged(() => Run.For(0.6f));
        // Each match captures the number after "best fitness:". The character class allows digits,
        // dots, E and minus, so exponent forms such as 1.5E-05 parse too.
        double[] best = Regex.Matches(log, @"Iteration \d+ out of 5 done, best fitness: ([0-9.E-]+)").Select(m => double.Parse(m.Groups[1].Value)).ToArray();
        Assert.Equal(5, best.Length);
        Assert.True(best[0] > 0);
        // The best fitness is carried across iterations, so the fifth value may equal the first
        // but must not fall below it.
        Assert.True(best[4] >= best[0]);
    }

    [Fact]
    public void TheReferenceGoalScoresRotationsOfEitherSignAlikeAndNoComparedFrameZero()
    {
        Run.Scene("ControlSplineFromAnimation");
        Run.For(0.3f);
        ReferenceMotionOptimizer optimizer = Scenes.Character.GetComponent<ReferenceMotionOptimizer>();
        // The optimizer's threads are waited for before the rig is read, and context 0 is then
        // made current for the reads below.
        optimizer.waitForThreadsDone();
        UnityOde.setCurrentOdeContext(0);
        MotionGoalReferenceAnimation goal = Scenes.Character.GetComponent<MotionGoalReferenceAnimation>();
        // Frames past the goal's minimum horizon.
        MotionGoal.ResultFrame[] frames = new MotionGoal.ResultFrame[optimizer.smoothnessFrames + (int)(goal.horizonMinTime / optimizer.timeStep) + 10];
        // Every frame is filled from the same current state, so the goal sees that one pose
        // repeated past its minimum horizon.
        for (int i = 0; i < frames.Length; i++)
        {
            frames[i] = optimizer.constructEmptyResultFrame();
            optimizer.readStateToResults(frames[i]);
        }
        goal.updateOutputs(optimizer.rig, frames, frames.Length);
        double fitness = goal.fitness;
        Assert.True(fitness > 0);
        foreach (MotionGoal.ResultFrame frame in frames)
            for (int b = 0; b < frame.rotations.Length; b++)
            {
                Quaternion q = frame.rotations[b];
                // Negating all four components of q gives the same rotation, so a goal that
                // compares rotations correctly must score these frames the same.
                frame.rotations[b] = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            }
        goal.updateOutputs(optimizer.rig, frames, frames.Length);
        // The two scores are compared to 4 decimal places.
        Assert.Equal(fitness, goal.fitness, 4);

        // Passing only smoothnessFrames + 1 frames leaves no frame to compare, and the goal is
        // then expected to score exactly 0.
        goal.updateOutputs(optimizer.rig, frames, optimizer.smoothnessFrames + 1);
        Assert.Equal(0, goal.fitness);
    }

    [Fact]
    public void FrameByFrameAdvancesAndDumpsStatesThatLoadBack()
    {
        Run.InTempDirectory(() =>
        {
            // The test expects that with the arguments "1" and "frames" clipOffsetFrames advances
            // and a dump file named after each frame number is written under dumps/.
            Run.Scene("ControlSplineFromAnimation", "1", "frames");
            Run.For(0.5f);
            ControlSplineFromAnimation controller = Scenes.Character.GetComponent<ControlSplineFromAnimation>();
            Assert.True(controller.clipOffsetFrames > 5, "at frame " + controller.clipOffsetFrames);
            Assert.True(File.Exists("dumps/5.dump"));

            ReferenceMotionOptimizer optimizer = Scenes.Character.GetComponent<ReferenceMotionOptimizer>();
            UnityOde.setCurrentOdeContext(0);
            Vector3 dumped = optimizer.rig.bones[0].rb.position;
            // Every bone is shifted 1 m along x, so the hips can come back near the dumped
            // position only through the load below.
            foreach (RennoVex.Rig.BoneData bone in optimizer.rig.bones) bone.rb.position += Vector3.right;
            // The shifted state is also saved, so the check passes only if loading the file
            // replaces it.
            UnityOde.saveOdeState(0);
            // This is the dump named after the frame just before clipOffsetFrames, and the hips
            // must return to within 0.1 of where they were before the shift.
            optimizer.loadStateFromFile("dumps/" + (controller.clipOffsetFrames - 1) + ".dump");
            Assert.True(Vector3.Distance(dumped, optimizer.rig.bones[0].rb.position) < 0.1f, "the hips are at " + optimizer.rig.bones[0].rb.position);
        });
    }
}
