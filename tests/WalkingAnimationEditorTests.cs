using System;
using System.IO;
using UnityEngine;
using Xunit;

public class WalkingAnimationEditorTests
{
    static BackgroundMotionOptimizer Optimizer { get { return Scenes.Character.GetComponent<BackgroundMotionOptimizer>(); } }

    [Fact]
    public void SettingThePosesAndSimulatingOptimizesAWalkLoopAndPlaysIt()
    {
        Run.Scene("WalkingAnimationEditor");
        string log = Run.Logged(() =>
        {
            Run.For(0.5f, "click Set >>\n0.1 click Passing pose\n0.2 click Set >>\n0.3 click Simulate");
            // The samples are simulated by worker threads while the frames go on.
            Run.Until(() => Optimizer.numDisplayedResults > 0 && Optimizer.resultFitness > 0, 200);
        });
        Assert.Contains("Simulating with 8 goals", log);
        Assert.True(Optimizer.numDisplayedResults > 0, "no result is played");
        Assert.True(Optimizer.resultFitness > 0, "the result fitness stays " + Optimizer.resultFitness);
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
        Assert.True(Optimizer.rig.bones[0].rb.position.y < lifted.y - 0.3f, "the hips stay at " + Optimizer.rig.bones[0].rb.position);
        Run.For(0.04f, "click Reset");
        Assert.True(Vector3.Distance(lifted, Optimizer.rig.bones[0].rb.position) < 0.05f, "the hips are at " + Optimizer.rig.bones[0].rb.position);
    }
}
