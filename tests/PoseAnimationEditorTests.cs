using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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
            optimizer.SimulationFinished += () => finished++;
            // The rounds run on worker threads while the frames go on, which take far less time.
            Run.Until(() => finished > 0, 1200);
            Assert.Equal(1, finished);
            string[] results = File.ReadAllLines("results.txt");
            Assert.Equal(2, results.Length);
            Assert.All(results, line => Assert.Matches(@"^round_stand_to_crouch\.txt;[0-9.]+;[0-9.E+-]+$", line));
            // The pose goal targets the round's ending pose, crouched.
            Assert.InRange(Scenes.Character.GetComponent<MotionGoalGenericPose>().targetPose.jointBodyPositions[0].y, 0.5f, 0.7f);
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
            Assert.Equal(2, log.Count(l => l.StartsWith("Starting simulation: samples_")));
            Assert.Equal(4, log.Count(l => l.StartsWith("- Round")));
            string[] processed = Directory.GetFiles(".", "processed_samples__*").Select(Path.GetFileName).ToArray();
            Assert.Contains(processed, f => f.EndsWith("round_stand_to_crouch.txt"));
            Assert.Contains(processed, f => f.EndsWith("round_stand_to_arm_raised.txt"));
            Assert.All(processed, f => Assert.Matches(@"^0\t0\t", File.ReadLines(f).First()));
        });
    }
}
