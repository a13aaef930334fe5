/*
 * Scene tests for DimensionReductionEditor, which check the pose set it reduces through the
 * messages it logs. The tests cover switching the reduction method, saving a pose set with one
 * added pose and loading it back, and starting the optimizer in the reduced space.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class DimensionReductionEditorTests
{
    [Fact]
    public void ThePoseSetLoadsAndReducesByPCAThenByGPLVM()
    {
        Run.Scene("DimensionReductionEditor");
        // A fresh scene logs 5 poses, 37 full dimensions and 4 reduced dimensions.
        Assert.Contains("Updated dimension reduction with 5 poses and dimensions nFull=37 nReduced=4", Run.Logged(() => Run.For(0.05f)));
        string log = Run.Logged(() => Run.For(0.1f, "click PCA"));
        Assert.Contains("Changed dimension reduction to GPLVM", log);
        Assert.Contains("Updated dimension reduction with 5 poses", log);
        Assert.Matches(@"Reduced data:\r?\n-?\d", log);
    }

    [Fact]
    public void AddThenSaveWritesAPoseSetThatLoadReadsBackWithOneMorePose()
    {
        Run.InTempDirectory(() =>
        {
            Run.Scene("DimensionReductionEditor");
            Run.For(0.05f, "click add");
            // Script lines after the first begin with a time within the run, so the file name is
            // typed and Select clicked after Save has opened its dialog.
            Run.For(0.1f, "click Save\n0.04 type 0 more.txt\n0.08 click Select");
            // The saved file's first line holds the pose count: the 5 loaded poses plus the one
            // added gives 6.
            Assert.Equal("6", File.ReadLines("more.txt").First());
            string log = Run.Logged(() => Run.For(0.1f, "click Load\n0.04 type 0 more.txt\n0.08 click Select"));
            Assert.Contains("Updated dimension reduction with 6 poses", log);
        });
    }

    [Fact]
    public void SimulateRunsTheOptimizerInTheReducedSpace()
    {
        Run.Scene("DimensionReductionEditor");
        Run.For(0.05f);
        // The test expects the log to report 4 pose parameters, the reduced dimension count, and
        // the optimizer to be left unpaused.
        Assert.Contains("Initialized: poseParams: 4 ", Run.Logged(() => Run.For(0.1f, "click Simulate")));
        Assert.False(Scenes.Character.GetComponent<MotionOptimizer>().paused);
    }
}
