// Stand-in for the Unity engine's Quaternion: Unity's conventions (left-handed, Y up, Euler angles
// in degrees applied Z, then X, then Y), computed for real. Exactly four sequential floats x, y, z, w.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    case 3: return w;
                    default: throw new IndexOutOfRangeException("Invalid Quaternion index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Quaternion index!");
                }
            }
        }

        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
                lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
            float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
            float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
            float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            return new Vector3(
                (1f - (yy + zz)) * v.x + (xy - wz) * v.y + (xz + wy) * v.z,
                (xy + wz) * v.x + (1f - (xx + zz)) * v.y + (yz - wx) * v.z,
                (xz - wy) * v.x + (yz + wx) * v.y + (1f - (xx + yy)) * v.z);
        }

        /// <summary>Equal when the dot product is above 0.999999, as in Unity.</summary>
        public static bool operator ==(Quaternion lhs, Quaternion rhs) { return Dot(lhs, rhs) > 0.999999f; }
        public static bool operator !=(Quaternion lhs, Quaternion rhs) { return !(lhs == rhs); }

        public override bool Equals(object other)
        {
            if (!(other is Quaternion)) return false;
            Quaternion q = (Quaternion)other;
            return x.Equals(q.x) && y.Equals(q.y) && z.Equals(q.z) && w.Equals(q.w);
        }

        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1); }

        /// <summary>
        /// The dot product of two rotations, within [-1, 1]: float rounding past that (two equal
        /// rotations that went through different products) is cut off, so that Acos of it is an angle.
        /// </summary>
        public static float Dot(Quaternion a, Quaternion b) { return Mathf.Clamp(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w, -1f, 1f); }

        static float SqrNorm(Quaternion q) { return q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w; }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = SqrNorm(q);
            if (n < 1e-20f) return q;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        static Quaternion Normalize(Quaternion q)
        {
            float m = (float)Math.Sqrt(SqrNorm(q));
            if (m < Mathf.Epsilon) return identity;
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        /// <summary>Rotation of angle degrees about axis.</summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            if (n.sqrMagnitude < 1e-12f) return identity;
            double half = angle * Mathf.Deg2Rad * 0.5;
            float s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        /// <summary>Angle in degrees (0..360) and unit axis of this rotation.</summary>
        public void ToAngleAxis(out float angle, out Vector3 axis)
        {
            Quaternion q = Normalize(this);
            float cw = Mathf.Clamp(q.w, -1f, 1f);
            angle = 2f * (float)Math.Acos(cw) * Mathf.Rad2Deg;
            float s = (float)Math.Sqrt(Math.Max(0.0, 1.0 - cw * cw));
            if (s < 1e-6f) axis = Vector3.right;
            else axis = new Vector3(q.x / s, q.y / s, q.z / s);
        }

        /// <summary>Rotates z degrees about z, then x degrees about x, then y degrees about y.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion Euler(Vector3 euler) { return Euler(euler.x, euler.y, euler.z); }

        /// <summary>Euler angles in degrees, each in [0, 360), the inverse of Euler.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                Quaternion q = Normalize(this);
                // Rows of the rotation matrix that Euler (Ry * Rx * Rz) gives.
                float m02 = 2f * (q.x * q.z + q.w * q.y);
                float m12 = 2f * (q.y * q.z - q.w * q.x);
                float m22 = 1f - 2f * (q.x * q.x + q.y * q.y);
                float m10 = 2f * (q.x * q.y + q.w * q.z);
                float m11 = 1f - 2f * (q.x * q.x + q.z * q.z);
                float m00 = 1f - 2f * (q.y * q.y + q.z * q.z);
                float m20 = 2f * (q.x * q.z - q.w * q.y);
                float ex, ey, ez;
                float sx = Mathf.Clamp(-m12, -1f, 1f);
                ex = (float)Math.Asin(sx);
                if (Math.Abs(sx) < 0.9999f)
                {
                    ey = (float)Math.Atan2(m02, m22);
                    ez = (float)Math.Atan2(m10, m11);
                }
                else
                {
                    ey = (float)Math.Atan2(-m20, m00);
                    ez = 0f;
                }
                return new Vector3(Wrap360(ex * Mathf.Rad2Deg), Wrap360(ey * Mathf.Rad2Deg), Wrap360(ez * Mathf.Rad2Deg));
            }
            set { this = Euler(value); }
        }

        static float Wrap360(float a)
        {
            a %= 360f;
            if (a < 0) a += 360f;
            if (a >= 360f) a -= 360f;
            return a;
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) { return SlerpUnclamped(a, b, Mathf.Clamp01(t)); }

        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float dot = Dot(a, b);
            if (dot < 0)
            {
                dot = -dot;
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            }
            float wa, wb;
            if (dot > 0.9995f)
            {
                wa = 1f - t;
                wb = t;
            }
            else
            {
                double theta = Math.Acos(dot);
                double sin = Math.Sin(theta);
                wa = (float)(Math.Sin((1 - t) * theta) / sin);
                wb = (float)(Math.Sin(t * theta) / sin);
            }
            return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
        }

        /// <summary>Normalized linear interpolation along the shorter arc.</summary>
        public static Quaternion Lerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            if (Dot(a, b) < 0) b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            return Normalize(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
        }

        /// <summary>Angle in degrees between two rotations.</summary>
        public static float Angle(Quaternion a, Quaternion b)
        {
            // Dot already clamps here, unlike Unity's Dot, which returns the raw sum, so this Min
            // never changes the value.
            float dot = Math.Min(Math.Abs(Dot(a, b)), 1f);
            return dot > 0.999999f ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 f = fromDirection.normalized, t = toDirection.normalized;
            float dot = Vector3.Dot(f, t);
            if (dot > 0.999999f) return identity;
            if (dot < -0.999999f)
            {
                Vector3 axis = Vector3.Cross(f, Math.Abs(f.x) < 0.9f ? Vector3.right : Vector3.up);
                return AngleAxis(180f, axis);
            }
            return AngleAxis(Vector3.Angle(f, t), Vector3.Cross(f, t));
        }

        public static Quaternion LookRotation(Vector3 forward) { return LookRotation(forward, Vector3.up); }

        /// <summary>Rotation whose z axis points along forward and y axis as close to upwards as possible.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 zAxis = forward.normalized;
            // A zero forward gives identity silently here, whereas Unity also logs a warning about
            // the zero viewing vector.
            if (zAxis.sqrMagnitude < 1e-12f) return identity;
            Vector3 xAxis = Vector3.Cross(upwards, zAxis).normalized;
            if (xAxis.sqrMagnitude < 1e-12f) return FromToRotation(Vector3.forward, zAxis);
            Vector3 yAxis = Vector3.Cross(zAxis, xAxis);
            float m00 = xAxis.x, m01 = yAxis.x, m02 = zAxis.x;
            float m10 = xAxis.y, m11 = yAxis.y, m12 = zAxis.y;
            float m20 = xAxis.z, m21 = yAxis.z, m22 = zAxis.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return Normalize(q);
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            if (angle == 0f) return to;
            return SlerpUnclamped(from, to, Math.Min(1f, maxDegreesDelta / angle));
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1}, {3:F1})", x, y, z, w);
        }
    }
}
