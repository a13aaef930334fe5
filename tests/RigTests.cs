/*
 * Builds the placeholder character's rig with ODE physics and checks rig bookkeeping and motion
 * helpers. It covers bone and freedom counts, round trips between motor angles and poses,
 * mirroring, motor driving, the TCB spline, pose velocities, soft thresholds and segment geometry,
 * and the pose set file. Most tests start from PlaceholderRig, which sets up one physics context
 * and ends with context 0 selected. Tests that load scenes go through Run.Scene. The pose set test
 * manages its own temporary working directory.
 */
using System.IO;
using System.Linq;
using RennoVex;
using UnityEngine;
using Xunit;

public class RigTests
{
    /// <summary>The placeholder character's rig, built as the optimizers build it, in one physics context.</summary>
    static Rig PlaceholderRig(bool extraHeadJoint = false)
    {
        // FrameLoop is reset before a new rig is built.
        FrameLoop.Reset();
        GameObject character = Placeholder.Character("Character", Vector3.zero);
        // Gravity and the ground plane are set while context ALLTHREADS is selected. The rig's
        // bodies and motors are created in that same state.
        UnityOde.initOde(1);
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        UnityOde.odeWorldSetGravity(0, -9.81f, 0);
        UnityOde.odeCreatePlane(0, 0, 1, 0, 0);
        Rig rig = new Rig();
        rig.targetCharacter = character.transform;
        rig.createPhysicsObjects = true;
        rig.extraHeadJoint = extraHeadJoint;
        rig.buildMecanimBipedRig(false);
        rig.setKinematic(false);
        rig.initJointMotors(1 / 60f, 10000, 1000, 1, 100);
        // Context 0 is left selected, the same one the motor-driving test steps with stepOde.
        UnityOde.setCurrentOdeContext(0);
        return rig;
    }

    static float[] AnglesWithinLimits(Rig rig, int seed)
    {
        // The fixed seed makes each call with the same seed give the same angles.
        System.Random random = new System.Random(seed);
        float[] angles = new float[rig.GetRigNumFreedoms()];
        foreach (Rig.BoneData b in rig.bones.Where(b => b.jointDef != null))
        {
            float[] lo = { b.jointDef.lostop, b.jointDef.lostop2, b.jointDef.lostop3 };
            float[] hi = { b.jointDef.histop, b.jointDef.histop2, b.jointDef.histop3 };
            // Each angle lies between 10% and 90% of the way from its low stop to its high stop,
            // so it stays clear of the limits. For stops of -90 and 90, a random value of 0.5
            // gives 0. Bones without a jointDef keep 0 at their indices.
            for (int k = 0; k < b.numFreedoms; k++) angles[b.firstAngleIndex + k] = Mathf.Lerp(lo[k], hi[k], 0.1f + 0.8f * (float)random.NextDouble());
        }
        return angles;
    }

    [Fact]
    public void TheRigHasABodyPerHumanoidBoneAndAnAnglePerJointFreedom()
    {
        Rig rig = PlaceholderRig();
        Assert.Equal(16, rig.bones.Count);
        Assert.All(rig.bones, b => Assert.Same(b, rig.odeBodyIdToBoneData[b.rb.BodyId]));
        Assert.Equal(rig.bones.Sum(b => b.numFreedoms), rig.GetRigNumFreedoms());
        // There are 4 hinge joints with 1 freedom each and 11 ball joints with 3, giving 37. The
        // root bone has no parent joint and adds none.
        Assert.Equal(4 * 1 + 11 * 3, rig.GetRigNumFreedoms());
        Assert.Equal(rig.bones.Where(b => b.parent != null).Sum(b => b.hinge != null ? 1 : 3), rig.GetRigNumFreedoms());
        // The head index is the Neck bone's index.
        Assert.Equal(rig.getHeadIndex(), rig.getBoneDataIdxForMecanimPart(HumanBodyBones.Neck));
        Assert.InRange(rig.bones.Sum(b => b.cachedMass), 50f, 90f);
        Assert.InRange(rig.getCharacterHeight(), 1.7f, 1.9f);

        Rig withHead = PlaceholderRig(true);
        Assert.Equal(17, withHead.bones.Count);
        // The extra head joint adds a 17th bone with 3 freedoms, giving 40.
        Assert.Equal(40, withHead.GetRigNumFreedoms());
    }

    [Fact]
    public void MotorAnglesPoseTheCharacterAndAreReadBackFromItOrFromAPoserRig()
    {
        Rig rig = PlaceholderRig();
        float[] target = AnglesWithinLimits(rig, 7);
        rig.motorAnglesToPose(target, true);

        float[] read = new float[target.Length];
        // Reading the angles back from the rig itself must give the targets to 2 decimals, and so
        // must the stepped pose read from the character.
        rig.poseToMotorAngles(rig, ref read);
        Assert.All(Enumerable.Range(0, target.Length), i => Assert.Equal(target[i], read[i], 2));
        rig.getCurrentSteppedPoseFromCharacter(ref read);
        Assert.All(Enumerable.Range(0, target.Length), i => Assert.Equal(target[i], read[i], 2));
        Assert.Empty(rig.findViolatedAngleLimits(target));

        // A rig without physics (a poser's) in the same pose gives the same angles.
        GameObject other = Placeholder.Character("Poser", new Vector3(3, 0, 0));
        Rig poser = new Rig { targetCharacter = other.transform };
        poser.buildMecanimBipedRig(false);
        // The poser rig is built without physics and placed 3 along x. Copying the pose onto it
        // and reading angles through the physical rig must give the targets to 1 decimal.
        Rig.copyPose(rig, poser, false);
        float[] fromPoser = new float[target.Length];
        rig.poseToMotorAngles(poser, ref fromPoser);
        Assert.All(Enumerable.Range(0, target.Length), i => Assert.Equal(target[i], fromPoser[i], 1));
    }

    [Fact]
    public void MirroredAnglesPoseTheMirrorImage()
    {
        Rig rig = PlaceholderRig();
        float[] pose = AnglesWithinLimits(rig, 3), mirrored = new float[pose.Length], twice = new float[pose.Length];
        rig.getMirroredAngles(pose, ref mirrored);
        rig.getMirroredAngles(mirrored, ref twice);
        // Mirroring twice must give back exactly the original angles.
        Assert.Equal(pose, twice);

        rig.motorAnglesToPose(pose, true);
        Vector3 leftHand = rig.mecanimBoneToBoneData[HumanBodyBones.LeftHand].rb.position;
        rig.motorAnglesToPose(mirrored, true);
        Vector3 rightHand = rig.mecanimBoneToBoneData[HumanBodyBones.RightHand].rb.position;
        // The mirror plane is x = 0. The right hand under the mirrored angles sits where the left
        // hand was under the original angles, with x negated.
        Assert.Equal(-leftHand.x, rightHand.x, 3);
        Assert.Equal(leftHand.y, rightHand.y, 3);
        Assert.Equal(leftHand.z, rightHand.z, 3);
    }

    [Fact]
    public void DrivenMotorsBringTheJointsToTheirTargetsAndHoldTheStandingPose()
    {
        Rig rig = PlaceholderRig();
        float[] target = new float[rig.GetRigNumFreedoms()];
        int knee = rig.mecanimBoneToBoneData[HumanBodyBones.LeftLowerLeg].firstAngleIndex;
        int elbow = rig.mecanimBoneToBoneData[HumanBodyBones.RightLowerArm].firstAngleIndex;
        target[elbow] = 90;
        // 120 steps of 1/60 second each take 2 seconds. Only the elbow target is non-zero here.
        for (int i = 0; i < 120; i++)
        {
            rig.driveMotorsToTarget(1 / 60f, target);
            UnityOde.stepOde(1 / 60f, true);
        }
        float[] pose = new float[target.Length];
        rig.getCurrentSteppedPoseFromCharacter(ref pose);
        Assert.Equal(90f, pose[elbow], 0);
        // With all other joints held at 0, the root body must stay between 0.9 and 1 in height,
        // still standing.
        Assert.InRange(rig.bones[0].rb.position.y, 0.9f, 1f);

        // The root is made kinematic before the knee is bent, so the knee target alone moves the
        // leg.
        rig.bones[0].rb.isKinematic = true;
        target[knee] = 60;
        for (int i = 0; i < 120; i++)
        {
            rig.driveMotorsToTarget(1 / 60f, target);
            UnityOde.stepOde(1 / 60f, true);
        }
        rig.getCurrentSteppedPoseFromCharacter(ref pose);
        Assert.Equal(60f, pose[knee], 0);
        // A 60 degree knee puts the left foot's z below -0.2.
        Assert.True(rig.mecanimBoneToBoneData[HumanBodyBones.LeftFoot].rb.position.z < -0.2f);
    }

    [Fact]
    public void TheTcbSplinePassesThroughItsKeys()
    {
        RecursiveTCBSpline spline = new RecursiveTCBSpline();
        spline.setState(0, 0);
        float[] values = { 0, 2, -1, 3 }, times = { 0, 1, 2, 3.5f };
        float time = 0;
        // Only keys 1 and 2 are stepped to. Each step is given the next key and the one after it,
        // both as times remaining from now.
        for (int key = 1; key < values.Length - 1; key++)
        {
            while (time < times[key] - 1e-4f)
            {
                // Steps are at most 0.1 long and are trimmed so they land exactly on the key time.
                // The 1e-4 margin keeps float drift from adding one tiny extra step.
                float dt = Mathf.Min(0.1f, times[key] - time);
                spline.step(dt, values[key], times[key] - time, values[key + 1], times[key + 1] - time);
                time += dt;
            }
            Assert.Equal(values[key], spline.currentValue, 3);
        }
        spline.save();
        spline.step(0.5f, 5, 1, 5, 2);
        // Restore undoes the step toward 5, so the value returns to -1, the key reached at time 2.
        spline.restore();
        Assert.Equal(-1f, spline.currentValue, 3);

        RecursiveTCBSpline linear = new RecursiveTCBSpline { linearMix = 1 };
        linear.setState(0, 10);
        linear.step(0.25f, 4, 1, 0, 2);
        // With linearMix 1, a quarter of the way in time toward a value of 4 gives exactly 1,
        // regardless of the 10 given to setState.
        Assert.Equal(1f, linear.currentValue, 4);
    }

    [Fact]
    public void TheSplineTestStepsThroughItsKeysAlsoWithAStepThatDoesNotDivideThem()
    {
        Run.Scene("SplineTest");
        SplineTest test = GameObject.Find("Spline").GetComponent<SplineTest>();
        // A step of 7 does not divide the spacing between the keys evenly, and the run must still
        // log no exception.
        test.step = 7;
        Assert.DoesNotContain("Exception", Run.Logged(() => Run.For(0.1f)));
        // The spline is a private field read by its name through reflection, so renaming that
        // field breaks this test.
        RecursiveTCBSpline spline = (RecursiveTCBSpline)typeof(SplineTest).GetField("spline", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(test);
        // The stepping ends at the last key but one.
        Assert.Equal(test.valuesAndTimes[test.valuesAndTimes.Length - 2].x, spline.currentValue, 1);
    }

    [Fact]
    public void PoseVelocitiesTakeTheShortWayBetweenRotationsOfEitherSign()
    {
        Rig rig = PlaceholderRig();
        Pose Turned(Quaternion hips)
        {
            var positions = new System.Collections.Generic.Dictionary<int, Vector3>();
            var rotations = new System.Collections.Generic.Dictionary<int, Quaternion>();
            for (int i = 0; i < rig.bones.Count; i++)
            {
                positions[i] = Vector3.zero;
                rotations[i] = i == 0 ? hips : Quaternion.identity;
            }
            return new Pose(new System.Collections.Generic.List<Quaternion>(), new System.Collections.Generic.List<float>(), positions, rotations, positions, rotations, 0, 0);
        }
        Quaternion back = Quaternion.AngleAxis(-5, Vector3.up);
        // The from rotation is -5 degrees about y but with every component negated. That is the
        // same rotation, written with the opposite sign.
        Pose from = Turned(new Quaternion(-back.x, -back.y, -back.z, -back.w)), to = Turned(Quaternion.AngleAxis(5, Vector3.up));
        to.getVelocitiesFromDifferenceTo(from, 1, rig);
        // From -5 to +5 degrees over 1 second is the short way of 10 degrees, about 0.1745 radians
        // per second about y.
        Assert.Equal(10 * Mathf.Deg2Rad, to.bodyAngularVelocities[0].y, 3);
    }

    [Fact]
    public void SoftThresholdsAndSegmentsFollowTheirRules()
    {
        Assert.Equal(0, Utils.dualSoftThresholdGt(0.5, 1, 2));
        // Between the two thresholds the value rises from 0 to 1. It is 0.5 halfway, at 1.5.
        Assert.Equal(0.5, Utils.dualSoftThresholdGt(1.5, 1, 2), 6);
        Assert.Equal(1, Utils.dualSoftThresholdGt(3, 1, 2));
        Assert.Equal(1, Utils.dualSoftThresholdLt(0.5, 1, 2));

        Vector3 a = Vector3.zero, b = new Vector3(2, 0, 0);
        Assert.Equal(new Vector3(1, 0, 0), GeometryUtils.closestPointOnLineSegment(new Vector3(1, 5, 0), a, b));
        Assert.Equal(b, GeometryUtils.closestPointOnLineSegment(new Vector3(9, 1, 0), a, b));
        // A point already within 0.1 of the segment is returned as it is. A farther one gives a
        // point 0.1 off the segment, toward it.
        Assert.Equal(new Vector3(1, 0.05f, 0), GeometryUtils.closestPointOnLineSegmentWithBuffer(new Vector3(1, 0.05f, 0), a, b, 0.1f));
        Assert.Equal(new Vector3(1, 0.1f, 0), GeometryUtils.closestPointOnLineSegmentWithBuffer(new Vector3(1, 5, 0), a, b, 0.1f));
        Assert.Equal(90f, GeometryUtils.fromToAngle2dShortest(new Vector2(1, 0), new Vector2(0, 1)), 3);
        // 350 degrees is 10 short of 360, so its closest wrap to 0 is -10.
        Assert.Equal(-10f, GeometryUtils.wrapAngleToClosest(350, 0), 3);
    }

    [Fact]
    public void PoseSetFromAnimationsWritesAPoseOfEveryAngleForEachSampledFrame()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string old = Directory.GetCurrentDirectory();
        // The pose set file is written to the current directory, so the test switches to a fresh
        // temporary one. The finally block resets FrameLoop and switches back even if an assertion
        // fails.
        Directory.SetCurrentDirectory(dir);
        try
        {
            Run.Scene("PoseSetFromAnimations");
            Run.For(2);
            string[] lines = File.ReadAllLines("poseset.txt");
            int poses = int.Parse(lines[1]), angles = int.Parse(lines[2]);
            Assert.Equal(37, angles);
            Assert.InRange(poses, 15, 40);
            // The file has three header lines and then one line per angle of each pose. For 20
            // poses that is 3 + 20 × 37 = 743 lines.
            Assert.Equal(3 + poses * angles, lines.Length);
            Assert.All(lines.Skip(3), l => Assert.Equal(0f, float.Parse(l), 2));
        }
        finally
        {
            FrameLoop.Reset();
            Directory.SetCurrentDirectory(old);
        }
    }
}
