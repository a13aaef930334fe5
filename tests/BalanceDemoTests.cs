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
        // Without the optimizer's control the character falls over in under four seconds.
        Run.For(4.5f);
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
        Assert.True(closest < 0.45f, "the ball came no nearer than " + closest);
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
