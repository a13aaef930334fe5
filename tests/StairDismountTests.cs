using UnityEngine;
using Xunit;

public class StairDismountTests
{
    static RennoVex.Rig Rig { get { return Scenes.Character.GetComponent<MotionOptimizer>().rig; } }

    static Vector3 Body(HumanBodyBones bone) { return Rig.mecanimBoneToBoneData[bone].rb.position; }

    [Fact]
    public void SpacePushesTheChestDownTheStairs()
    {
        Run.Scene("StairDismount");
        Run.For(0.2f);
        Vector3 chest = Body(HumanBodyBones.Chest);
        Run.For(0.4f, "key Space");
        Assert.True(chest.z - Body(HumanBodyBones.Chest).z > 0.2f, "the chest went from " + chest + " to " + Body(HumanBodyBones.Chest));
    }

    [Fact]
    public void AnExplosionUnderTheCharacterThrowsItOutOfBalancingAndRRestartsIt()
    {
        Run.Scene("StairDismount3");
        Run.For(0.05f);
        Vector3 start = Body(HumanBodyBones.Hips);
        Run.For(0.5f, "mouse 512 200\nkey Mouse1");
        Assert.True(Rig.mecanimBoneToBoneData[HumanBodyBones.Hips].rb.velocity.magnitude > 2, "the hips move at " + Rig.mecanimBoneToBoneData[HumanBodyBones.Hips].rb.velocity);
        Assert.NotEqual("Balancing", Scenes.Character.GetComponent<MotionGoalBalanceInPose2>().debugs);
        Run.For(0.04f, "key R");
        Assert.True(Vector3.Distance(start, Body(HumanBodyBones.Hips)) < 0.1f, "the hips are at " + Body(HumanBodyBones.Hips) + ", not " + start);
    }
}
