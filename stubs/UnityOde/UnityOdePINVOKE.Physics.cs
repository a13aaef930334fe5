// Replacement, in C#, of the native physics plug-in behind UnityOde.cs: UnityOdePINVOKE's physics
// members, handing the physics on to Debian's ODE (see Ode.cs) and adding the wrapper's own part
// (see World.cs). The current context is per thread; ALLTHREADS makes creators and setters act on
// every context under the same id, while getters read context 0. ODE aborts the process on bad
// input, so values are checked here before they reach it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityOdePlugin;

public static partial class UnityOdePINVOKE
{
    const int AllThreads = -1;
    const int MaxContactsPerPair = 8;
    const double Deg2Rad = Math.PI / 180.0;

    static OdeContext[] contexts;
    [ThreadStatic] static int current;
    [ThreadStatic] static bool threadDataAllocated;
    [ThreadStatic] static IntPtr returnBuffer;
    [ThreadStatic] static dContactGeom[] contactBuffer;
    static bool odeInitialized;
    static int nextBodyId = 1, nextGeomId = 1, nextJointId = 1;
    static readonly object idLock = new object();
    static readonly Dictionary<int, Slot> slots = new Dictionary<int, Slot>();
    static readonly NearCallback nearCallback = Near;
    static readonly NearCallback rayCallback = RayNear;

    // ---------------------------------------------------------------- contexts

    static int First { get { return current == AllThreads ? 0 : current; } }
    static int Last { get { return contexts == null ? -1 : current == AllThreads ? contexts.Length - 1 : Math.Min(current, contexts.Length - 1); } }

    /// <summary>The context getters read: the current one, or context 0 when all are selected.</summary>
    static OdeContext Ctx
    {
        get
        {
            if (contexts == null) return null;
            int i = First;
            return i >= 0 && i < contexts.Length ? contexts[i] : null;
        }
    }

    static void EnsureThreadData()
    {
        if (threadDataAllocated) return;
        Ode.dAllocateODEDataForThread(0xFFFFFFFF);
        threadDataAllocated = true;
    }

    static bool Finite(params double[] values)
    {
        foreach (double v in values)
            if (double.IsNaN(v) || double.IsInfinity(v)) return false;
        return true;
    }

    static IntPtr Buffer
    {
        get
        {
            if (returnBuffer == IntPtr.Zero) returnBuffer = Marshal.AllocHGlobal(4 * sizeof(float));
            return returnBuffer;
        }
    }

    /// <summary>A glue-owned float[3] (per thread), valid until the next call on that thread.</summary>
    static IntPtr Return3(double x, double y, double z)
    {
        Marshal.Copy(new[] { (float)x, (float)y, (float)z }, 0, Buffer, 3);
        return Buffer;
    }

    static IntPtr Return3(IntPtr odeVector)
    {
        if (odeVector == IntPtr.Zero) return Return3(0, 0, 0);
        double[] d = Vec.Read(odeVector);
        return Return3(d[0], d[1], d[2]);
    }

    static void Write3(IntPtr dst, double x, double y, double z)
    {
        if (dst != IntPtr.Zero) Marshal.Copy(new[] { (float)x, (float)y, (float)z }, 0, dst, 3);
    }

    static double[] ReadFloats(IntPtr src, int n)
    {
        float[] f = new float[n];
        Marshal.Copy(src, f, 0, n);
        double[] d = new double[n];
        for (int i = 0; i < n; i++) d[i] = f[i];
        return d;
    }

    // The helpers below change a context only under its lock, which a step holds while it
    // collides and steps: ODE aborts on a change to a space it is colliding (a ball made with all
    // contexts selected while a worker steps its own).
    static void EachBody(int id, Action<IntPtr> act)
    {
        EachContext(ctx =>
        {
            IntPtr b = ctx.Body(id);
            if (b != IntPtr.Zero) act(b);
        });
    }

    static void EachGeom(int id, Action<IntPtr> act)
    {
        EachContext(ctx =>
        {
            IntPtr g = ctx.Geom(id);
            if (g != IntPtr.Zero) act(g);
        });
    }

    static void EachJoint(int id, Action<JointInfo, OdeContext> act)
    {
        EachContext(ctx =>
        {
            JointInfo j = ctx.Joint(id);
            if (j != null) act(j, ctx);
        });
    }

    static void EachContext(Action<OdeContext> act)
    {
        OdeContext[] all = contexts;
        for (int c = First; c <= Last; c++)
        {
            lock (all[c].sync) act(all[c]);
        }
    }

    static IntPtr GetBody(int id)
    {
        OdeContext ctx = Ctx;
        return ctx == null ? IntPtr.Zero : ctx.Body(id);
    }

    static IntPtr GetGeom(int id)
    {
        OdeContext ctx = Ctx;
        return ctx == null ? IntPtr.Zero : ctx.Geom(id);
    }

    static JointInfo GetJoint(int id)
    {
        OdeContext ctx = Ctx;
        return ctx == null ? null : ctx.Joint(id);
    }

    static int BodyId(IntPtr body) { return body == IntPtr.Zero ? 0 : (int)Ode.dBodyGetData(body); }

    public static int ALLTHREADS_get() { return AllThreads; }

    public static void setCurrentOdeContext(int threadIdx) { current = threadIdx; }

    /// <summary>Creates numThreads contexts, each a world with its own space, contact group and threading implementation.</summary>
    public static bool initOde(int numThreads)
    {
        if (numThreads < 1) return false;
        if (contexts != null) uninitOde();
        if (!odeInitialized)
        {
            if (Ode.dInitODE2(0) == 0) return false;
            odeInitialized = true;
        }
        EnsureThreadData();
        contexts = new OdeContext[numThreads];
        for (int i = 0; i < numThreads; i++)
        {
            OdeContext ctx = new OdeContext();
            ctx.index = i;
            ctx.world = Ode.dWorldCreate();
            ctx.space = Ode.dHashSpaceCreate(IntPtr.Zero);
            ctx.contactGroup = Ode.dJointGroupCreate(0);
            ctx.threading = Ode.dThreadingAllocateSelfThreadedImplementation();
            Ode.dWorldSetStepThreadingImplementation(ctx.world, Ode.dThreadingImplementationGetFunctions(ctx.threading), ctx.threading);
            contexts[i] = ctx;
        }
        nextBodyId = nextGeomId = nextJointId = 1;
        lock (slots) slots.Clear();
        current = 0;
        return true;
    }

    public static bool uninitOde()
    {
        if (contexts == null) return false;
        foreach (OdeContext ctx in contexts)
        {
            lock (ctx.sync)
            {
                Ode.dJointGroupDestroy(ctx.contactGroup);
                Ode.dSpaceDestroy(ctx.space);
                Ode.dWorldDestroy(ctx.world);
                Ode.dThreadingImplementationShutdownProcessing(ctx.threading);
                Ode.dThreadingFreeImplementation(ctx.threading);
            }
        }
        contexts = null;
        lock (slots) slots.Clear();
        return true;
    }

    public static bool initialized() { return contexts != null; }

    public static void odeRandSetSeed(uint s) { Ode.dRandSetSeed(s); }

    public static void allocateODEDataForThread() { EnsureThreadData(); }

    /// <summary>The wrapper records the forces the accumulated-force queries report at every step, so there is nothing to switch.</summary>
    public static void enableJointFeedback(bool enable) { }

    /// <summary>jointType 0: the forces the user applied before the last step; 1: gravity on the body.</summary>
    public static void odeBodyGetAccumulatedForce(int bodyId, int jointType, IntPtr result)
    {
        Accumulated(bodyId, jointType, false, result);
    }

    public static void odeBodyGetAccumulatedTorque(int bodyId, int jointType, IntPtr result)
    {
        Accumulated(bodyId, jointType, true, result);
    }

    static void Accumulated(int bodyId, int kind, bool torque, IntPtr result)
    {
        OdeContext ctx = Ctx;
        IntPtr b = ctx == null ? IntPtr.Zero : ctx.Body(bodyId);
        if (b == IntPtr.Zero)
        {
            Write3(result, 0, 0, 0);
            return;
        }
        if (kind == 1)
        {
            if (torque || Ode.dBodyIsKinematic(b) != 0)
            {
                Write3(result, 0, 0, 0);
                return;
            }
            double m = BodyMass(b);
            Write3(result, m * ctx.gravity[0], m * ctx.gravity[1], m * ctx.gravity[2]);
            return;
        }
        double[] f;
        lock (ctx.userForces)
        {
            if (!ctx.userForces.TryGetValue(bodyId, out f)) f = new double[6];
            int o = torque ? 3 : 0;
            Write3(result, f[o], f[o + 1], f[o + 2]);
        }
    }

    // ---------------------------------------------------------------- stepping and contacts

    public static bool stepOde(float stepSize, bool breakOnErrors) { return Step(stepSize, false, breakOnErrors); }

    public static bool stepOdeFast(float stepSize) { return Step(stepSize, true, false); }

    /// <summary>
    /// Collides, steps and clears the contact joints of the selected context(s). A world holding a
    /// non-finite body state is not stepped (ODE would abort the process): the step fails instead.
    /// </summary>
    static bool Step(float stepSize, bool quick, bool breakOnErrors)
    {
        if (contexts == null || !(stepSize > 0) || float.IsInfinity(stepSize)) return false;
        EnsureThreadData();
        bool ok = true;
        for (int c = First; c <= Last; c++)
        {
            OdeContext ctx = contexts[c];
            lock (ctx.sync)
            {
                if (!StateFinite(ctx))
                {
                    ok = false;
                    continue;
                }
                UpdateEulerMotors(ctx);
                LiftStopsDrivenAway(ctx);
                RecordUserForces(ctx);
                ctx.contacts.Clear();
                Ode.dSpaceCollide(ctx.space, (IntPtr)c, nearCallback);
                int r = quick ? Ode.dWorldQuickStep(ctx.world, stepSize) : Ode.dWorldStep(ctx.world, stepSize);
                Ode.dJointGroupEmpty(ctx.contactGroup);
                RestoreLiftedStops(ctx);
                if (r == 0 || !StateFinite(ctx)) ok = false;
            }
        }
        if (!ok && breakOnErrors) Console.Out.WriteLine("Error: ODE step failed: the simulation state is not finite");
        return ok;
    }

    static bool StateFinite(OdeContext ctx)
    {
        foreach (IntPtr b in ctx.bodies)
        {
            if (b == IntPtr.Zero) continue;
            Vec3D p = Vec3D.Read(Ode.dBodyGetPosition(b)), v = Vec3D.Read(Ode.dBodyGetLinearVel(b)), w = Vec3D.Read(Ode.dBodyGetAngularVel(b));
            QuatD q = QuatD.Read(Ode.dBodyGetQuaternion(b));
            double sum = p.x + p.y + p.z + v.x + v.y + v.z + w.x + w.y + w.z + q.w + q.x + q.y + q.z;
            if (double.IsNaN(sum) || double.IsInfinity(sum)) return false;
        }
        return true;
    }

    static void RecordUserForces(OdeContext ctx)
    {
        lock (ctx.userForces)
        {
            for (int id = 1; id < ctx.bodies.Count; id++)
            {
                IntPtr b = ctx.bodies[id];
                if (b == IntPtr.Zero) continue;
                double[] ft;
                if (!ctx.userForces.TryGetValue(id, out ft)) ctx.userForces[id] = ft = new double[6];
                Marshal.Copy(Ode.dBodyGetForce(b), ft, 0, 3);
                Marshal.Copy(Ode.dBodyGetTorque(b), ft, 3, 3);
            }
        }
    }

    static void Near(IntPtr data, IntPtr o1, IntPtr o2)
    {
        OdeContext ctx = contexts[(int)data];
        IntPtr b1 = Ode.dGeomGetBody(o1), b2 = Ode.dGeomGetBody(o2);
        if (b1 == b2) return;
        bool dynamic1 = b1 != IntPtr.Zero && Ode.dBodyIsKinematic(b1) == 0;
        bool dynamic2 = b2 != IntPtr.Zero && Ode.dBodyIsKinematic(b2) == 0;
        if (!dynamic1 && !dynamic2) return;
        if (b1 != IntPtr.Zero && b2 != IntPtr.Zero && Ode.dAreConnectedExcluding(b1, b2, Ode.dJointTypeContact) != 0) return;
        if (contactBuffer == null) contactBuffer = new dContactGeom[MaxContactsPerPair];
        int n = Ode.dCollide(o1, o2, MaxContactsPerPair, contactBuffer, Marshal.SizeOf(typeof(dContactGeom)));
        int id1 = BodyId(b1), id2 = BodyId(b2);
        for (int i = 0; i < n; i++)
        {
            dContact contact = new dContact();
            contact.surface.mode = Ode.dContactApprox1 | (ctx.softCfm > 0 ? Ode.dContactSoftCFM : 0);
            contact.surface.mu = ctx.mu;
            contact.surface.soft_cfm = ctx.softCfm;
            contact.geom = contactBuffer[i];
            IntPtr j = Ode.dJointCreateContact(ctx.world, ctx.contactGroup, ref contact);
            Ode.dJointAttach(j, b1, b2);
            dContactGeom g = contactBuffer[i];
            double[] v1 = PointVel(b1, g), v2 = PointVel(b2, g);
            ctx.contacts.Add(new ContactRecord
            {
                body1 = id1, body2 = id2,
                px = (float)g.posX, py = (float)g.posY, pz = (float)g.posZ,
                nx = (float)g.normalX, ny = (float)g.normalY, nz = (float)g.normalZ,
                vx = (float)(v1[0] - v2[0]), vy = (float)(v1[1] - v2[1]), vz = (float)(v1[2] - v2[2]),
            });
        }
    }

    static double[] PointVel(IntPtr body, dContactGeom g)
    {
        double[] v = new double[4];
        if (body != IntPtr.Zero) Ode.dBodyGetPointVel(body, g.posX, g.posY, g.posZ, v);
        return v;
    }

    public static int odeGetContactCount()
    {
        OdeContext ctx = Ctx;
        return ctx == null ? 0 : ctx.contacts.Count;
    }

    /// <summary>Body ids (0 for the static world), position, normal and the relative velocity of body 1 to body 2 at the point.</summary>
    public static void odeGetContactInfo(int index, out int body1Id, out int body2Id, IntPtr out_pos, IntPtr out_normal, IntPtr out_vel)
    {
        OdeContext ctx = Ctx;
        if (ctx == null || index < 0 || index >= ctx.contacts.Count)
        {
            body1Id = body2Id = -1;
            Write3(out_pos, 0, 0, 0);
            Write3(out_normal, 0, 0, 0);
            Write3(out_vel, 0, 0, 0);
            return;
        }
        ContactRecord r = ctx.contacts[index];
        body1Id = r.body1;
        body2Id = r.body2;
        Write3(out_pos, r.px, r.py, r.pz);
        Write3(out_normal, r.nx, r.ny, r.nz);
        Write3(out_vel, r.vx, r.vy, r.vz);
    }

    /// <summary>The first contact of the last step between the two bodies, seen from body1; false when they do not touch.</summary>
    public static bool odeGetContact(int body1Id, int body2Id, IntPtr out_pos, IntPtr out_normal, IntPtr out_vel)
    {
        OdeContext ctx = Ctx;
        if (ctx != null)
        {
            foreach (ContactRecord r in ctx.contacts)
            {
                int sign;
                if (r.body1 == body1Id && r.body2 == body2Id) sign = 1;
                else if (r.body1 == body2Id && r.body2 == body1Id) sign = -1;
                else continue;
                Write3(out_pos, r.px, r.py, r.pz);
                Write3(out_normal, sign * r.nx, sign * r.ny, sign * r.nz);
                Write3(out_vel, sign * r.vx, sign * r.vy, sign * r.vz);
                return true;
            }
        }
        Write3(out_pos, 0, 0, 0);
        Write3(out_normal, 0, 0, 0);
        Write3(out_vel, 0, 0, 0);
        return false;
    }

    /// <summary>The largest normal speed at which the body met anything in the last step.</summary>
    public static float odeGetMaxContactSpeed(int bodyId)
    {
        OdeContext ctx = Ctx;
        float max = 0;
        if (ctx == null) return 0;
        foreach (ContactRecord r in ctx.contacts)
        {
            if (r.body1 != bodyId && r.body2 != bodyId) continue;
            float speed = Math.Abs(r.vx * r.nx + r.vy * r.ny + r.vz * r.nz);
            if (speed > max) max = speed;
        }
        return max;
    }

    // ---------------------------------------------------------------- state slots

    public static bool saveOdeState__SWIG_0(int slot, int sourceContext)
    {
        if (contexts == null || sourceContext < 0 || sourceContext >= contexts.Length) return false;
        OdeContext ctx = contexts[sourceContext];
        Slot s = new Slot();
        lock (ctx.sync)
        {
            for (int id = 1; id < ctx.bodies.Count; id++)
            {
                IntPtr b = ctx.bodies[id];
                if (b == IntPtr.Zero) continue;
                BodyState st = new BodyState();
                Array.Copy(Vec.Read(Ode.dBodyGetPosition(b)), 0, st.values, 0, 3);
                Array.Copy(QuatD.Read(Ode.dBodyGetQuaternion(b)).ToArray(), 0, st.values, 3, 4);
                Array.Copy(Vec.Read(Ode.dBodyGetLinearVel(b)), 0, st.values, 7, 3);
                Array.Copy(Vec.Read(Ode.dBodyGetAngularVel(b)), 0, st.values, 10, 3);
                s.bodies[id] = st;
            }
            for (int id = 1; id < ctx.joints.Count; id++)
            {
                JointInfo j = ctx.joints[id];
                if (j == null) continue;
                int axes = MotorAxes(j);
                if (axes == 0) continue;
                double[] m = new double[6];
                for (int a = 0; a < axes; a++)
                {
                    m[a] = GetMotorParam(j, Ode.dParamVel + a * Ode.dParamGroup);
                    m[3 + a] = GetMotorParam(j, Ode.dParamFMax + a * Ode.dParamGroup);
                }
                s.motors[id] = m;
            }
            s.contacts = ctx.contacts.ToArray();
        }
        s.seed = Ode.dRandGetSeed();
        lock (slots) slots[slot] = s;
        return true;
    }

    /// <summary>Saves the current context (context 0 when all are selected) into the slot.</summary>
    public static bool saveOdeState__SWIG_1(int slot) { return saveOdeState__SWIG_0(slot, First); }

    public static bool saveOdeState__SWIG_2() { return saveOdeState__SWIG_1(0); }

    /// <summary>Writes the slot into the selected context(s); bodies the slot does not know keep their state.</summary>
    public static bool restoreOdeState__SWIG_0(int slot, bool breakOnErrors)
    {
        Slot s;
        lock (slots)
        {
            if (contexts == null || !slots.TryGetValue(slot, out s)) return false;
        }
        for (int c = First; c <= Last; c++)
        {
            OdeContext ctx = contexts[c];
            lock (ctx.sync)
            {
                foreach (KeyValuePair<int, BodyState> kv in s.bodies)
                {
                    IntPtr b = ctx.Body(kv.Key);
                    if (b == IntPtr.Zero) continue;
                    double[] v = kv.Value.values;
                    Ode.dBodySetPosition(b, v[0], v[1], v[2]);
                    Ode.dBodySetQuaternion(b, new[] { v[3], v[4], v[5], v[6] });
                    Ode.dBodySetLinearVel(b, v[7], v[8], v[9]);
                    Ode.dBodySetAngularVel(b, v[10], v[11], v[12]);
                    Ode.dBodyEnable(b);
                }
                foreach (KeyValuePair<int, double[]> kv in s.motors)
                {
                    JointInfo j = ctx.Joint(kv.Key);
                    if (j == null) continue;
                    int axes = MotorAxes(j);
                    for (int a = 0; a < axes; a++)
                    {
                        SetMotorParam(j, Ode.dParamVel + a * Ode.dParamGroup, kv.Value[a]);
                        SetMotorParam(j, Ode.dParamFMax + a * Ode.dParamGroup, kv.Value[3 + a]);
                    }
                }
                ctx.contacts.Clear();
                ctx.contacts.AddRange(s.contacts);
            }
        }
        return true;
    }

    public static bool restoreOdeState__SWIG_1(int slot) { return restoreOdeState__SWIG_0(slot, true); }

    public static bool restoreOdeState__SWIG_2() { return restoreOdeState__SWIG_1(0); }

    /// <summary>A slot and extraFloatsAmount floats from extraFloats, in a binary file.</summary>
    public static bool saveOdeStateToFile(string filename, int slot, int extraFloatsAmount, HandleRef extraFloats)
    {
        Slot s;
        lock (slots)
        {
            if (!slots.TryGetValue(slot, out s)) return false;
        }
        using (BinaryWriter w = new BinaryWriter(File.Create(filename)))
        {
            w.Write("UnityOdeState");
            w.Write(s.bodies.Count);
            foreach (KeyValuePair<int, BodyState> kv in s.bodies)
            {
                w.Write(kv.Key);
                foreach (double d in kv.Value.values) w.Write(d);
            }
            w.Write(s.motors.Count);
            foreach (KeyValuePair<int, double[]> kv in s.motors)
            {
                w.Write(kv.Key);
                foreach (double d in kv.Value) w.Write(d);
            }
            w.Write(s.seed);
            int n = extraFloats.Handle == IntPtr.Zero ? 0 : Math.Max(0, extraFloatsAmount);
            float[] extra = new float[n];
            if (n > 0) Marshal.Copy(extraFloats.Handle, extra, 0, n);
            w.Write(n);
            foreach (float f in extra) w.Write(f);
        }
        GC.KeepAlive(extraFloats.Wrapper);
        return true;
    }

    /// <summary>Reads a file written by saveOdeStateToFile into the slot, and up to extraFloatsAmount of its floats.</summary>
    public static bool loadOdeStateFromFile(string filename, int slot, int extraFloatsAmount, HandleRef extraFloats)
    {
        if (!File.Exists(filename)) return false;
        Slot s = new Slot();
        using (BinaryReader r = new BinaryReader(File.OpenRead(filename)))
        {
            if (r.ReadString() != "UnityOdeState") return false;
            int nBodies = r.ReadInt32();
            for (int i = 0; i < nBodies; i++)
            {
                int id = r.ReadInt32();
                BodyState st = new BodyState();
                for (int k = 0; k < st.values.Length; k++) st.values[k] = r.ReadDouble();
                s.bodies[id] = st;
            }
            int nMotors = r.ReadInt32();
            for (int i = 0; i < nMotors; i++)
            {
                int id = r.ReadInt32();
                double[] m = new double[6];
                for (int k = 0; k < 6; k++) m[k] = r.ReadDouble();
                s.motors[id] = m;
            }
            s.seed = r.ReadUInt64();
            int n = r.ReadInt32();
            float[] extra = new float[n];
            for (int i = 0; i < n; i++) extra[i] = r.ReadSingle();
            int copy = Math.Min(n, Math.Max(0, extraFloatsAmount));
            if (copy > 0 && extraFloats.Handle != IntPtr.Zero) Marshal.Copy(extra, 0, extraFloats.Handle, copy);
            GC.KeepAlive(extraFloats.Wrapper);
        }
        lock (slots) slots[slot] = s;
        return true;
    }

    // ---------------------------------------------------------------- world

    public static void odeSetContactSoftCFM(float cfm) { if (contexts != null && cfm >= 0) EachContext(ctx => ctx.softCfm = cfm); }

    public static void odeSetFrictionCoefficient(float mu) { if (contexts != null && mu >= 0) EachContext(ctx => ctx.mu = mu); }

    public static void odeWorldSetGravity(float x, float y, float z)
    {
        if (contexts == null || !Finite(x, y, z)) return;
        EachContext(ctx =>
        {
            ctx.gravity = new double[] { x, y, z };
            Ode.dWorldSetGravity(ctx.world, x, y, z);
        });
    }

    public static void odeWorldSetCFM(float cfm) { if (contexts != null && cfm >= 0) EachContext(ctx => Ode.dWorldSetCFM(ctx.world, cfm)); }
    public static void odeWorldSetERP(float erp) { if (contexts != null && erp >= 0) EachContext(ctx => Ode.dWorldSetERP(ctx.world, erp)); }
    public static void odeWorldSetContactMaxCorrectingVel(float vel) { if (contexts != null && vel >= 0) EachContext(ctx => Ode.dWorldSetContactMaxCorrectingVel(ctx.world, vel)); }
    public static void odeWorldSetContactSurfaceLayer(float depth) { if (contexts != null && depth >= 0) EachContext(ctx => Ode.dWorldSetContactSurfaceLayer(ctx.world, depth)); }

    // ---------------------------------------------------------------- bodies

    /// <summary>A body in every selected context, under one id (0 when ODE is not initialized).</summary>
    public static int odeBodyCreate()
    {
        if (contexts == null) return 0;
        int id;
        lock (idLock) id = nextBodyId++;
        EachContext(ctx =>
        {
            IntPtr b = Ode.dBodyCreate(ctx.world);
            Ode.dBodySetData(b, (IntPtr)id);
            Ode.dBodySetAutoDisableFlag(b, 0);
            OdeContext.Put(ctx.bodies, id, b);
        });
        return id;
    }

    public static void odeBodyDestroy(int bodyId)
    {
        if (contexts == null) return;
        EachContext(ctx =>
        {
            IntPtr b = ctx.Body(bodyId);
            if (b == IntPtr.Zero) return;
            Ode.dBodyDestroy(b);
            ctx.bodies[bodyId] = IntPtr.Zero;
        });
    }

    public static void odeBodySetPosition(int bodyId, float x, float y, float z)
    {
        if (contexts != null && Finite(x, y, z)) EachBody(bodyId, b => Ode.dBodySetPosition(b, x, y, z));
    }

    /// <summary>Refuses (returns false) a quaternion that is zero or not finite, which ODE would abort on.</summary>
    public static bool odeBodySetQuaternion(int bodyId, IntPtr nativeQ, bool breakOnErrors)
    {
        if (contexts == null || nativeQ == IntPtr.Zero) return false;
        QuatD q = QuatD.ReadFloats(nativeQ);
        double n = q.w * q.w + q.x * q.x + q.y * q.y + q.z * q.z;
        if (!Finite(q.w, q.x, q.y, q.z) || n < 1e-12)
        {
            if (breakOnErrors) Console.Out.WriteLine("Error: odeBodySetQuaternion: invalid quaternion for body " + bodyId);
            return false;
        }
        double[] normalized = q.Normalized.ToArray();
        bool any = false;
        EachBody(bodyId, b =>
        {
            Ode.dBodySetQuaternion(b, normalized);
            any = true;
        });
        return any;
    }

    public static void odeBodySetLinearVel(int bodyId, float x, float y, float z)
    {
        if (contexts != null && Finite(x, y, z)) EachBody(bodyId, b => Ode.dBodySetLinearVel(b, x, y, z));
    }

    public static void odeBodySetAngularVel(int bodyId, float x, float y, float z)
    {
        if (contexts != null && Finite(x, y, z)) EachBody(bodyId, b => Ode.dBodySetAngularVel(b, x, y, z));
    }

    public static IntPtr odeBodyGetPosition(int bodyId)
    {
        IntPtr b = GetBody(bodyId);
        return b == IntPtr.Zero ? Return3(0, 0, 0) : Return3(Ode.dBodyGetPosition(b));
    }

    /// <summary>Four floats w, x, y, z.</summary>
    public static IntPtr odeBodyGetQuaternion(int bodyId)
    {
        IntPtr b = GetBody(bodyId);
        QuatD q = b == IntPtr.Zero ? QuatD.Identity : QuatD.Read(Ode.dBodyGetQuaternion(b));
        Marshal.Copy(new[] { (float)q.w, (float)q.x, (float)q.y, (float)q.z }, 0, Buffer, 4);
        return Buffer;
    }

    public static IntPtr odeBodyGetLinearVel(int bodyId)
    {
        IntPtr b = GetBody(bodyId);
        return b == IntPtr.Zero ? Return3(0, 0, 0) : Return3(Ode.dBodyGetLinearVel(b));
    }

    public static IntPtr odeBodyGetAngularVel(int bodyId)
    {
        IntPtr b = GetBody(bodyId);
        return b == IntPtr.Zero ? Return3(0, 0, 0) : Return3(Ode.dBodyGetAngularVel(b));
    }

    static double BodyMass(IntPtr b)
    {
        dMass m = new dMass();
        Ode.dBodyGetMass(b, ref m);
        return m.mass;
    }

    /// <summary>Scales the body's mass (and inertia) to the total given; a mass that is not positive is refused.</summary>
    public static void odeBodySetMass(int bodyId, float mass)
    {
        if (contexts == null || !(mass > 0) || float.IsInfinity(mass)) return;
        EachBody(bodyId, b =>
        {
            dMass m = new dMass();
            Ode.dBodyGetMass(b, ref m);
            if (m.mass > 0)
            {
                double k = mass / m.mass;
                m.mass = mass;
                unsafe
                {
                    for (int i = 0; i < 12; i++) m.I[i] *= k;
                }
                SetBodyMass(b, ref m);
            }
        });
    }

    public static float odeBodyGetMass(int bodyId)
    {
        IntPtr b = GetBody(bodyId);
        return b == IntPtr.Zero ? 0 : (float)BodyMass(b);
    }

    delegate void ForceFn(IntPtr b, double x, double y, double z);
    delegate void ForceAtFn(IntPtr b, double fx, double fy, double fz, double px, double py, double pz);

    static void Force(int bodyId, IntPtr f, ForceFn fn)
    {
        if (contexts == null || f == IntPtr.Zero) return;
        double[] v = ReadFloats(f, 3);
        if (Finite(v)) EachBody(bodyId, b => fn(b, v[0], v[1], v[2]));
    }

    static void ForceAt(int bodyId, IntPtr f, IntPtr p, ForceAtFn fn)
    {
        if (contexts == null || f == IntPtr.Zero || p == IntPtr.Zero) return;
        double[] v = ReadFloats(f, 3), q = ReadFloats(p, 3);
        if (Finite(v) && Finite(q)) EachBody(bodyId, b => fn(b, v[0], v[1], v[2], q[0], q[1], q[2]));
    }

    public static void odeBodyAddForce(int bodyId, IntPtr f) { Force(bodyId, f, Ode.dBodyAddForce); }
    public static void odeBodyAddTorque(int bodyId, IntPtr f) { Force(bodyId, f, Ode.dBodyAddTorque); }
    public static void odeBodyAddRelForce(int bodyId, IntPtr f) { Force(bodyId, f, Ode.dBodyAddRelForce); }
    public static void odeBodyAddRelTorque(int bodyId, IntPtr f) { Force(bodyId, f, Ode.dBodyAddRelTorque); }
    public static void odeBodyAddForceAtPos(int bodyId, IntPtr f, IntPtr p) { ForceAt(bodyId, f, p, Ode.dBodyAddForceAtPos); }
    public static void odeBodyAddForceAtRelPos(int bodyId, IntPtr f, IntPtr p) { ForceAt(bodyId, f, p, Ode.dBodyAddForceAtRelPos); }
    public static void odeBodyAddRelForceAtPos(int bodyId, IntPtr f, IntPtr p) { ForceAt(bodyId, f, p, Ode.dBodyAddRelForceAtPos); }
    public static void odeBodyAddRelForceAtRelPos(int bodyId, IntPtr f, IntPtr p) { ForceAt(bodyId, f, p, Ode.dBodyAddRelForceAtRelPos); }
    public static void odeBodySetForce(int bodyId, IntPtr f) { Force(bodyId, f, Ode.dBodySetForce); }
    public static void odeBodySetTorque(int bodyId, IntPtr f) { Force(bodyId, f, Ode.dBodySetTorque); }

    public static IntPtr odeBodyGetForce(int bodyId)
    {
        IntPtr b = GetBody(bodyId);
        return b == IntPtr.Zero ? Return3(0, 0, 0) : Return3(Ode.dBodyGetForce(b));
    }

    public static IntPtr odeBodyGetTorque(int bodyId)
    {
        IntPtr b = GetBody(bodyId);
        return b == IntPtr.Zero ? Return3(0, 0, 0) : Return3(Ode.dBodyGetTorque(b));
    }

    public static bool odeBodySetDynamic(int bodyId)
    {
        bool any = false;
        if (contexts != null) EachBody(bodyId, b => { Ode.dBodySetDynamic(b); any = true; });
        return any;
    }

    public static bool odeBodySetKinematic(int bodyId)
    {
        bool any = false;
        if (contexts != null) EachBody(bodyId, b => { Ode.dBodySetKinematic(b); any = true; });
        return any;
    }

    public static bool odeBodyIsKinematic(int bodyId)
    {
        IntPtr b = GetBody(bodyId);
        return b != IntPtr.Zero && Ode.dBodyIsKinematic(b) != 0;
    }

    // ---------------------------------------------------------------- mass

    /// <summary>ODE's dBodySetMass gives a kinematic body an inverse mass again, which the solver would then move: it stays kinematic.</summary>
    static void SetBodyMass(IntPtr b, ref dMass m)
    {
        bool kinematic = Ode.dBodyIsKinematic(b) != 0;
        Ode.dBodySetMass(b, ref m);
        if (kinematic) Ode.dBodySetKinematic(b);
    }

    delegate void MassFn(ref dMass m);

    /// <summary>Sets the body's mass from a shape; sizes or masses that are not positive are refused.</summary>
    static void SetMass(int bodyId, MassFn fn, params double[] sizes)
    {
        if (contexts == null) return;
        foreach (double s in sizes)
            if (!(s > 0) || double.IsInfinity(s)) return;
        EachBody(bodyId, b =>
        {
            dMass m = new dMass();
            Ode.dMassSetZero(ref m);
            fn(ref m);
            if (m.mass > 0) SetBodyMass(b, ref m);
        });
    }

    // Capsules and cylinders lie along the body's y axis, as a Unity capsule does (see odeFixUnityRotation).
    public static void odeMassSetSphere(int bodyId, float density, float radius) { SetMass(bodyId, (ref dMass m) => Ode.dMassSetSphere(ref m, density, radius), density, radius); }
    public static void odeMassSetSphereTotal(int bodyId, float total_mass, float radius) { SetMass(bodyId, (ref dMass m) => Ode.dMassSetSphereTotal(ref m, total_mass, radius), total_mass, radius); }
    public static void odeMassSetCapsule(int bodyId, float density, float radius, float length) { SetMass(bodyId, (ref dMass m) => Ode.dMassSetCapsule(ref m, density, 2, radius, length), density, radius, length); }
    public static void odeMassSetCapsuleTotal(int bodyId, float total_mass, float radius, float length) { SetMass(bodyId, (ref dMass m) => Ode.dMassSetCapsuleTotal(ref m, total_mass, 2, radius, length), total_mass, radius, length); }
    public static void odeMassSetCylinder(int bodyId, float density, float radius, float length) { SetMass(bodyId, (ref dMass m) => Ode.dMassSetCylinder(ref m, density, 2, radius, length), density, radius, length); }
    public static void odeMassSetCylinderTotal(int bodyId, float total_mass, float radius, float length) { SetMass(bodyId, (ref dMass m) => Ode.dMassSetCylinderTotal(ref m, total_mass, 2, radius, length), total_mass, radius, length); }
    public static void odeMassSetBox(int bodyId, float density, float lx, float ly, float lz) { SetMass(bodyId, (ref dMass m) => Ode.dMassSetBox(ref m, density, lx, ly, lz), density, lx, ly, lz); }
    public static void odeMassSetBoxTotal(int bodyId, float total_mass, float lx, float ly, float lz) { SetMass(bodyId, (ref dMass m) => Ode.dMassSetBoxTotal(ref m, total_mass, lx, ly, lz), total_mass, lx, ly, lz); }

    // ---------------------------------------------------------------- geoms

    delegate IntPtr GeomMaker(OdeContext ctx);

    static int CreateGeom(GeomMaker make)
    {
        if (contexts == null) return 0;
        int id;
        lock (idLock) id = nextGeomId++;
        EachContext(ctx =>
        {
            IntPtr g = make(ctx);
            Ode.dGeomSetData(g, (IntPtr)id);
            OdeContext.Put(ctx.geoms, id, g);
        });
        return id;
    }

    static double Size(float v) { return float.IsNaN(v) || float.IsInfinity(v) || v < 0 ? 0 : v; }

    public static void odeGeomDestroy(int geomId)
    {
        if (contexts == null) return;
        EachContext(ctx =>
        {
            IntPtr g = ctx.Geom(geomId);
            if (g == IntPtr.Zero) return;
            Ode.dGeomDestroy(g);
            ctx.geoms[geomId] = IntPtr.Zero;
        });
    }

    public static bool odeGeomSetBody(int geomId, int bodyId)
    {
        if (contexts == null) return false;
        bool any = false;
        EachContext(ctx =>
        {
            IntPtr g = ctx.Geom(geomId);
            if (g == IntPtr.Zero) return;
            Ode.dGeomSetBody(g, ctx.Body(bodyId));
            any = true;
        });
        return any;
    }

    public static int odeGeomGetBody(int geomId)
    {
        IntPtr g = GetGeom(geomId);
        return g == IntPtr.Zero ? 0 : BodyId(Ode.dGeomGetBody(g));
    }

    public static void odeGeomSetPosition(int geomId, float x, float y, float z)
    {
        if (contexts != null && Finite(x, y, z)) EachGeom(geomId, g => Ode.dGeomSetPosition(g, x, y, z));
    }

    public static void odeGeomSetQuaternion(int geomId, IntPtr nativeQ)
    {
        if (contexts == null || nativeQ == IntPtr.Zero) return;
        QuatD q = QuatD.ReadFloats(nativeQ);
        if (!Finite(q.w, q.x, q.y, q.z) || q.w * q.w + q.x * q.x + q.y * q.y + q.z * q.z < 1e-12) return;
        double[] normalized = q.Normalized.ToArray();
        EachGeom(geomId, g => Ode.dGeomSetQuaternion(g, normalized));
    }

    public static IntPtr odeGeomGetPosition(int geomId)
    {
        IntPtr g = GetGeom(geomId);
        return g == IntPtr.Zero ? Return3(0, 0, 0) : Return3(Ode.dGeomGetPosition(g));
    }

    public static void odeGeomGetQuaternion(int geomId, IntPtr result)
    {
        IntPtr g = GetGeom(geomId);
        double[] q = { 1, 0, 0, 0 };
        if (g != IntPtr.Zero) Ode.dGeomGetQuaternion(g, q);
        if (result != IntPtr.Zero) Marshal.Copy(new[] { (float)q[0], (float)q[1], (float)q[2], (float)q[3] }, 0, result, 4);
    }

    public static void odeGeomSetOffsetWorldPosition(int geomId, float x, float y, float z)
    {
        if (contexts == null || !Finite(x, y, z)) return;
        EachGeom(geomId, g =>
        {
            if (Ode.dGeomGetBody(g) != IntPtr.Zero) Ode.dGeomSetOffsetWorldPosition(g, x, y, z);
        });
    }

    /// <summary>Turns an ODE capsule (along z) to lie along y, as a Unity capsule does.</summary>
    public static void odeFixUnityRotation(int geomId)
    {
        if (contexts == null) return;
        double h = Math.Sqrt(0.5);
        double[] q = { h, -h, 0, 0 };
        EachGeom(geomId, g =>
        {
            if (Ode.dGeomGetBody(g) != IntPtr.Zero) Ode.dGeomSetOffsetQuaternion(g, q);
            else Ode.dGeomSetQuaternion(g, q);
        });
    }

    public static void odeGeomSetCategoryBits(int geomId, uint bits) { if (contexts != null) EachGeom(geomId, g => Ode.dGeomSetCategoryBits(g, bits)); }
    public static void odeGeomSetCollideBits(int geomId, uint bits) { if (contexts != null) EachGeom(geomId, g => Ode.dGeomSetCollideBits(g, bits)); }

    public static uint odeGeomGetCategoryBits(int geomId)
    {
        IntPtr g = GetGeom(geomId);
        return g == IntPtr.Zero ? 0 : (uint)Ode.dGeomGetCategoryBits(g);
    }

    public static uint odeGeomGetCollideBits(int geomId)
    {
        IntPtr g = GetGeom(geomId);
        return g == IntPtr.Zero ? 0 : (uint)Ode.dGeomGetCollideBits(g);
    }

    public static int odeCreateSphere(float radius) { return CreateGeom(ctx => Ode.dCreateSphere(ctx.space, Size(radius))); }

    public static void odeGeomSphereSetRadius(int geomId, float radius) { if (contexts != null) EachGeom(geomId, g => Ode.dGeomSphereSetRadius(g, Size(radius))); }

    public static float odeGeomSphereGetRadius(int geomId)
    {
        IntPtr g = GetGeom(geomId);
        return g == IntPtr.Zero ? 0 : (float)Ode.dGeomSphereGetRadius(g);
    }

    /// <summary>Depth of a point inside the sphere, negative outside.</summary>
    public static float dGeomSpherePointDepth(int geomId, float x, float y, float z)
    {
        IntPtr g = GetGeom(geomId);
        return g == IntPtr.Zero ? 0 : (float)Ode.dGeomSpherePointDepth(g, x, y, z);
    }

    public static int odeCreateBox(float lx, float ly, float lz) { return CreateGeom(ctx => Ode.dCreateBox(ctx.space, Size(lx), Size(ly), Size(lz))); }

    public static void odeGeomBoxSetLengths(int geomId, float lx, float ly, float lz)
    {
        if (contexts != null) EachGeom(geomId, g => Ode.dGeomBoxSetLengths(g, Size(lx), Size(ly), Size(lz)));
    }

    public static void odeGeomBoxGetLengths(int geomId, out float lx, out float ly, out float lz)
    {
        IntPtr g = GetGeom(geomId);
        double[] l = new double[4];
        if (g != IntPtr.Zero) Ode.dGeomBoxGetLengths(g, l);
        lx = (float)l[0];
        ly = (float)l[1];
        lz = (float)l[2];
    }

    public static float dGeomBoxPointDepth(int geomId, float x, float y, float z)
    {
        IntPtr g = GetGeom(geomId);
        return g == IntPtr.Zero ? 0 : (float)Ode.dGeomBoxPointDepth(g, x, y, z);
    }

    /// <summary>The plane a*x + b*y + c*z = d in each selected context's space (spaceId is not used).</summary>
    public static int odeCreatePlane(int spaceId, float a, float b, float c, float d)
    {
        if (!Finite(a, b, c, d) || a * a + b * b + c * c < 1e-12) return 0;
        return CreateGeom(ctx => Ode.dCreatePlane(ctx.space, a, b, c, d));
    }

    public static void odeGeomPlaneSetParams(int geomId, float a, float b, float c, float d)
    {
        if (contexts != null && Finite(a, b, c, d) && a * a + b * b + c * c > 1e-12) EachGeom(geomId, g => Ode.dGeomPlaneSetParams(g, a, b, c, d));
    }

    public static float odeGeomPlanePointDepth(int geomId, float x, float y, float z)
    {
        IntPtr g = GetGeom(geomId);
        return g == IntPtr.Zero ? 0 : (float)Ode.dGeomPlanePointDepth(g, x, y, z);
    }

    /// <summary>A heightfield from widthSamples x depthSamples floats (copied), centred on the origin with y up.</summary>
    public static int odeCreateHeightfield(HandleRef heightData, float width, float depth, int widthSamples, int depthSamples, float scale, float offset, float thickness, int wrap)
    {
        if (heightData.Handle == IntPtr.Zero || widthSamples < 2 || depthSamples < 2 || !(width > 0) || !(depth > 0)) return 0;
        IntPtr heights = heightData.Handle;
        int id = CreateGeom(ctx =>
        {
            IntPtr data = Ode.dGeomHeightfieldDataCreate();
            Ode.dGeomHeightfieldDataBuildSingle(data, heights, 1, width, depth, widthSamples, depthSamples, scale, offset, thickness, wrap);
            return Ode.dCreateHeightfield(ctx.space, data, 1);
        });
        GC.KeepAlive(heightData.Wrapper);
        return id;
    }

    public static int odeCreateCapsule(int spaceId, float radius, float length) { return CreateGeom(ctx => Ode.dCreateCapsule(ctx.space, Size(radius), Size(length))); }

    public static void odeGeomCapsuleSetParams(int geomId, float radius, float length)
    {
        if (contexts != null) EachGeom(geomId, g => Ode.dGeomCapsuleSetParams(g, Size(radius), Size(length)));
    }

    public static void odeGeomCapsuleGetParams(int geomId, out float radius, out float length)
    {
        IntPtr g = GetGeom(geomId);
        double r = 0, l = 0;
        if (g != IntPtr.Zero) Ode.dGeomCapsuleGetParams(g, out r, out l);
        radius = (float)r;
        length = (float)l;
    }

    public static float odeGeomCapsulePointDepth(int geomId, float x, float y, float z)
    {
        IntPtr g = GetGeom(geomId);
        return g == IntPtr.Zero ? 0 : (float)Ode.dGeomCapsulePointDepth(g, x, y, z);
    }

    // ---------------------------------------------------------------- raycasts

    [ThreadStatic] static double rayBestDepth;
    [ThreadStatic] static double[] rayBestPos;
    [ThreadStatic] static int rayBestBody;
    [ThreadStatic] static bool rayHit;
    [ThreadStatic] static uint rayCategory, rayCollide;

    static void RayNear(IntPtr data, IntPtr o1, IntPtr o2)
    {
        IntPtr geom = o1 == data ? o2 : o1;
        if ((rayCategory & (uint)Ode.dGeomGetCollideBits(geom)) == 0 && ((uint)Ode.dGeomGetCategoryBits(geom) & rayCollide) == 0) return;
        if (contactBuffer == null) contactBuffer = new dContactGeom[MaxContactsPerPair];
        int n = Ode.dCollide(o1, o2, 1, contactBuffer, Marshal.SizeOf(typeof(dContactGeom)));
        if (n < 1) return;
        dContactGeom c = contactBuffer[0];
        if (rayHit && c.depth >= rayBestDepth) return;
        rayHit = true;
        rayBestDepth = c.depth;
        rayBestPos = new[] { c.posX, c.posY, c.posZ };
        rayBestBody = BodyId(Ode.dGeomGetBody(geom));
    }

    /// <summary>The nearest geom along the ray; out_pos and the distance are those of the hit, or of the ray's end on a miss.</summary>
    static bool Raycast(float px, float py, float pz, float dx, float dy, float dz, float length, IntPtr out_pos, out float out_depth, uint collideBits, uint categoryBits, out int body)
    {
        body = -1;
        out_depth = length;
        OdeContext ctx = Ctx;
        double[] d = Vec.Normalized(new double[] { dx, dy, dz });
        Write3(out_pos, px + d[0] * length, py + d[1] * length, pz + d[2] * length);
        if (ctx == null || !Finite(px, py, pz, dx, dy, dz, length) || !(length > 0) || d[0] == 0 && d[1] == 0 && d[2] == 0) return false;
        EnsureThreadData();
        lock (ctx.sync)
        {
            IntPtr ray = Ode.dCreateRay(IntPtr.Zero, length);
            Ode.dGeomRaySet(ray, px, py, pz, d[0], d[1], d[2]);
            Ode.dGeomSetCategoryBits(ray, categoryBits);
            Ode.dGeomSetCollideBits(ray, collideBits);
            rayHit = false;
            rayCategory = categoryBits;
            rayCollide = collideBits;
            Ode.dSpaceCollide2(ray, ctx.space, ray, rayCallback);
            Ode.dGeomDestroy(ray);
        }
        if (!rayHit) return false;
        out_depth = (float)rayBestDepth;
        Write3(out_pos, rayBestPos[0], rayBestPos[1], rayBestPos[2]);
        body = rayBestBody;
        return true;
    }

    /// <summary>Id of the body hit (0 for static geometry), or -1 on a miss.</summary>
    public static int odeRaycast__SWIG_0(float px, float py, float pz, float dx, float dy, float dz, float length, IntPtr out_pos, out float out_depth, uint collideBits, uint categoryBits)
    {
        int body;
        Raycast(px, py, pz, dx, dy, dz, length, out_pos, out out_depth, collideBits, categoryBits, out body);
        return body;
    }

    public static int odeRaycast__SWIG_1(float px, float py, float pz, float dx, float dy, float dz, float length, IntPtr out_pos, out float out_depth, uint collideBits)
    {
        return odeRaycast__SWIG_0(px, py, pz, dx, dy, dz, length, out_pos, out out_depth, collideBits, uint.MaxValue);
    }

    public static int odeRaycast__SWIG_2(float px, float py, float pz, float dx, float dy, float dz, float length, IntPtr out_pos, out float out_depth)
    {
        return odeRaycast__SWIG_0(px, py, pz, dx, dy, dz, length, out_pos, out out_depth, uint.MaxValue, uint.MaxValue);
    }

    public static bool odeRaycastGeom__SWIG_0(float px, float py, float pz, float dx, float dy, float dz, float length, IntPtr out_pos, out float out_depth, uint collideBits, uint categoryBits)
    {
        int body;
        return Raycast(px, py, pz, dx, dy, dz, length, out_pos, out out_depth, collideBits, categoryBits, out body);
    }

    public static bool odeRaycastGeom__SWIG_1(float px, float py, float pz, float dx, float dy, float dz, float length, IntPtr out_pos, out float out_depth, uint collideBits)
    {
        return odeRaycastGeom__SWIG_0(px, py, pz, dx, dy, dz, length, out_pos, out out_depth, collideBits, uint.MaxValue);
    }

    public static bool odeRaycastGeom__SWIG_2(float px, float py, float pz, float dx, float dy, float dz, float length, IntPtr out_pos, out float out_depth)
    {
        return odeRaycastGeom__SWIG_0(px, py, pz, dx, dy, dz, length, out_pos, out out_depth, uint.MaxValue, uint.MaxValue);
    }
}
