/*
 * Scene tests for the MotionOptimizer3 demos: locomotion driven by the keyboard, balancing on a
 * ball, juggling, the Twister goal, and the balance and reach goals. The tests drive the scenes
 * with scripted input and check bone positions, contacts or the optimizer's cost. Tests that read
 * the rig or compute costs directly wait for the optimizer's threads and make context 0 current
 * first.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class Optimizer3ScenesTests
{
    /// <summary>
    /// The rig of the MotionOptimizer3 on the current scene's character.
    /// </summary>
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
        // The hips' x must fall by more than 0.2 m, a value between the measured ranges with and
        // without the key held.
        Assert.True(startX - Run.Bone(HumanBodyBones.Hips).x > 0.2f, "the hips moved only to x " + Run.Bone(HumanBodyBones.Hips).x);
    }

    [Fact]
    public void OnTheBallTheFeetStayOnItsTop()
    {
        Run.Scene("BalanceOnBall");
        Run.For(2);
        // The top of the ball is taken as 0.5 above its centre, and each foot must stay within
        // 0.35 of it.
        Vector3 top = GameObject.Find("Ball").transform.position + Vector3.up * 0.5f;
        Assert.True(Vector3.Distance(Rig.mecanimBoneToBoneData[HumanBodyBones.LeftFoot].rb.position, top) < 0.35f);
        Assert.True(Vector3.Distance(Rig.mecanimBoneToBoneData[HumanBodyBones.RightFoot].rb.position, top) < 0.35f);
    }

    [Fact]
    public void TheJuggledBallTouchesTheHead()
    {
        Run.Scene("Juggle");
        int touches = 0;
        // The handler runs at the end of every frame and counts frames in which the ball's body
        // touches the neck bone in context 0.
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
        // With the mouse at (600, 200), pressing Alpha1 must raise the cost by more than 100.
        // Pressing Alpha1 again with LeftShift held must bring it back under 50 above the first
        // value.
        Run.For(0.05f, "mouse 600 200\nkey Alpha1");
        Assert.True(optimizer.currentStateCost > before + 100, "cost " + before + " became " + optimizer.currentStateCost);
        Run.For(0.05f, "hold LeftShift\nkey Alpha1");
        Assert.True(optimizer.currentStateCost < before + 50, "cost " + before + " became " + optimizer.currentStateCost);

        // The hand height target is held against the hands.
        optimizer.WaitThreads();
        UnityOde.setCurrentOdeContext(0);
        MG_Twister_s2015 twister = Scenes.Character.GetComponent<MG_Twister_s2015>();
        // The target is set to the mean height of the two hands, and the cost there must be lower
        // than with the target at the neck's height.
        float hands = (Rig.mecanimBoneToBoneData[HumanBodyBones.LeftHand].rb.position.y + Rig.mecanimBoneToBoneData[HumanBodyBones.RightHand].rb.position.y) / 2;
        twister.handTargetY = hands;
        double atHands = twister.computeFrameSquaredCost(Rig, 0, out float variance);
        twister.handTargetY = Rig.mecanimBoneToBoneData[HumanBodyBones.Neck].rb.position.y;
        Assert.True(atHands < twister.computeFrameSquaredCost(Rig, 0, out variance), "a hand target at the hands costs " + atHands);
    }

    [Fact]
    public void TheBalanceGoalReadsItsPoseFileInAnyLocaleAndReachingStopsItsVelocityTerm()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // German formatting uses a comma as the decimal separator, so the scene must read its pose
        // file independently of the current culture to match values parsed with the invariant
        // culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Run.Scene("BalanceDemo_s2015");
            Run.For(0.05f);
        }
        finally
        {
            // The culture is restored even if loading fails, so later tests run under the original
            // culture.
            CultureInfo.CurrentCulture = culture;
        }
        MG_BalanceInPose_s2015 balance = Scenes.Character.GetComponent<MG_BalanceInPose_s2015>();
        // The test skips the file's first two lines and parses as many lines as the goal has
        // target angles.
        float[] angles = File.ReadLines(Scenes.Data("standing_pose.txt")).Skip(2).Take(balance.targetAngles.Length).Select(l => float.Parse(l, CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(angles, balance.targetAngles);

        Scenes.Character.GetComponent<MotionOptimizer3>().WaitThreads();
        UnityOde.setCurrentOdeContext(0);
        MG_Reach_s2015 reach = Scenes.Character.GetComponent<MG_Reach_s2015>();
        // Only the reach goal's cost is computed, yet the balance goal's scoreVelocity flips: true
        // while not reaching and false while reaching.
        reach.reaching = false;
        reach.computeFrameSquaredCost(Rig, 0, out float variance);
        Assert.True(balance.scoreVelocity);
        reach.reaching = true;
        reach.computeFrameSquaredCost(Rig, 0, out variance);
        Assert.False(balance.scoreVelocity);
    }
}
