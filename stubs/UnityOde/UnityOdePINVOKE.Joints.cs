// Replacement, in C#, of the native physics plug-in: UnityOdePINVOKE's joint members over ODE, and
// the wrapper's joint-motor helpers (angles and velocities in degrees). Angular motors in Euler mode
// are run as ODE user-mode motors: before each step the wrapper sets their three axes (axis 0 fixed
// in the first body, axis 2 in the second, axis 1 across both) and their angles, computed from the
// body rotations, so ODE's stops act on the same angles the wrapper reports.
using System;
using System.Runtime.InteropServices;
using UnityOdePlugin;

public static partial class UnityOdePINVOKE
{
    delegate IntPtr JointMaker(IntPtr world, IntPtr group);

    static int CreateJoint(JointMaker make)
    {
        if (contexts == null) return 0;
        int id;
        lock (idLock) id = nextJointId++;
        EachContext(ctx =>
        {
            IntPtr j = make(ctx.world, IntPtr.Zero);
            Ode.dJointSetData(j, (IntPtr)id);
            OdeContext.Put(ctx.joints, id, new JointInfo { joint = j, type = Ode.dJointGetType(j) });
        });
        return id;
    }

    public static int odeJointCreateBall() { return CreateJoint(Ode.dJointCreateBall); }
    public static int odeJointCreateHinge() { return CreateJoint(Ode.dJointCreateHinge); }
    public static int odeJointCreateSlider() { return CreateJoint(Ode.dJointCreateSlider); }
    public static int odeJointCreateUniversal() { return CreateJoint(Ode.dJointCreateUniversal); }
    public static int odeJointCreateHinge2() { return CreateJoint(Ode.dJointCreateHinge2); }
    public static int odeJointCreatePR() { return CreateJoint(Ode.dJointCreatePR); }
    public static int odeJointCreatePU() { return CreateJoint(Ode.dJointCreatePU); }
    public static int odeJointCreatePiston() { return CreateJoint(Ode.dJointCreatePiston); }
    public static int odeJointCreateFixed() { return CreateJoint(Ode.dJointCreateFixed); }
    public static int odeJointCreateAMotor() { return CreateJoint(Ode.dJointCreateAMotor); }
    public static int odeJointCreateLMotor() { return CreateJoint(Ode.dJointCreateLMotor); }
    public static int odeJointCreatePlane2D() { return CreateJoint(Ode.dJointCreatePlane2D); }

    /// <summary>Attaches the joint to two bodies (0 for the static world); a body cannot be joined to itself.</summary>
    public static void odeJointAttach(int jointId, int bodyId1, int bodyId2)
    {
        if (contexts == null || (bodyId1 == bodyId2 && bodyId1 != 0)) return;
        EachJoint(jointId, (j, ctx) => Ode.dJointAttach(j.joint, ctx.Body(bodyId1), ctx.Body(bodyId2)));
    }

    public static int odeJointGetType(int jointId)
    {
        JointInfo j = GetJoint(jointId);
        return j == null ? 0 : j.type;
    }

    public static int odeJointGetBody(int jointId, int index)
    {
        JointInfo j = GetJoint(jointId);
        return j == null || index < 0 || index > 1 ? 0 : BodyId(Ode.dJointGetBody(j.joint, index));
    }

    static void JointVector(int jointId, Action<IntPtr, double[]> get, out float x, out float y, out float z)
    {
        JointInfo j = GetJoint(jointId);
        double[] r = new double[4];
        if (j != null) get(j.joint, r);
        x = (float)r[0];
        y = (float)r[1];
        z = (float)r[2];
    }

    public static void odeJointSetBallAnchor(int jointId, float x, float y, float z)
    {
        if (contexts != null && Finite(x, y, z)) EachJoint(jointId, (j, ctx) => Ode.dJointSetBallAnchor(j.joint, x, y, z));
    }

    public static void odeJointGetBallAnchor(int jointId, out float x, out float y, out float z) { JointVector(jointId, Ode.dJointGetBallAnchor, out x, out y, out z); }
    public static void odeJointGetBallAnchor2(int jointId, out float x, out float y, out float z) { JointVector(jointId, Ode.dJointGetBallAnchor2, out x, out y, out z); }

    public static void odeJointSetHingeAnchor(int jointId, float x, float y, float z)
    {
        if (contexts != null && Finite(x, y, z)) EachJoint(jointId, (j, ctx) => Ode.dJointSetHingeAnchor(j.joint, x, y, z));
    }

    /// <summary>Sets the axis (global coordinates) and remembers it, and the bodies' relative rotation, for angles from given rotations.</summary>
    public static void odeJointSetHingeAxis(int jointId, float x, float y, float z)
    {
        if (contexts == null || !Finite(x, y, z) || x * x + y * y + z * z < 1e-12) return;
        EachJoint(jointId, (j, ctx) =>
        {
            Ode.dJointSetHingeAxis(j.joint, x, y, z);
            QuatD q1 = BodyRotation(Ode.dJointGetBody(j.joint, 0)), q2 = BodyRotation(Ode.dJointGetBody(j.joint, 1));
            j.hingeAxisInBody1 = q1.Conjugate.Rotate(new Vec3D(x, y, z)).Normalized;
            j.hingeInitial = q1.Conjugate * q2;
        });
    }

    public static void odeJointGetHingeAnchor(int jointId, out float x, out float y, out float z) { JointVector(jointId, Ode.dJointGetHingeAnchor, out x, out y, out z); }
    public static void odeJointGetHingeAnchor2(int jointId, out float x, out float y, out float z) { JointVector(jointId, Ode.dJointGetHingeAnchor2, out x, out y, out z); }
    public static void odeJointGetHingeAxis(int jointId, out float x, out float y, out float z) { JointVector(jointId, Ode.dJointGetHingeAxis, out x, out y, out z); }

    public static float odeJointGetHingeAngle(int jointId)
    {
        JointInfo j = GetJoint(jointId);
        return j == null || j.type != Ode.dJointTypeHinge ? 0 : (float)Ode.dJointGetHingeAngle(j.joint);
    }

    public static float odeJointGetHingeAngleRate(int jointId)
    {
        JointInfo j = GetJoint(jointId);
        return j == null || j.type != Ode.dJointTypeHinge ? 0 : (float)Ode.dJointGetHingeAngleRate(j.joint);
    }

    static QuatD BodyRotation(IntPtr body) { return body == IntPtr.Zero ? QuatD.Identity : QuatD.Read(Ode.dBodyGetQuaternion(body)).Normalized; }

    /// <summary>The hinge angle (radians) the bodies would have at these rotations, by ODE's rule.</summary>
    static double HingeAngle(JointInfo j, QuatD q1, QuatD q2)
    {
        QuatD rel = q1.Conjugate * q2 * j.hingeInitial.Conjugate;
        Vec3D u = new Vec3D(rel.x, rel.y, rel.z);
        double sin = Math.Sqrt(Vec3D.Dot(u, u));
        double theta = Vec3D.Dot(u, j.hingeAxisInBody1) >= 0 ? 2 * Math.Atan2(sin, rel.w) : 2 * Math.Atan2(sin, -rel.w);
        if (theta > Math.PI) theta -= 2 * Math.PI;
        return -theta;
    }

    public static float odeJointGetHingeAngleFromBodyRotations(int jointId, IntPtr nativeQ1, IntPtr nativeQ2)
    {
        JointInfo j = GetJoint(jointId);
        if (j == null || j.type != Ode.dJointTypeHinge || nativeQ1 == IntPtr.Zero || nativeQ2 == IntPtr.Zero) return 0;
        QuatD q1 = QuatD.ReadFloats(nativeQ1), q2 = QuatD.ReadFloats(nativeQ2);
        if (!Finite(q1.w, q1.x, q1.y, q1.z, q2.w, q2.x, q2.y, q2.z)) return 0;
        return (float)HingeAngle(j, q1.Normalized, q2.Normalized);
    }

    // ---------------------------------------------------------------- angular motors

    /// <summary>
    /// The Euler angles (radians) of the second body relative to the first, from the reference
    /// orientation, about axis 0, then axis 1, then axis 2; signed as ODE signs motor angles (the
    /// first body relative to the second). Also gives the three axes in world coordinates.
    /// </summary>
    static Vec3D EulerAngles(JointInfo j, QuatD q1, QuatD q2, out Vec3D e0, out Vec3D e1, out Vec3D e2)
    {
        // The relative rotation from the reference, in the joint frame (columns: axis 0, the axis across, axis 2 at the reference).
        QuatD d = j.frame.Conjugate * (q1.Conjugate * q2 * j.reference.Conjugate) * j.frame;
        double d00 = 1 - 2 * (d.y * d.y + d.z * d.z), d01 = 2 * (d.x * d.y - d.w * d.z), d02 = 2 * (d.x * d.z + d.w * d.y);
        double d12 = 2 * (d.y * d.z - d.w * d.x), d22 = 1 - 2 * (d.x * d.x + d.y * d.y);
        double phi1 = Math.Asin(Math.Max(-1, Math.Min(1, d02)));
        double phi0 = Math.Atan2(-d12, d22);
        double phi2 = Math.Atan2(-d01, d00);
        e0 = q1.Rotate(j.frame.Rotate(new Vec3D(1, 0, 0)));
        e1 = q1.Rotate(j.frame.Rotate(new Vec3D(0, Math.Cos(phi0), Math.Sin(phi0))));
        e2 = q2.Rotate(j.axis2InBody2);
        return new Vec3D(-phi0, -phi1, -phi2);
    }

    static Vec3D EulerAngles(JointInfo j, out Vec3D e0, out Vec3D e1, out Vec3D e2)
    {
        QuatD q1 = BodyRotation(Ode.dJointGetBody(j.joint, 0)), q2 = BodyRotation(Ode.dJointGetBody(j.joint, 1));
        return EulerAngles(j, q1, q2, out e0, out e1, out e2);
    }

    static void SetEulerAxes(JointInfo j, Vec3D e0, Vec3D e1, Vec3D e2)
    {
        Ode.dJointSetAMotorAxis(j.joint, 0, 0, e0.x, e0.y, e0.z);
        Ode.dJointSetAMotorAxis(j.joint, 1, 0, e1.x, e1.y, e1.z);
        Ode.dJointSetAMotorAxis(j.joint, 2, 0, e2.x, e2.y, e2.z);
    }

    /// <summary>Before a step: the axes and angles of every Euler-mode motor of the context, from its bodies now.</summary>
    static void UpdateEulerMotors(OdeContext ctx)
    {
        foreach (JointInfo j in ctx.joints)
        {
            if (j == null || !j.euler) continue;
            Vec3D e0, e1, e2;
            Vec3D angles = EulerAngles(j, out e0, out e1, out e2);
            SetEulerAxes(j, e0, e1, e2);
            Ode.dJointSetAMotorAngle(j.joint, 0, angles.x);
            Ode.dJointSetAMotorAngle(j.joint, 1, angles.y);
            Ode.dJointSetAMotorAngle(j.joint, 2, angles.z);
        }
    }

    /// <summary>
    /// Before a step: a motor axis at a stop whose motor drives it away from the stop has that stop
    /// lifted for the step, so that the motor moves it within its force limit. ODE would instead
    /// add up to the motor's maximum force as a free torque for the step (its fudge factor), which
    /// at the optimizers' force limits flings a light body off its joint.
    /// </summary>
    static void LiftStopsDrivenAway(OdeContext ctx)
    {
        foreach (JointInfo j in ctx.joints)
        {
            int n = MotorAxes(j);
            if (n == 0) continue;
            double[] angles = MotorAngles(j);
            for (int a = 0; a < n; a++)
            {
                int group = a * Ode.dParamGroup;
                double vel = GetMotorParam(j, Ode.dParamVel + group);
                if (vel > 0 && angles[a] <= GetMotorParam(j, Ode.dParamLoStop + group)) LiftStop(ctx, j, Ode.dParamLoStop + group, double.NegativeInfinity);
                else if (vel < 0 && angles[a] >= GetMotorParam(j, Ode.dParamHiStop + group)) LiftStop(ctx, j, Ode.dParamHiStop + group, double.PositiveInfinity);
            }
        }
    }

    static void LiftStop(OdeContext ctx, JointInfo j, int parameter, double off)
    {
        ctx.liftedStops.Add(new LiftedStop { joint = j, parameter = parameter, value = GetMotorParam(j, parameter) });
        SetMotorParam(j, parameter, off);
    }

    /// <summary>After a step: the stops lifted for it are back.</summary>
    static void RestoreLiftedStops(OdeContext ctx)
    {
        foreach (LiftedStop s in ctx.liftedStops) SetMotorParam(s.joint, s.parameter, s.value);
        ctx.liftedStops.Clear();
    }

    static bool IsAMotor(JointInfo j) { return j != null && j.type == Ode.dJointTypeAMotor; }

    public static void odeJointSetAMotorMode(int jointId, int mode)
    {
        if (contexts == null) return;
        EachJoint(jointId, (j, ctx) =>
        {
            if (!IsAMotor(j)) return;
            j.euler = mode == Ode.dAMotorEuler;
            Ode.dJointSetAMotorMode(j.joint, j.euler ? Ode.dAMotorUser : mode);
            if (j.euler) Ode.dJointSetAMotorNumAxes(j.joint, 3);
        });
    }

    public static int odeJointGetAMotorMode(int jointId)
    {
        JointInfo j = GetJoint(jointId);
        if (!IsAMotor(j)) return 0;
        return j.euler ? Ode.dAMotorEuler : Ode.dJointGetAMotorMode(j.joint);
    }

    public static void odeJointSetAMotorNumAxes(int jointId, int num)
    {
        if (contexts == null || num < 0 || num > 3) return;
        EachJoint(jointId, (j, ctx) =>
        {
            if (IsAMotor(j) && !j.euler) Ode.dJointSetAMotorNumAxes(j.joint, num);
        });
    }

    public static int odeJointGetAMotorNumAxes(int jointId)
    {
        JointInfo j = GetJoint(jointId);
        if (!IsAMotor(j)) return 0;
        return j.euler ? 3 : Ode.dJointGetAMotorNumAxes(j.joint);
    }

    /// <summary>
    /// The axis is in global coordinates. In Euler mode axis 0 stays fixed in the first body and
    /// axis 2 in the second, and the bodies' relative orientation now becomes the zero angles.
    /// </summary>
    public static void odeJointSetAMotorAxis(int jointId, int anum, int rel, float x, float y, float z)
    {
        if (contexts == null || anum < 0 || anum > 2 || !Finite(x, y, z) || x * x + y * y + z * z < 1e-12) return;
        EachJoint(jointId, (j, ctx) =>
        {
            if (!IsAMotor(j)) return;
            if (!j.euler)
            {
                Ode.dJointSetAMotorAxis(j.joint, anum, rel, x, y, z);
                return;
            }
            QuatD q1 = BodyRotation(Ode.dJointGetBody(j.joint, 0)), q2 = BodyRotation(Ode.dJointGetBody(j.joint, 1));
            Vec3D axis = new Vec3D(x, y, z);
            if (anum == 0) j.axis0InBody1 = q1.Conjugate.Rotate(axis).Normalized;
            else if (anum == 2) j.axis2InBody2 = q2.Conjugate.Rotate(axis).Normalized;
            j.reference = q1.Conjugate * q2;
            Vec3D ax = j.axis0InBody1, zRef = j.reference.Rotate(j.axis2InBody2);
            Vec3D az = (zRef - ax * Vec3D.Dot(ax, zRef)).Normalized;
            j.frame = QuatD.FromColumns(ax, Vec3D.Cross(az, ax), az);
            Vec3D e0, e1, e2;
            EulerAngles(j, q1, q2, out e0, out e1, out e2);
            SetEulerAxes(j, e0, e1, e2);
        });
    }

    public static void odeJointGetAMotorAxis(int jointId, int anum, out float x, out float y, out float z)
    {
        JointInfo j = GetJoint(jointId);
        double[] r = new double[4];
        if (IsAMotor(j) && anum >= 0 && anum < 3)
        {
            if (j.euler)
            {
                Vec3D e0, e1, e2;
                EulerAngles(j, out e0, out e1, out e2);
                Vec3D e = anum == 0 ? e0 : anum == 1 ? e1 : e2;
                r[0] = e.x;
                r[1] = e.y;
                r[2] = e.z;
            }
            else Ode.dJointGetAMotorAxis(j.joint, anum, r);
        }
        x = (float)r[0];
        y = (float)r[1];
        z = (float)r[2];
    }

    public static int odeJointGetAMotorAxisRel(int jointId, int anum)
    {
        JointInfo j = GetJoint(jointId);
        if (!IsAMotor(j) || anum < 0 || anum > 2) return 0;
        if (j.euler) return anum == 0 ? 1 : anum == 2 ? 2 : 0;
        return Ode.dJointGetAMotorAxisRel(j.joint, anum);
    }

    /// <summary>User mode only: in Euler mode the angles come from the bodies.</summary>
    public static void odeJointSetAMotorAngle(int jointId, int anum, float angle)
    {
        if (contexts == null || anum < 0 || anum > 2 || !Finite(angle)) return;
        EachJoint(jointId, (j, ctx) =>
        {
            if (IsAMotor(j) && !j.euler) Ode.dJointSetAMotorAngle(j.joint, anum, angle);
        });
    }

    public static float odeJointGetAMotorAngle(int jointId, int anum)
    {
        JointInfo j = GetJoint(jointId);
        if (!IsAMotor(j) || anum < 0 || anum > 2) return 0;
        if (!j.euler) return (float)Ode.dJointGetAMotorAngle(j.joint, anum);
        Vec3D e0, e1, e2;
        Vec3D angles = EulerAngles(j, out e0, out e1, out e2);
        return (float)(anum == 0 ? angles.x : anum == 1 ? angles.y : angles.z);
    }

    /// <summary>The relative angular velocity (first body minus second) about the axis, in radians per second.</summary>
    public static float odeJointGetAMotorAngleRate(int jointId, int anum)
    {
        JointInfo j = GetJoint(jointId);
        if (!IsAMotor(j) || anum < 0 || anum > 2) return 0;
        float x, y, z;
        odeJointGetAMotorAxis(jointId, anum, out x, out y, out z);
        IntPtr b1 = Ode.dJointGetBody(j.joint, 0), b2 = Ode.dJointGetBody(j.joint, 1);
        Vec3D w1 = b1 == IntPtr.Zero ? new Vec3D() : Vec3D.Read(Ode.dBodyGetAngularVel(b1));
        Vec3D w2 = b2 == IntPtr.Zero ? new Vec3D() : Vec3D.Read(Ode.dBodyGetAngularVel(b2));
        return (float)Vec3D.Dot(w1 - w2, new Vec3D(x, y, z));
    }

    /// <summary>The Euler-mode angles (radians) the motor would have at these body rotations.</summary>
    public static void odeJointGetAMotorAnglesFromBodyRotations(int jointId, IntPtr nativeQ1, IntPtr nativeQ2, IntPtr result)
    {
        JointInfo j = GetJoint(jointId);
        Vec3D angles = new Vec3D();
        if (IsAMotor(j) && j.euler && nativeQ1 != IntPtr.Zero && nativeQ2 != IntPtr.Zero)
        {
            QuatD q1 = QuatD.ReadFloats(nativeQ1), q2 = QuatD.ReadFloats(nativeQ2);
            if (Finite(q1.w, q1.x, q1.y, q1.z, q2.w, q2.x, q2.y, q2.z) && q1.w * q1.w + q1.x * q1.x + q1.y * q1.y + q1.z * q1.z > 1e-12 && q2.w * q2.w + q2.x * q2.x + q2.y * q2.y + q2.z * q2.z > 1e-12)
            {
                Vec3D e0, e1, e2;
                angles = EulerAngles(j, q1.Normalized, q2.Normalized, out e0, out e1, out e2);
            }
        }
        Write3(result, angles.x, angles.y, angles.z);
    }

    // ---------------------------------------------------------------- parameters and torques

    delegate void ParamSetter(IntPtr j, int parameter, double value);
    delegate double ParamGetter(IntPtr j, int parameter);

    static void SetParam(int jointId, int parameter, float value, ParamSetter set)
    {
        if (contexts != null && !float.IsNaN(value)) EachJoint(jointId, (j, ctx) => set(j.joint, parameter, value));
    }

    static float GetParam(int jointId, int parameter, ParamGetter get)
    {
        JointInfo j = GetJoint(jointId);
        return j == null ? 0 : (float)get(j.joint, parameter);
    }

    public static void odeJointSetBallParam(int jointId, int parameter, float value) { SetParam(jointId, parameter, value, Ode.dJointSetBallParam); }
    public static void odeJointSetHingeParam(int jointId, int parameter, float value) { SetParam(jointId, parameter, value, Ode.dJointSetHingeParam); }
    public static void odeJointSetSliderParam(int jointId, int parameter, float value) { SetParam(jointId, parameter, value, Ode.dJointSetSliderParam); }
    public static void odeJointSetHinge2Param(int jointId, int parameter, float value) { SetParam(jointId, parameter, value, Ode.dJointSetHinge2Param); }
    public static void odeJointSetUniversalParam(int jointId, int parameter, float value) { SetParam(jointId, parameter, value, Ode.dJointSetUniversalParam); }
    public static void odeJointSetAMotorParam(int jointId, int parameter, float value) { SetParam(jointId, parameter, value, Ode.dJointSetAMotorParam); }
    public static void odeJointSetLMotorParam(int jointId, int parameter, float value) { SetParam(jointId, parameter, value, Ode.dJointSetLMotorParam); }
    public static void odeJointSetPRParam(int jointId, int parameter, float value) { SetParam(jointId, parameter, value, Ode.dJointSetPRParam); }
    public static void odeJointSetPUParam(int jointId, int parameter, float value) { SetParam(jointId, parameter, value, Ode.dJointSetPUParam); }
    public static void odeJointSetPistonParam(int jointId, int parameter, float value) { SetParam(jointId, parameter, value, Ode.dJointSetPistonParam); }
    public static float odeJointGetBallParam(int jointId, int parameter) { return GetParam(jointId, parameter, Ode.dJointGetBallParam); }
    public static float odeJointGetHingeParam(int jointId, int parameter) { return GetParam(jointId, parameter, Ode.dJointGetHingeParam); }
    public static float odeJointGetSliderParam(int jointId, int parameter) { return GetParam(jointId, parameter, Ode.dJointGetSliderParam); }
    public static float odeJointGetHinge2Param(int jointId, int parameter) { return GetParam(jointId, parameter, Ode.dJointGetHinge2Param); }
    public static float odeJointGetUniversalParam(int jointId, int parameter) { return GetParam(jointId, parameter, Ode.dJointGetUniversalParam); }
    public static float odeJointGetAMotorParam(int jointId, int parameter) { return GetParam(jointId, parameter, Ode.dJointGetAMotorParam); }
    public static float odeJointGetLMotorParam(int jointId, int parameter) { return GetParam(jointId, parameter, Ode.dJointGetLMotorParam); }
    public static float odeJointGetPRParam(int jointId, int parameter) { return GetParam(jointId, parameter, Ode.dJointGetPRParam); }
    public static float odeJointGetPUParam(int jointId, int parameter) { return GetParam(jointId, parameter, Ode.dJointGetPUParam); }
    public static float odeJointGetPistonParam(int jointId, int parameter) { return GetParam(jointId, parameter, Ode.dJointGetPistonParam); }

    public static void odeJointAddHingeTorque(int jointId, float torque) { if (contexts != null && Finite(torque)) EachJoint(jointId, (j, ctx) => Ode.dJointAddHingeTorque(j.joint, torque)); }
    public static void odeJointAddUniversalTorques(int jointId, float torque1, float torque2) { if (contexts != null && Finite(torque1, torque2)) EachJoint(jointId, (j, ctx) => Ode.dJointAddUniversalTorques(j.joint, torque1, torque2)); }
    public static void odeJointAddSliderForce(int jointId, float force) { if (contexts != null && Finite(force)) EachJoint(jointId, (j, ctx) => Ode.dJointAddSliderForce(j.joint, force)); }
    public static void odeJointAddHinge2Torques(int jointId, float torque1, float torque2) { if (contexts != null && Finite(torque1, torque2)) EachJoint(jointId, (j, ctx) => Ode.dJointAddHinge2Torques(j.joint, torque1, torque2)); }
    public static void odeJointAddAMotorTorques(int jointId, float torque1, float torque2, float torque3) { if (contexts != null && Finite(torque1, torque2, torque3)) EachJoint(jointId, (j, ctx) => Ode.dJointAddAMotorTorques(j.joint, torque1, torque2, torque3)); }

    // ---------------------------------------------------------------- motor helpers (degrees)

    /// <summary>Motor axes: 1 for a hinge, 3 for an Euler-mode motor, the axes set for a user-mode one.</summary>
    static int MotorAxes(JointInfo j)
    {
        if (j == null) return 0;
        if (j.type == Ode.dJointTypeHinge) return 1;
        if (j.type == Ode.dJointTypeAMotor) return j.euler ? 3 : Ode.dJointGetAMotorNumAxes(j.joint);
        return 0;
    }

    static double GetMotorParam(JointInfo j, int parameter)
    {
        return j.type == Ode.dJointTypeHinge ? Ode.dJointGetHingeParam(j.joint, parameter) : Ode.dJointGetAMotorParam(j.joint, parameter);
    }

    static void SetMotorParam(JointInfo j, int parameter, double value)
    {
        if (j.type == Ode.dJointTypeHinge) Ode.dJointSetHingeParam(j.joint, parameter, value);
        else if (j.type == Ode.dJointTypeAMotor) Ode.dJointSetAMotorParam(j.joint, parameter, value);
    }

    /// <summary>Current motor angles in radians, one per motor axis.</summary>
    static double[] MotorAngles(JointInfo j)
    {
        if (j.type == Ode.dJointTypeHinge) return new[] { Ode.dJointGetHingeAngle(j.joint) };
        if (j.euler)
        {
            Vec3D e0, e1, e2;
            Vec3D angles = EulerAngles(j, out e0, out e1, out e2);
            return new[] { angles.x, angles.y, angles.z };
        }
        int n = MotorAxes(j);
        double[] a = new double[n];
        for (int i = 0; i < n; i++) a[i] = Ode.dJointGetAMotorAngle(j.joint, i);
        return a;
    }

    public static void odeJointSetFmax(int jointId, float fmax1, float fmax2, float fmax3)
    {
        if (contexts == null || !Finite(fmax1, fmax2, fmax3)) return;
        float[] f = { Math.Max(0, fmax1), Math.Max(0, fmax2), Math.Max(0, fmax3) };
        EachJoint(jointId, (j, ctx) =>
        {
            int n = MotorAxes(j);
            for (int a = 0; a < n; a++) SetMotorParam(j, Ode.dParamFMax + a * Ode.dParamGroup, f[a]);
        });
    }

    /// <summary>A hinge's angle (then zeros) or a motor's three angles, in degrees.</summary>
    public static void odeJointGetMotorAnglesDegrees(int jointId, IntPtr result)
    {
        JointInfo j = GetJoint(jointId);
        double[] d = new double[3];
        if (j != null && MotorAxes(j) > 0)
        {
            double[] a = MotorAngles(j);
            for (int i = 0; i < a.Length && i < 3; i++) d[i] = a[i] / Deg2Rad;
        }
        Write3(result, d[0], d[1], d[2]);
    }

    public static void odeJointSetAMotorVelocitiesDegreesPerSecond(int jointId, float vel1, float vel2, float vel3)
    {
        if (contexts == null || !Finite(vel1, vel2, vel3)) return;
        float[] v = { vel1, vel2, vel3 };
        EachJoint(jointId, (j, ctx) =>
        {
            if (!IsAMotor(j)) return;
            int n = MotorAxes(j);
            for (int a = 0; a < n; a++) SetMotorParam(j, Ode.dParamVel + a * Ode.dParamGroup, v[a] * Deg2Rad);
        });
    }

    static int[] ReadInts(HandleRef p, int n)
    {
        int[] a = new int[Math.Max(0, n)];
        if (n > 0 && p.Handle != IntPtr.Zero) Marshal.Copy(p.Handle, a, 0, n);
        return a;
    }

    static int TotalAxes(int[] ids)
    {
        int total = 0;
        foreach (int id in ids) total += MotorAxes(GetJoint(id));
        return total;
    }

    /// <summary>Motor target velocities in degrees per second: one value per hinge, one per axis of an angular motor, in the order of the ids.</summary>
    public static void setMotorVelocities(int nJoints, HandleRef jointIds, HandleRef velocities)
    {
        if (contexts == null || velocities.Handle == IntPtr.Zero) return;
        int[] ids = ReadInts(jointIds, nJoints);
        float[] v = new float[TotalAxes(ids)];
        Marshal.Copy(velocities.Handle, v, 0, v.Length);
        for (int c = First; c <= Last; c++)
        {
            OdeContext ctx = contexts[c];
            int k = 0;
            foreach (int id in ids)
            {
                JointInfo j = ctx.Joint(id);
                int n = MotorAxes(j);
                for (int a = 0; a < n; a++, k++)
                    if (Finite(v[k])) SetMotorParam(j, Ode.dParamVel + a * Ode.dParamGroup, v[k] * Deg2Rad);
            }
        }
        GC.KeepAlive(jointIds.Wrapper);
        GC.KeepAlive(velocities.Wrapper);
    }

    /// <summary>In place, in the layout of setMotorVelocities: a velocity that would drive an angle further past its stop becomes zero.</summary>
    public static void clampControlVelocitiesAtStops(int nJoints, HandleRef jointIds, HandleRef velocities)
    {
        if (contexts == null || velocities.Handle == IntPtr.Zero) return;
        int[] ids = ReadInts(jointIds, nJoints);
        float[] v = new float[TotalAxes(ids)];
        Marshal.Copy(velocities.Handle, v, 0, v.Length);
        int k = 0;
        foreach (int id in ids)
        {
            JointInfo j = GetJoint(id);
            int n = MotorAxes(j);
            if (n == 0) continue;
            double[] angles = MotorAngles(j);
            for (int a = 0; a < n; a++, k++)
            {
                double lo = GetMotorParam(j, Ode.dParamLoStop + a * Ode.dParamGroup);
                double hi = GetMotorParam(j, Ode.dParamHiStop + a * Ode.dParamGroup);
                if ((angles[a] <= lo && v[k] < 0) || (angles[a] >= hi && v[k] > 0)) v[k] = 0;
            }
        }
        Marshal.Copy(v, 0, velocities.Handle, v.Length);
        GC.KeepAlive(jointIds.Wrapper);
        GC.KeepAlive(velocities.Wrapper);
    }
}
