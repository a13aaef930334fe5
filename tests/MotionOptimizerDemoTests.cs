using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class MotionOptimizerDemoTests
{
    static float HipsY { get { return Run.Bone(HumanBodyBones.Hips).y; } }

    [Fact]
    public void BalanceDemoKeepsTheCharacterStanding()
    {
        Run.Scene("BalanceDemo");
        Run.For(3);
        Assert.True(HipsY > 0.8f, "the hips sank to " + HipsY);
    }

    [Fact]
    public void TheBodiesStayJoinedWhileTheOptimizerDrivesTheFallenCharacter()
    {
        Run.Scene("Goals", "MotionGoalUpright");
        float farthest = 0;
        FrameLoop.FrameEnded += () => farthest = Mathf.Max(farthest, Vector3.Distance(Run.Bone(HumanBodyBones.Head), Run.Bone(HumanBodyBones.Hips)));
        Run.For(4);
        Assert.True(farthest < 1, "the head came " + farthest + " m from the hips");
    }

    [Fact]
    public void ReturnShootsABallThatReachesTheCharacter()
    {
        Run.Scene("BalanceDemo");
        float closest = float.MaxValue;
        FrameLoop.FrameEnded += () =>
        {
            foreach (GameObject ball in GameObject.FindGameObjectsWithTag("Ball"))
                foreach (RennoVex.Rig.BoneData bone in Scenes.Character.GetComponent<MotionOptimizer>().rig.bones)
                    closest = Mathf.Min(closest, Vector3.Distance(ball.transform.position, bone.rb.position));
        };
        Run.For(2, "0.1 key Return");
        Assert.Single(GameObject.FindGameObjectsWithTag("Ball"));
        // The ball, 0.3 m in radius, touches a body while its centre is still farther than that
        // from the body's centre: the nearest seen over runs was 0.17-0.43 m.
        Assert.True(closest < 0.5f, "the ball came no nearer than " + closest);
    }

    [Fact]
    public void AltSpaceStartsThrowingBalls()
    {
        Run.Scene("BalanceDemo");
        // A ball that knocks the character down before the next one restarts the run, which
        // clears the balls, so every frame is looked at.
        bool thrown = false;
        FrameLoop.FrameEnded += () => thrown |= GameObject.FindGameObjectsWithTag("Ball").Length > 0;
        Run.For(4.2f, "0.1 hold LeftAlt\n0.1 key Space\n0.2 release LeftAlt");
        Assert.True(thrown);
    }

    [Fact]
    public void TheResetButtonRestartsFromTheFirstPoseAndTheCharacterStandsAgain()
    {
        Run.Scene("BalanceDemo");
        Run.For(0.1f);
        Vector3 first = Run.Bone(HumanBodyBones.Hips);
        Run.For(2.5f, "0.1 key Return");
        Assert.True(Vector3.Distance(first, Run.Bone(HumanBodyBones.Hips)) > 0.3f, "the ball did not move the character");
        // The 50-sample mode with the balancing guess, which needs no learned database.
        Run.For(0.05f, "click Real-time mode based on learned results\nkey Tab\nclick Reset");
        Assert.True(Vector3.Distance(first, Run.Bone(HumanBodyBones.Hips)) < 0.1f, "the hips are at " + Run.Bone(HumanBodyBones.Hips));
        Run.For(2);
        Assert.True(HipsY > 0.8f, "the hips sank to " + HipsY);
    }

    [Fact]
    public void BalanceDemoStatisticsLogsEachSettingInsideItsFolder()
    {
        Run.InTempDirectory(() =>
        {
            Run.Scene("BalanceDemoStatistics");
            // No ball: every iteration keeps its balance, the last one of a setting too.
            GameObject.Find("BalanceDemoStatistics").GetComponent<BalanceDemoStatistics>().framesBeforeBallThrow = 1000;
            // The settings with 5 and 10 samples finish first.
            Run.For(10);
            string folder = Assert.Single(Directory.GetDirectories(".", "statistics_*"));
            Assert.Empty(Directory.GetFiles("."));
            string[] log = File.ReadAllLines(Path.Combine(folder, "statistics_log.csv"));
            Assert.StartsWith("Date,Time,Sim #,Success %,Avg f,", log[0]);
            Assert.True(log.Length >= 3, string.Join("\n", log));
            Assert.Equal(new[] { "0", "5" }, new[] { log[1].Split(',')[2], log[1].Split(',').Last() });
            Assert.Equal(new[] { "1", "10" }, new[] { log[2].Split(',')[2], log[2].Split(',').Last() });
            Assert.Equal("1.00000", log[1].Split(',')[3]);
            Assert.True(File.Exists(Path.Combine(folder, "statistics-1.csv")));
        });
    }
}
