using UnityEngine;
using Xunit;

public class Optimizer3ScenesTests
{
    static RennoVex.Rig Rig { get { return Scenes.Character.GetComponent<MotionOptimizer3>().rig; } }

    [Fact]
    public void HeldRightArrowMovesTheCharacterToTheScreensRight()
    {
        Run.Scene("ControlledLocomotion");
        Run.For(0.5f);
        float startX = Run.Bone(HumanBodyBones.Hips).x;
        // The camera looks along -z, so the screen's right is -x.
        // Over runs the hips moved 0.42-1.45 m with the key held and less than 0.04 m without it.
        Run.For(2.5f, "hold RightArrow");
        Assert.True(startX - Run.Bone(HumanBodyBones.Hips).x > 0.2f, "the hips moved only to x " + Run.Bone(HumanBodyBones.Hips).x);
    }

    [Fact]
    public void OnTheBallTheFeetStayOnItsTop()
    {
        Run.Scene("BalanceOnBall");
        Run.For(2);
        Vector3 top = GameObject.Find("Ball").transform.position + Vector3.up * 0.5f;
        Assert.True(Vector3.Distance(Rig.mecanimBoneToBoneData[HumanBodyBones.LeftFoot].rb.position, top) < 0.35f);
        Assert.True(Vector3.Distance(Rig.mecanimBoneToBoneData[HumanBodyBones.RightFoot].rb.position, top) < 0.35f);
    }

    [Fact]
    public void TheJuggledBallTouchesTheHead()
    {
        Run.Scene("Juggle");
        int touches = 0;
        FrameLoop.FrameEnded += () =>
        {
            Vector3 point, offset, normal;
            UnityOde.setCurrentOdeContext(0);
            if (UnityOde.odeGetContact(GameObject.Find("Ball").GetComponent<OdeBody>().BodyId, Rig.mecanimBoneToBoneData[HumanBodyBones.Neck].rb.BodyId, out point, out offset, out normal)) touches++;
        };
        Run.For(1.5f);
        Assert.True(touches > 0);
    }

    [Fact]
    public void ATwisterTargetEntersMotionOptimizer3sCost()
    {
        Run.Scene("Twister");
        MotionOptimizer3 optimizer = Scenes.Character.GetComponent<MotionOptimizer3>();
        Run.For(0.3f);
        double before = optimizer.currentStateCost;
        Run.For(0.05f, "mouse 600 200\nkey Alpha1");
        Assert.True(optimizer.currentStateCost > before + 100, "cost " + before + " became " + optimizer.currentStateCost);
        Run.For(0.05f, "hold LeftShift\nkey Alpha1");
        Assert.True(optimizer.currentStateCost < before + 50, "cost " + before + " became " + optimizer.currentStateCost);
    }
}
