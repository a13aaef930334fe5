/*
 * Scene tests for learned guesses and the scenes built on them. Learn runs a learning scene that
 * saves "Database", so every test that needs the database or the dumps calls Learn first inside a
 * temporary directory. Later scenes in the same directory load those files: LearnedGuesses with
 * each sampling prior, and ViewSavedDump stepping through dumps and guesses. The Locomotion test
 * checks that a click on the floor steers the velocity goal and that the pose model scores a
 * changed pose the same after it is initialized again.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

public class LearnedGuessesTests
{
    /// <summary>A learning run of the LearnedGuesses scene, which saves "Database" and the dumps.</summary>
    static void Learn()
    {
        Run.Scene("LearnedGuesses", "1");
        Run.For(0.6f);
        Assert.True(File.Exists("Database"));
    }

    [Fact]
    public void ARunLoadingTheSavedDatabaseGetsGuessesFromEachPrior()
    {
        Run.InTempDirectory(() =>
        {
            Learn();
            // Each name of the SamplingPriorType enum is passed as the scene's third argument, and
            // each run must report at least one guess.
            foreach (string prior in Enum.GetNames(typeof(LearnedGuesses.SamplingPriorType)))
            {
                Run.Scene("LearnedGuesses", "1", prior);
                Run.For(0.4f);
                Assert.True(Scenes.Character.GetComponent<LearnedGuesses>().resultsInLastQueryDisplay > 0, prior + " gave no guesses");
            }
        });
    }

    [Fact]
    public void ViewSavedDumpLoadsTheChosenDumpAndNextGuessPlaysAGuess()
    {
        Run.InTempDirectory(() =>
        {
            Learn();
            Run.Scene("ViewSavedDump", "1", "FLANN");
            // The script sets slider 0 to 3, and the test expects clipOffsetFrames to follow.
            Run.For(0.5f, "slider 0 3");
            ViewSavedDump view = Scenes.Character.GetComponent<ViewSavedDump>();
            Assert.Equal(3, view.clipOffsetFrames);
            // The guess index is -1 while no guess is shown, and becomes 0 after one click of Next
            // guess, which moves the hips away from the loaded dump.
            Assert.Equal(-1, view.viewMLGuessIndex);
            RennoVex.Rig rig = Scenes.Character.GetComponent<ReferenceMotionOptimizer>().rig;
            Vector3 loaded = rig.bones[0].rb.position;
            Run.For(0.3f, "click Next guess");
            Assert.Equal(0, view.viewMLGuessIndex);
            Assert.NotEqual(loaded, rig.bones[0].rb.position);
        });
    }

    [Fact]
    public void TheSomViewDrawsAnOddNumberOfSamples()
    {
        Run.InTempDirectory(() =>
        {
            Learn();
            Run.Scene("ViewSavedDump", "1");
            // nSamples is set to 15 before the scene runs, so the SOM view must draw an odd number
            // of samples without throwing.
            Scenes.Character.GetComponent<ReferenceMotionOptimizer>().nSamples = 15;
            Assert.DoesNotContain("Exception", Run.Logged(() => Run.For(0.3f)));
        });
    }

    [Fact]
    public void AClickOnTheFloorSteersTheLocomotionGoalAndThePoseModelScores()
    {
        Run.Scene("Locomotion", "1");
        string log = Run.Logged(() => Run.For(0.6f, "mouse 900 200\nhold Mouse0"));
        Assert.DoesNotContain("Exception", log);
        Assert.Contains("Frame #0 done", log);
        Vector3 target = Scenes.Character.GetComponent<MotionGoalLocomotion>().velocityTarget;
        RaycastHit hit;
        Assert.True(Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out hit));
        ReferenceMotionOptimizer optimizer = Scenes.Character.GetComponent<ReferenceMotionOptimizer>();
        // The vector runs from the centre of mass to the hit point, and y is zeroed so only the
        // horizontal heading is compared, within 5 degrees.
        Vector3 toClick = hit.point - optimizer.rig.getCOM();
        toClick.y = 0;
        Assert.True(Vector3.Angle(target, toClick) < 5, "the goal heads " + target + ", the click is toward " + toClick);

        MotionGoal.ResultFrame frame = optimizer.constructEmptyResultFrame();
        optimizer.readStateToResults(frame);
        // Every motor angle is shifted by 30 so that the squared error is not zero.
        for (int i = 0; i < frame.motorAngles.Length; i++) frame.motorAngles[i] += 30;
        PoseProbability probability = Scenes.Character.GetComponent<PoseProbability>();
        float error = probability.flannErrorSquared(frame);
        Assert.NotEqual(0, error);
        // Initialized again, it samples its clips anew.
        probability.initialize();
        // After initialize there is one precalculated entry for each clip, and the error of the
        // same frame must match to 3 decimals.
        Assert.Equal(probability.clips.Count, probability.allPreCalculated.Count);
        Assert.Equal(error, probability.flannErrorSquared(frame), 3);
    }
}
