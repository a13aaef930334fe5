/*
 * Loads the StairDismount scenes and checks input pushes on the character's physics bodies, read
 * through the rig of the character's MotionOptimizer. Each test loads a scene, lets it settle for
 * a moment, scripts keys and mouse clicks through Run.For, then checks body positions, speeds, or
 * the balance goal's debug text.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class StairDismountTests
{
    /// <summary>
    /// The rig is fetched from the current scene's character on every access, so it follows each
    /// scene load.
    /// </summary>
    static RennoVex.Rig Rig { get { return Scenes.Character.GetComponent<MotionOptimizer>().rig; } }

    static Vector3 Body(HumanBodyBones bone) { return Rig.mecanimBoneToBoneData[bone].rb.position; }

    [Fact]
    public void SpacePushesTheChestDownTheStairs()
    {
        Run.Scene("StairDismount");
        Run.For(0.2f);
        Vector3 chest = Body(HumanBodyBones.Chest);
        Run.For(0.4f, "key Space");
        // Within 0.4 seconds of Space, the chest's z must drop by more than 0.2.
        Assert.True(chest.z - Body(HumanBodyBones.Chest).z > 0.2f, "the chest went from " + chest + " to " + Body(HumanBodyBones.Chest));
    }

    [Fact]
    public void AClickOnEmptySpaceLetsTheRightClickPushGoOn()
    {
        Run.Scene("StairDismount2");
        Run.For(0.2f);
        // The pixel whose view ray passes nearest the chest.
        Vector3 chest = Body(HumanBodyBones.Chest);
        // The grid has 64 × 48 pixels spaced 16 apart. The distance of the chest from each view
        // ray is the length of the cross product of the ray's unit direction with the offset from
        // its origin to the chest.
        Vector2 pixel = System.Linq.Enumerable.Range(0, 64 * 48).Select(i => new Vector2(i % 64 * 16, i / 64 * 16))
            .OrderBy(p => { Ray r = Camera.main.ScreenPointToRay(p); return Vector3.Cross(r.direction, chest - r.origin).magnitude; }).First();
        // The left click comes the frame after the right one (input times are simulated time).
        string next = (Time.time + Time.fixedDeltaTime).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The right click lands at the chosen pixel. One fixed step later the mouse moves to (1,
        // 1), a left click follows there, and the chest must still be moving faster than 0.5.
        string log = Run.Logged(() => Run.For(0.4f, "mouse " + pixel.x + " " + pixel.y + "\nkey Mouse1\n" + next + " mouse 1 1\n" + next + " key Mouse0"));
        Assert.DoesNotContain("Exception", log);
        Assert.True(Rig.mecanimBoneToBoneData[HumanBodyBones.Chest].rb.velocity.magnitude > 0.5f, "the chest moves at " + Rig.mecanimBoneToBoneData[HumanBodyBones.Chest].rb.velocity);
    }

    [Fact]
    public void AnExplosionUnderTheCharacterThrowsItOutOfBalancingAndRRestartsIt()
    {
        Run.Scene("StairDismount3");
        Run.For(0.05f);
        Vector3 start = Body(HumanBodyBones.Hips);
        Run.For(0.5f, "mouse 512 200\nkey Mouse1");
        Assert.True(Rig.mecanimBoneToBoneData[HumanBodyBones.Hips].rb.velocity.magnitude > 2, "the hips move at " + Rig.mecanimBoneToBoneData[HumanBodyBones.Hips].rb.velocity);
        // The explosion must push the hips faster than 2 and leave the goal no longer reporting
        // Balancing.
        Assert.NotEqual("Balancing", Scenes.Character.GetComponent<MotionGoalBalanceInPose2>().debugs);
        Run.For(0.04f, "key R");
        // Within 0.04 seconds of R, the hips must be back within 0.1 of where they started.
        Assert.True(Vector3.Distance(start, Body(HumanBodyBones.Hips)) < 0.1f, "the hips are at " + Body(HumanBodyBones.Hips) + ", not " + start);
    }
}
