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
        Assert.Equal(30f, rotate.transform.localRotation.eulerAngles.z, 2);

        rotate.speed = 10;
        Run.For(0.1f);
        float expected = (30 + Time.realtimeSinceStartup * 10) % 360;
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
        Assert.Equal(4f, cam.position.z, 3);

        Run.For(0.5f, "hold LeftAlt W");
        Assert.InRange(cam.position.z, 1.2f, 1.8f);
    }

    [Fact]
    public void BalanceDemoCameraFollowsItsTarget()
    {
        Run.Scene("Props");
        Transform cam = GameObject.Find("SimulationCamera").transform;
        Transform hips = GameObject.Find("Character").GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Hips);
        Run.For(0.5f);
        float startX = cam.position.x;
        hips.position += new Vector3(2, 0, 0);
        Run.For(3);
        Assert.Equal(startX + 2, cam.position.x, 1);
        Assert.Equal(1.5f, cam.position.y, 2);
    }
}
