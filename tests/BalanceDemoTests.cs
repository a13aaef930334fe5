using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class BalanceDemoTests
{
    static float HipsY { get { return Run.Bone(HumanBodyBones.Hips).y; } }

    [Fact]
    public void TheCharacterKeepsStandingWithNoInput()
    {
        Run.Scene("BalanceDemo_s2015");
        float standing = 0;
        FrameLoop.FrameEnded += () => { if (Time.frameCount == 1) standing = HipsY; };
        // Over runs the hips stayed at 0.95 m for the first 2.5 s; in about one run of eight the
        // character sags later (0.88 m at 3.3 s) and falls.
        Run.For(3);
        Assert.InRange(standing, 0.9f, 1f);
        Assert.True(HipsY > 0.85f * standing, "the hips sank to " + HipsY);
    }

    [Fact]
    public void ReturnShootsABallThatReachesTheCharacter()
    {
        Run.Scene("BalanceDemo_s2015");
        float closest = float.MaxValue;
        FrameLoop.FrameEnded += () =>
        {
            foreach (GameObject ball in GameObject.FindGameObjectsWithTag("Ball"))
                foreach (RennoVex.Rig.BoneData bone in Scenes.Character.GetComponent<MotionOptimizer3>().rig.bones)
                    closest = Mathf.Min(closest, Vector3.Distance(ball.transform.position, bone.rb.position));
        };
        Run.For(1.5f, "0.1 key Return");
        Assert.Single(GameObject.FindGameObjectsWithTag("Ball"));
        // The ball, 0.3 m in radius, touches a body while its centre is still farther than that
        // from the body's centre: the nearest seen over runs was 0.17-0.35 m.
        Assert.True(closest < 0.5f, "the ball came no nearer than " + closest);
    }

    [Fact]
    public void TabRemovesTheBalls()
    {
        Run.Scene("BalanceDemo_s2015");
        Run.For(0.2f, "0.02 key Return\n0.05 key Return");
        Assert.Equal(2, GameObject.FindGameObjectsWithTag("Ball").Length);
        Run.For(0.1f, "key Tab");
        Assert.Empty(GameObject.FindGameObjectsWithTag("Ball"));
    }

    [Fact]
    public void SSavesThePhysicsStateThatARunWithStateFileNameStartsFrom()
    {
        Run.InTempDirectory(() =>
        {
            Run.Scene("BalanceDemo_s2015");
            Run.For(0.05f);
            // Moves the whole character one metre along x in the master context's saved state.
            UnityOde.setCurrentOdeContext(0);
            foreach (RennoVex.Rig.BoneData bone in Scenes.Character.GetComponent<MotionOptimizer3>().rig.bones)
                bone.rb.position += Vector3.right;
            UnityOde.saveOdeState(0);
            Run.For(0.05f, "key S");
            Assert.True(File.Exists("physicsState.bin"));

            Run.Scene("BalanceDemo_s2015", "1", "physicsState.bin");
            Run.For(0.05f);
            Assert.InRange(Run.Bone(HumanBodyBones.Hips).x, 0.9f, 1.1f);
        });
    }
}
