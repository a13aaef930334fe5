/*
 * Unit tests for the physics bindings, run against fresh physics contexts without a scene. World
 * resets the frame loop and sets up the contexts with gravity and a ground plane. Ball and Jointed
 * then create bodies in every context at once. The tests step the simulation and check resting
 * heights, contacts, saved and restored state, state files, and stepping contexts on worker
 * threads. They also cover motored hinge and angular-motor joints and the refusal of bad input.
 * Context 0 is left current after each helper, so single-context calls in the tests act on it.
 */
using System.Threading;
using RennoVex;
using UnityEngine;
using Xunit;

public class PhysicsTests
{
    /// <summary>An empty scene and n fresh physics contexts with gravity and a ground plane, as the optimizers set them up.</summary>
    static void World(int contexts)
    {
        FrameLoop.Reset();
        // The ALLTHREADS setting applies gravity and the ground plane to every context, and
        // context 0 is made current again afterwards.
        Assert.True(UnityOde.initOde(contexts));
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        UnityOde.odeWorldSetGravity(0, -9.81f, 0);
        UnityOde.odeCreatePlane(0, 0, 1, 0, 0);
        UnityOde.setCurrentOdeContext(0);
    }

    /// <summary>A ball as the balance demos create one: in every context, a body and a sphere of density 400.</summary>
    static OdeBody Ball(Vector3 position, float radius)
    {
        // Creating the body while ALLTHREADS is current makes it exist in every context. Saving
        // the state afterwards records the ball at its start.
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        GameObject g = new GameObject();
        g.tag = "Ball";
        OdeBody body = g.AddComponent<OdeBody>();
        OdeGeomSphere geom = g.AddComponent<OdeGeomSphere>();
        geom.radius = radius;
        geom.SetDensity(400);
        body.position = position;
        body.updateTransfromFromPhysics();
        UnityOde.saveOdeState();
        UnityOde.setCurrentOdeContext(0);
        return body;
    }

    static void Step(int n, float dt = 0.01f)
    {
        // Every step must report success, so a failed step fails the test.
        for (int i = 0; i < n; i++) Assert.True(UnityOde.stepOde(dt, true));
    }

    [Fact]
    public void ABallFallsOntoTheGroundAndRestsAtItsRadiusTouchingIt()
    {
        World(1);
        OdeBody ball = Ball(new Vector3(0, 2, 0), 0.3f);
        // Mass = density * 4/3 * pi * r^3 = 400 * 4.18879 * 0.027, about 45.24.
        Assert.Equal(400 * 4f / 3f * Mathf.PI * 0.027f, ball.mass, 1);
        // 300 steps of 0.01 s are 3 s, enough for the ball to settle with its centre at its
        // radius, 0.3.
        Step(300);
        Assert.Equal(0.3f, ball.position.y, 2);
        Assert.True(ball.velocity.magnitude < 0.01f);

        int contacts = UnityOde.odeGetContactCount();
        Assert.True(contacts > 0);
        UnityOde.odeGetContactInfo(0, out int body1, out int body2, out Vector3 pos, out Vector3 normal, out Vector3 vel);
        // The contact pairs the ball with body id 0. Both ids are sorted first because their order
        // is not fixed.
        Assert.Equal(new[] { 0, ball.BodyId }, new[] { body1, body2 }.OrderBy());
        Assert.Equal(0f, pos.y, 2);
        // Only the size of the normal's y part is checked, since the contact may point either way.
        Assert.Equal(1f, Mathf.Abs(normal.y), 3);
    }

    [Fact]
    public void ASceneBoxBecomesStaticGroundThatABallLandsOn()
    {
        World(2);
        GameObject box = new GameObject("Step");
        box.transform.position = new Vector3(0, 0.5f, 0);
        box.transform.localScale = new Vector3(2, 1, 2);
        box.AddComponent<SceneBox>();
        // The box is 2 by 1 by 2 and centred at y = 0.5, so its top is at 1. One frame lets the
        // SceneBox component give it a physics body.
        FrameLoop.Step();

        OdeBody ball = Ball(new Vector3(0.2f, 3, 0), 0.25f);
        Step(300);
        // The ball rests on the box's top: 1 + 0.25 = 1.25. The box's body is still at 0.5, so it
        // did not move.
        Assert.Equal(1.25f, ball.position.y, 2);
        Assert.Equal(0.5f, box.GetComponent<OdeBody>().position.y, 4);

        // Context 1 has its own ball and box, and stepping it alone must give the same resting
        // height.
        UnityOde.setCurrentOdeContext(1);
        Step(300);
        Assert.Equal(1.25f, ball.position.y, 2);
        UnityOde.setCurrentOdeContext(0);
    }

    [Fact]
    public void RestoringASavedStatePutsTheBallBackAndAFileKeepsIt()
    {
        World(1);
        OdeBody ball = Ball(new Vector3(0, 2, 0), 0.3f);
        UnityOde.odeBodySetLinearVel(ball.BodyId, 1, 0, 0);
        Step(10);
        UnityOde.saveOdeState(3);
        Vector3 saved = ball.position, savedVel = ball.velocity;
        Step(50);
        Assert.NotEqual(saved, ball.position);

        // Restoring slot 3 puts back the exact position and velocity. Slot 42 was never saved, so
        // restoring it fails.
        Assert.True(UnityOde.restoreOdeState(3));
        Assert.Equal(saved, ball.position);
        Assert.Equal(savedVel, ball.velocity);
        Assert.False(UnityOde.restoreOdeState(42));

        string file = System.IO.Path.GetTempFileName();
        PinnedArray<float> extra = new PinnedArray<float>(new[] { 1.5f, -2f });
        // Slot 3 is written to the file with 2 extra floats. After 50 more steps, the file is
        // loaded into slot 4, which is restored, and the extra floats are read back.
        Assert.True(UnityOde.saveOdeStateToFile(file, 3, 2, extra));
        Step(50);
        PinnedArray<float> read = new PinnedArray<float>(2);
        Assert.True(UnityOde.loadOdeStateFromFile(file, 4, 2, read));
        Assert.True(UnityOde.restoreOdeState(4));
        Assert.Equal(saved, ball.position);
        Assert.Equal(new[] { 1.5f, -2f }, read.arr);
        // A missing file makes the load return false.
        Assert.False(UnityOde.loadOdeStateFromFile(file + ".missing", 4, 0));
    }

    [Fact]
    public void ContextsSteppedOnWorkerThreadsEndInTheSameStateAsOneSteppedAlone()
    {
        World(3);
        OdeBody ball = Ball(new Vector3(0, 2, 0), 0.3f);
        // The velocity is set in every context so all three start from the same state.
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        UnityOde.odeBodySetLinearVel(ball.BodyId, 2, 1, 0.5f);
        UnityOde.setCurrentOdeContext(0);

        var manager = new WorkerThreadManager(2);
        Vector3[] results = new Vector3[3];
        // Each call steps one context 200 times and records the ball's position read while that
        // context is current. Context 0 runs on the test thread, and contexts 1 and 2 run on the
        // two workers.
        WaitCallback work = o =>
        {
            int ctx = (int)o;
            UnityOde.setCurrentOdeContext(ctx);
            for (int i = 0; i < 200; i++) UnityOde.stepOde(0.01f, false);
            results[ctx] = ball.position;
        };
        manager.submit(work, 1);
        manager.submit(work, 2);
        work(0);
        manager.waitAll();
        // The results are compared exactly, not within a tolerance.
        Assert.Equal(results[0].x, results[1].x);
        Assert.Equal(results[0].y, results[1].y);
        Assert.Equal(results[0].x, results[2].x);
        Assert.Equal(results[0].z, results[2].z);
        // The ball must have moved more than 1 m along x.
        Assert.True(results[0].x > 1);
    }

    [Fact]
    public void AWorkerWhoseWorkThrowsTakesTheNextWork()
    {
        var manager = new WorkerThreadManager(1);
        bool ran = false;
        string log = Run.Logged(() =>
        {
            // The first work throws. The test then expects the message in the log, the next work
            // to run, and no thread left busy.
            manager.submit(o => { throw new System.InvalidOperationException("work failed"); }, null);
            manager.waitAll();
            manager.submit(o => ran = true, null);
            manager.waitAll();
        });
        Assert.Contains("work failed", log);
        Assert.True(ran);
        Assert.Equal(0, manager.nThreadsBusy());
    }

    /// <summary>A 10 kg bar hanging from a kinematic body by a motored joint, without gravity.</summary>
    static T Jointed<T>(OdeJointDefinition def, out OdeBody child) where T : OdeJoint
    {
        World(1);
        UnityOde.odeWorldSetGravity(0, 0, 0);
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        GameObject p = new GameObject("Shoulder");
        p.transform.position = new Vector3(0, 2, 0);
        OdeBody parent = p.AddComponent<OdeBody>();
        parent.isKinematic = true;
        GameObject g = new GameObject("Arm");
        g.transform.position = new Vector3(0, 1, 0);
        child = g.AddComponent<OdeBody>();
        OdeGeomBox bar = g.AddComponent<OdeGeomBox>();
        bar.lengths = new Vector3(0.1f, 1, 0.1f);
        bar.SetDensity(1000);
        T joint = g.AddComponent<T>();
        joint.def = def;
        joint.attach(parent, child, new Vector3(0, 1.5f, 0));
        joint.setMotorParams(0.01f, 10000, 1000, 1, 1000);
        UnityOde.setCurrentOdeContext(0);
        return joint;
    }

    static void DriveTo(OdeJoint joint, float[] target, int steps)
    {
        PinnedArray<int> ids = new PinnedArray<int>(new[] { joint.JointId });
        PinnedArray<float> velocities = new PinnedArray<float>(target.Length);
        for (int i = 0; i < steps; i++)
        {
            UnityOde.odeJointGetMotorAnglesDegrees(joint.JointId, out Vector3 angles);
            // Each motor velocity is the remaining angle divided by 0.05, so it aims to close the
            // gap in 0.05 s and slows down as the angle nears its target.
            for (int a = 0; a < target.Length; a++) velocities[a] = (target[a] - angles[a]) / 0.05f;
            UnityOde.setMotorVelocities(1, ids, velocities);
            UnityOde.stepOde(0.01f, true);
        }
    }

    [Fact]
    public void AHingeMotorDrivenTowardAnAngleReachesItAndItsAngleFollowsTheBodies()
    {
        OdeJointHinge hinge = Jointed<OdeJointHinge>(new OdeJointDefinition { type = OdeJointDefinition.Type.Hinge, axis = Vector3.right, lostop = -90, histop = 90 }, out OdeBody arm);
        DriveTo(hinge, new[] { 40f }, 200);
        UnityOde.odeJointGetMotorAnglesDegrees(hinge.JointId, out Vector3 angles);
        // The angle is compared with a precision of 0 decimal places, so it must round to 40
        // degrees.
        Assert.Equal(40f, angles.x, 0);
        // The angle the joint reports must match the angle computed from the body rotations, with
        // the parent at identity.
        Assert.Equal(UnityOde.odeJointGetHingeAngle(hinge.JointId), UnityOde.odeJointGetHingeAngleFromBodyRotations(hinge.JointId, Quaternion.identity, arm.rotation), 3);
        Assert.Equal(10f, arm.mass, 3);

        DriveTo(hinge, new[] { 150f }, 300);
        UnityOde.odeJointGetMotorAnglesDegrees(hinge.JointId, out angles);
        // 150 degrees is past the histop of 90, so the angle must stop between 80 and 95.
        Assert.InRange(angles.x, 80f, 95f);
    }

    [Fact]
    public void AnAngularMotorReachesThreeTargetAnglesAndIsClampedAtItsStops()
    {
        // The three axes have stops of plus or minus 60, 45 and 30 degrees.
        OdeJointAMotor motor = Jointed<OdeJointAMotor>(new OdeJointDefinition { axis = Vector3.right, axis3 = Vector3.forward, lostop = -60, histop = 60, lostop2 = -45, histop2 = 45, lostop3 = -30, histop3 = 30 }, out OdeBody arm);
        DriveTo(motor, new[] { 20f, -15f, 10f }, 300);
        UnityOde.odeJointGetMotorAnglesDegrees(motor.JointId, out Vector3 angles);
        Assert.Equal(20f, angles.x, 0);
        Assert.Equal(-15f, angles.y, 0);
        Assert.Equal(10f, angles.z, 0);

        UnityOde.odeJointGetAMotorAnglesFromBodyRotations(motor.JointId, Quaternion.identity, arm.rotation, out Vector3 radians);
        // The angle from the body rotations is in radians, so the degrees are converted before
        // comparing.
        Assert.Equal(angles.y * Mathf.Deg2Rad, radians.y, 3);

        DriveTo(motor, new[] { 0f, 0f, 80f }, 300);
        UnityOde.odeJointGetMotorAnglesDegrees(motor.JointId, out angles);
        // 80 degrees is past the third axis's stop of 30, so that angle must stay between 25 and
        // 33.
        Assert.InRange(angles.z, 25f, 33f);
        PinnedArray<float> velocities = new PinnedArray<float>(new[] { 10f, 10f, 10f });
        UnityOde.clampControlVelocitiesAtStops(1, new PinnedArray<int>(new[] { motor.JointId }), velocities);
        // Clamping zeroes only the velocity of the axis sitting at its stop, and the other two
        // keep their 10.
        Assert.Equal(new[] { 10f, 10f, 0f }, velocities.arr);
    }

    [Fact]
    public void BadInputIsRefusedWithoutEndingTheProcess()
    {
        World(1);
        OdeBody ball = Ball(new Vector3(0, 2, 0), 0.3f);
        // A zero quaternion is refused. (0, 0, 0, 2) is accepted and leaves the body at identity
        // rotation, as checked at the end.
        Assert.False(UnityOde.odeBodySetQuaternion(ball.BodyId, new Quaternion(0, 0, 0, 0), false));
        Assert.True(UnityOde.odeBodySetQuaternion(ball.BodyId, new Quaternion(0, 0, 0, 2), false));
        UnityOde.odeMassSetSphere(ball.BodyId, 0, 0.3f);
        UnityOde.odeJointAttach(UnityOde.odeJointCreateBall(), ball.BodyId, ball.BodyId);
        // After a zero mass and a joint attaching the ball to itself, a step of length 0 returns
        // false. The later steps must still succeed, and the ball must keep a positive mass.
        Assert.False(UnityOde.stepOde(0, false));
        Step(10);
        Assert.True(ball.mass > 0);
        Assert.Equal(Quaternion.identity, ball.rotation);
    }
}

static class OrderExtensions
{
    /// <summary>
    /// Returns a sorted copy and leaves the input array unchanged. The contact test uses it to
    /// compare body ids in either order.
    /// </summary>
    public static int[] OrderBy(this int[] a)
    {
        int[] b = (int[])a.Clone();
        System.Array.Sort(b);
        return b;
    }
}
