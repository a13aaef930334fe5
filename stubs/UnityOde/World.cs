// Part of the replacement of the native physics plug-in: what the wrapper adds to ODE. n contexts,
// each a full copy of the world; int ids for bodies, geoms and joints, the same in every context;
// the contacts of the last step; state slots; and angular motors whose Euler angles are computed
// here from the body rotations, so they are never stale.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityOdePlugin
{
    /// <summary>Double-precision vector.</summary>
    internal struct Vec3D
    {
        public double x, y, z;

        public Vec3D(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public static Vec3D operator +(Vec3D a, Vec3D b) { return new Vec3D(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vec3D operator -(Vec3D a, Vec3D b) { return new Vec3D(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vec3D operator *(Vec3D a, double k) { return new Vec3D(a.x * k, a.y * k, a.z * k); }
        public static double Dot(Vec3D a, Vec3D b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vec3D Cross(Vec3D a, Vec3D b) { return new Vec3D(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }

        public Vec3D Normalized
        {
            get
            {
                double m = Math.Sqrt(x * x + y * y + z * z);
                return m < 1e-12 ? new Vec3D(0, 0, 0) : new Vec3D(x / m, y / m, z / m);
            }
        }

        public static unsafe Vec3D Read(IntPtr p)
        {
            double* d = (double*)p;
            return new Vec3D(d[0], d[1], d[2]);
        }
    }

    /// <summary>Double-precision quaternion (w, x, y, z), as ODE stores rotations.</summary>
    internal struct QuatD
    {
        public double w, x, y, z;

        public QuatD(double w, double x, double y, double z) { this.w = w; this.x = x; this.y = y; this.z = z; }

        public static readonly QuatD Identity = new QuatD(1, 0, 0, 0);

        public static QuatD operator *(QuatD a, QuatD b)
        {
            return new QuatD(
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z,
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x);
        }

        public QuatD Conjugate { get { return new QuatD(w, -x, -y, -z); } }

        public QuatD Normalized
        {
            get
            {
                double m = Math.Sqrt(w * w + x * x + y * y + z * z);
                return new QuatD(w / m, x / m, y / m, z / m);
            }
        }

        public Vec3D Rotate(Vec3D v)
        {
            // v + 2w (u x v) + 2 u x (u x v), u the vector part.
            Vec3D u = new Vec3D(x, y, z);
            Vec3D t = Vec3D.Cross(u, v) * 2;
            return v + t * w + Vec3D.Cross(u, t);
        }

        /// <summary>The rotation whose matrix has these orthonormal columns.</summary>
        public static QuatD FromColumns(Vec3D c0, Vec3D c1, Vec3D c2)
        {
            double m00 = c0.x, m01 = c1.x, m02 = c2.x, m10 = c0.y, m11 = c1.y, m12 = c2.y, m20 = c0.z, m21 = c1.z, m22 = c2.z;
            double trace = m00 + m11 + m22;
            QuatD q;
            if (trace > 0)
            {
                double s = Math.Sqrt(trace + 1) * 2;
                q = new QuatD(0.25 * s, (m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                double s = Math.Sqrt(1 + m00 - m11 - m22) * 2;
                q = new QuatD((m21 - m12) / s, 0.25 * s, (m01 + m10) / s, (m02 + m20) / s);
            }
            else if (m11 > m22)
            {
                double s = Math.Sqrt(1 + m11 - m00 - m22) * 2;
                q = new QuatD((m02 - m20) / s, (m01 + m10) / s, 0.25 * s, (m12 + m21) / s);
            }
            else
            {
                double s = Math.Sqrt(1 + m22 - m00 - m11) * 2;
                q = new QuatD((m10 - m01) / s, (m02 + m20) / s, (m12 + m21) / s, 0.25 * s);
            }
            return q.Normalized;
        }

        public static unsafe QuatD Read(IntPtr p)
        {
            double* d = (double*)p;
            return new QuatD(d[0], d[1], d[2], d[3]);
        }

        /// <summary>Four floats w, x, y, z, as the managed side writes quaternions.</summary>
        public static QuatD ReadFloats(IntPtr p)
        {
            float[] f = new float[4];
            Marshal.Copy(p, f, 0, 4);
            return new QuatD(f[0], f[1], f[2], f[3]);
        }

        public double[] ToArray() { return new[] { w, x, y, z }; }
    }

    internal static class Vec
    {
        public static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }

        public static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        public static double[] Normalized(double[] a)
        {
            double m = Math.Sqrt(Dot(a, a));
            return m < 1e-12 ? new double[] { 0, 0, 0 } : new[] { a[0] / m, a[1] / m, a[2] / m };
        }

        public static double[] Read(IntPtr p)
        {
            double[] d = new double[3];
            Marshal.Copy(p, d, 0, 3);
            return d;
        }
    }

    /// <summary>What the wrapper keeps about a joint beside ODE's own object.</summary>
    internal sealed class JointInfo
    {
        public IntPtr joint;
        public int type;
        /// <summary>An angular motor in Euler mode, run here as a user-mode motor whose axes and angles are set before each step.</summary>
        public bool euler;
        public Vec3D axis0InBody1 = new Vec3D(1, 0, 0);
        public Vec3D axis2InBody2 = new Vec3D(0, 0, 1);
        public QuatD reference = QuatD.Identity;
        /// <summary>The joint frame in the first body: axis 0, the axis across, and axis 2 as it was at the reference.</summary>
        public QuatD frame = QuatD.Identity;
        /// <summary>Hinge: the axis in the first body's frame and the relative rotation when it was set.</summary>
        public Vec3D hingeAxisInBody1 = new Vec3D(1, 0, 0);
        public QuatD hingeInitial = QuatD.Identity;
    }

    /// <summary>A joint stop lifted for one step, and its value.</summary>
    internal struct LiftedStop
    {
        public JointInfo joint;
        public int parameter;
        public double value;
    }

    internal struct ContactRecord
    {
        public int body1, body2;
        public float px, py, pz, nx, ny, nz, vx, vy, vz;
    }

    internal sealed class BodyState
    {
        public double[] values = new double[13];
    }

    /// <summary>A saved state: bodies, motor settings, contacts and the random seed.</summary>
    internal sealed class Slot
    {
        public readonly Dictionary<int, BodyState> bodies = new Dictionary<int, BodyState>();
        public readonly Dictionary<int, double[]> motors = new Dictionary<int, double[]>();
        public ContactRecord[] contacts = new ContactRecord[0];
        public ulong seed;
    }

    /// <summary>One copy of the world.</summary>
    internal sealed class OdeContext
    {
        public IntPtr world, space, contactGroup, threading;
        public readonly List<IntPtr> bodies = new List<IntPtr> { IntPtr.Zero };
        public readonly List<IntPtr> geoms = new List<IntPtr> { IntPtr.Zero };
        public readonly List<JointInfo> joints = new List<JointInfo> { null };
        public readonly List<ContactRecord> contacts = new List<ContactRecord>();
        public readonly List<LiftedStop> liftedStops = new List<LiftedStop>();
        public readonly Dictionary<int, double[]> userForces = new Dictionary<int, double[]>();
        public readonly object sync = new object();
        public double softCfm = 1e-5;
        public double mu = 1.0;
        public double[] gravity = { 0, 0, 0 };
        public int index;

        public IntPtr Body(int id) { return id > 0 && id < bodies.Count ? bodies[id] : IntPtr.Zero; }
        public IntPtr Geom(int id) { return id > 0 && id < geoms.Count ? geoms[id] : IntPtr.Zero; }
        public JointInfo Joint(int id) { return id > 0 && id < joints.Count ? joints[id] : null; }

        public static void Put<T>(List<T> list, int id, T value)
        {
            while (list.Count <= id) list.Add(default(T));
            list[id] = value;
        }
    }
}
