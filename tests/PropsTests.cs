/*
 * Loads the Props scene and checks small interactive parts against it: a Rotate component, hiding
 * the instructions with H, the editor cameras' keyboard and mouse controls, their steady framing,
 * and a camera that follows the character's hips. Run.For advances the scene by a time while
 * replaying a script of input lines, each of which may start with a time.
 */
using UnityEngine;
using Xunit;

public class PropsTests
{
    [Fact]
    public void RotateTurnsItsObjectByItsSpeedOverRealTime()
    {
        Run.Scene("Props");
        Rotate rotate = GameObject.Find("Rotator").GetComponent<Rotate>();
        rotate.initial = 30;
        rotate.speed = 0;
        Run.For(0.1f);
        // With speed 0 the object sits at its initial angle of 30 degrees about z.
        Assert.Equal(30f, rotate.transform.localRotation.eulerAngles.z, 2);

        rotate.speed = 10;
        Run.For(0.1f);
        float expected = (30 + Time.realtimeSinceStartup * 10) % 360;
        // The measured angle may be up to 5 degrees past the expected one and at most 0.01 short
        // of it.
        Assert.InRange(Mathf.DeltaAngle(rotate.transform.localRotation.eulerAngles.z, expected), -5f, 0.01f);
    }

    [Fact]
    public void KeyHHidesTheInstructions()
    {
        Run.Scene("Props");
        Run.For(1, "0.5 key H");
        Assert.Null(GameObject.Find("Instructions"));
    }

    [Fact]
    public void HeldKeysMoveTheEditorCameraOnlyWhileItsActivateKeyIsHeld()
    {
        Run.Scene("Props");
        Transform cam = GameObject.Find("Main Camera").transform;
        Run.For(1, "0.2 hold W\n0.6 release W");
        // Holding W alone must leave the camera at z 4.
        Assert.Equal(4f, cam.position.z, 3);

        Run.For(0.5f, "hold LeftAlt W");
        // With LeftAlt held as well, half a second of W must bring z into the range from 1.2 to
        // 1.8.
        Assert.InRange(cam.position.z, 1.2f, 1.8f);
    }

    /// <summary>The heading, in degrees, of position seen from center.</summary>
    static float Heading(Vector3 position, Vector3 center)
    {
        // Atan2 of the x and z offsets gives 0 along +z and 90 along +x. A position of (1, 0, 0)
        // seen from the origin has heading 90.
        return Mathf.Atan2(position.x - center.x, position.z - center.z) * Mathf.Rad2Deg;
    }

    [Fact]
    public void TheMouseTurnsTheCamerasAroundTheirTargetsByItsMovementWhileTheirKeyIsHeld()
    {
        Run.Scene("Props");
        Transform main = GameObject.Find("Main Camera").transform, arena = GameObject.Find("Arena Camera").transform, poses = GameObject.Find("Pose Camera").transform;
        Vector3 hips = Run.Bone(HumanBodyBones.Hips), between = (GameObject.Find("Source").transform.position + GameObject.Find("Destination").transform.position) / 2;
        Run.For(0.1f, "mouse 500 384");
        float[] start = { Heading(main.position, hips), Heading(arena.position, hips), Heading(poses.position, between) };
        // 20 pixels at 0.1 degrees a pixel.
        Run.For(0.1f, "hold LeftAlt LeftShift\nmouse 520 384");
        float[] end = { Heading(main.position, hips), Heading(arena.position, hips), Heading(poses.position, between) };
        // Each camera must have turned 2 degrees about its own target, to one decimal, in either
        // direction.
        for (int i = 0; i < 3; i++) Assert.Equal(2f, Mathf.Abs(Mathf.DeltaAngle(start[i], end[i])), 1);
    }

    [Fact]
    public void TheEditorCamerasKeepTheirStartingViewOfTheirTargets()
    {
        Run.Scene("Props");
        Transform main = GameObject.Find("Main Camera").transform, poses = GameObject.Find("Pose Camera").transform;
        // Each looks a little beside its target.
        main.rotation *= Quaternion.Euler(0, 10, 0);
        poses.rotation = Quaternion.Euler(10, 170, 0);
        Quaternion mainStart = main.rotation, posesStart = poses.rotation;
        // The cameras must not turn within 0.1 seconds, so they keep the offset set above instead
        // of re-aiming at their targets.
        Run.For(0.1f);
        Assert.True(Quaternion.Angle(mainStart, main.rotation) < 0.1f, "the main camera turned by " + Quaternion.Angle(mainStart, main.rotation));
        Assert.True(Quaternion.Angle(posesStart, poses.rotation) < 0.1f, "the pose camera turned by " + Quaternion.Angle(posesStart, poses.rotation));
    }

    [Fact]
    public void BalanceDemoCameraFollowsItsTarget()
    {
        Run.Scene("Props");
        Transform cam = GameObject.Find("SimulationCamera").transform;
        Transform hips = GameObject.Find("Character").GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Hips);
        Run.For(0.5f);
        float startX = cam.position.x;
        // The hips are moved 2 along x. After 3 seconds the camera's x must be 2 more than before,
        // while its height stays at 1.5.
        hips.position += new Vector3(2, 0, 0);
        Run.For(3);
        Assert.Equal(startX + 2, cam.position.x, 1);
        Assert.Equal(1.5f, cam.position.y, 2);
    }
}
