/*
 * Runs the pose animation editor scene and related scenes through the Run helpers, then checks
 * what they leave behind: how many times the optimizer raises SimulationFinished, the lines of
 * results.txt and dataRunLog.txt, and the processed recording files. Tests that read or write
 * files wrap their body in Run.InTempDirectory, and the relative file names they read are resolved
 * there. Other tests stop the optimizer and call the pose goal directly with hand-built frames to
 * compare per-bone weights. One test drives a DataCollectionRun sweep by calling
 * startNewSimulationRound itself.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class PoseAnimationEditorTests
{
    [Fact]
    public void ARoundFromDataRunsUntilSimulationFinishedAndRecordsEachRun()
    {
        Run.InTempDirectory(() =>
        {
            Run.Scene("PoseAnimationEditor");
            PoseMotionOptimizer optimizer = Scenes.Character.GetComponent<PoseMotionOptimizer>();
            int finished = 0;
            // The handler is attached before any frame runs, so every completion raised during
            // Run.Until is counted.
            optimizer.SimulationFinished += () => finished++;
            // The rounds run on worker threads while the frames go on, which take far less time.
            Run.Until(() => finished > 0, 1200);
            // Exactly one completion is required, so a round reported finished twice fails here.
            Assert.Equal(1, finished);
            string[] results = File.ReadAllLines("results.txt");
            Assert.Equal(2, results.Length);
            // Each recorded run is one line: the round file name, a plain non-negative number,
            // then a number that may be in exponent form, all split by semicolons.
            Assert.All(results, line => Assert.Matches(@"^round_stand_to_crouch\.txt;[0-9.]+;[0-9.E+-]+$", line));
            // The pose goal targets the round's ending pose, crouched.
            Assert.InRange(Scenes.Character.GetComponent<MotionGoalGenericPose>().targetPose.jointBodyPositions[0].y, 0.5f, 0.7f);
        });
    }

    [Fact]
    public void RunsEndedByTheirFitnessTargetCountOnceAndWithNoRoundLimitTheRoundsGoOn()
    {
        Run.InTempDirectory(() =>
        {
            Run.Scene("PoseAnimationEditor");
            PoseMotionOptimizer optimizer = Scenes.Character.GetComponent<PoseMotionOptimizer>();
            // double.Epsilon is the smallest positive double, so this is the lowest positive
            // fitness target possible. Runs that end on it must still give a single finish and two
            // result lines.
            optimizer.runUntilFitness = double.Epsilon;
            int finished = 0;
            optimizer.SimulationFinished += () => finished++;
            Run.Until(() => finished > 0, 600);
            Assert.Equal(1, finished);
            Assert.Equal(2, File.ReadAllLines("results.txt").Length);

            // Reloading the scene gives a new optimizer component, so the counter is reset and a
            // handler is attached to the new one.
            Run.Scene("PoseAnimationEditor");
            optimizer = Scenes.Character.GetComponent<PoseMotionOptimizer>();
            // With no round limit the rounds go on, so the wait below also ends once some fitness
            // is positive. No finish event is allowed to have fired by then.
            optimizer.maxRoundCount = 0;
            finished = 0;
            optimizer.SimulationFinished += () => finished++;
            Run.Until(() => finished > 0 || optimizer.resultFitness > 0, 600);
            Assert.Equal(0, finished);
            Assert.True(optimizer.resultFitness > 0);
        });
    }

    [Fact]
    public void ThePoseGoalWeighsEachBonesErrorByItsOwnPriority()
    {
        Run.Scene("PoseAnimationEditor");
        Run.For(0.05f);
        PoseMotionOptimizer optimizer = Scenes.Character.GetComponent<PoseMotionOptimizer>();
        // The running simulation is stopped so the rig stays still while frames are read from it.
        // Context 0 is selected before rig data is read.
        optimizer.stopSimulation();
        UnityOde.setCurrentOdeContext(0);
        RennoVex.Rig rig = optimizer.rig;
        // Builds ten frames of the current rig state. When a bone is given, its position in every
        // frame is shifted 0.1 along x. For example, Spine moves only the Spine bone's entry in
        // all ten frames.
        MotionGoal.ResultFrame[] Frames(HumanBodyBones? moved)
        {
            MotionGoal.ResultFrame[] frames = new MotionGoal.ResultFrame[10];
            for (int f = 0; f < frames.Length; f++)
            {
                frames[f] = Run.Frame(rig);
                if (moved != null) frames[f].positions[rig.getBoneDataIdxForMecanimPart(moved.Value)] += Vector3.right * 0.1f;
            }
            return frames;
        }
        // The target is the character as it stands.
        MotionGoal.ResultFrame still = Frames(null)[0];
        // The same still positions and rotations fill both pairs of pose dictionaries, and the
        // velocities come from the still frame as well. An unmoved frame set then matches the
        // target exactly, and any error comes only from the shifted bone.
        var positions = Enumerable.Range(0, rig.bones.Count).ToDictionary(b => b, b => still.positions[b]);
        var rotations = Enumerable.Range(0, rig.bones.Count).ToDictionary(b => b, b => still.rotations[b]);
        MotionGoalGenericPose goal = Scenes.Character.GetComponent<MotionGoalGenericPose>();
        goal.targetPose = new Pose(new System.Collections.Generic.List<Quaternion>(), new System.Collections.Generic.List<float>(), positions, rotations, positions, rotations, 0, 0) { bodyVelocities = still.velocities.ToList() };
        // The targets are taken from targetPose here, before updateOutputs scores frames against
        // them.
        goal.updateTargets(rig);
        double Fitness(HumanBodyBones moved)
        {
            goal.updateOutputs(rig, Frames(moved), 10);
            return goal.fitness;
        }
        // Spine and LeftUpperArm shifted by the same 0.1 give equal fitness to 4 decimals, so they
        // carry the same weight. The same shift on Chest must give lower fitness, so the chest's
        // error costs more.
        Assert.Equal(Fitness(HumanBodyBones.Spine), Fitness(HumanBodyBones.LeftUpperArm), 4);
        Assert.True(Fitness(HumanBodyBones.Chest) < Fitness(HumanBodyBones.Spine));
    }

    [Fact]
    public void APosingPastTheMiddleOfItsClipGetsReady()
    {
        Run.Scene("PoseAnimationEditor");
        PosingFromAnimation ending = Scenes.Character.GetComponent<PoseAnimationEditor>().endingPosing;
        // 0.75 is past the middle of the clip, so the posing has to report ready within the wait.
        ending.normalizedTime = 0.75f;
        Run.Until(() => ending.ready, 5);
        Assert.True(ending.ready);
    }

    [Fact]
    public void ASweepStepsItsGoalFieldThroughItsLimitsAndStartsOver()
    {
        Run.InTempDirectory(() =>
        {
            Run.Scene("PoseAnimationEditor");
            Run.For(0.1f);
            DataCollectionRun sweep = Scenes.Character.AddComponent<DataCollectionRun>();
            // There are no round files and zero runs, so only the goal field sweep is under test.
            sweep.simulationRoundFilenames = new string[0];
            sweep.numRuns = 0;
            sweep.modifiedMotionGoalClass = "MotionGoalGenericPose";
            sweep.modifiedMotionGoalField = "jointLocStd";
            sweep.motionGoalPropertyLowerLimit = 0.1f;
            sweep.motionGoalPropertyUpperLimit = 0.3f;
            // With 2 steps between 0.1 and 0.3, the values are the two limits. The three rounds
            // therefore read 0.1, 0.3, and then 0.1 again once the sweep starts over.
            sweep.motionGoalPropertySteps = 2;
            MotionGoalGenericPose goal = Scenes.Character.GetComponent<MotionGoalGenericPose>();
            DataRuns runs = Scenes.Character.AddComponent<DataRuns>();
            float[] values = new float[3];
            for (int i = 0; i < 3; i++)
            {
                sweep.startNewSimulationRound(Scenes.Character.GetComponent<PoseMotionOptimizer>(), Scenes.Character.GetComponent<PoseAnimationEditor>(), runs, true);
                values[i] = goal.jointLocStd;
            }
            Assert.Equal(0.1f, values[0], 4);
            Assert.Equal(0.3f, values[1], 4);
            Assert.Equal(0.1f, values[2], 4);
        });
    }

    [Fact]
    public void DataRunsGoesThroughBothRoundsOfEachRunAndProcessesTheRecordings()
    {
        Run.InTempDirectory(() =>
        {
            Run.Scene("DataRuns");
            Run.Until(() => File.Exists("dataRunLog.txt") && File.ReadLines("dataRunLog.txt").Contains("Collection finished"), 1200);
            string[] log = File.ReadAllLines("dataRunLog.txt");
            Assert.Equal("Collection finished", log.Last());
            // Two runs and four round lines mean each run went through both of its rounds.
            Assert.Equal(2, log.Count(l => l.StartsWith("Starting simulation: samples_")));
            Assert.Equal(4, log.Count(l => l.StartsWith("- Round")));
            string[] processed = Directory.GetFiles(".", "processed_samples__*").Select(Path.GetFileName).ToArray();
            Assert.Contains(processed, f => f.EndsWith("round_stand_to_crouch.txt"));
            Assert.Contains(processed, f => f.EndsWith("round_stand_to_arm_raised.txt"));
            // Each processed file's first line begins with two tab-separated zeros.
            Assert.All(processed, f => Assert.Matches(@"^0\t0\t", File.ReadLines(f).First()));
        });
    }
}
