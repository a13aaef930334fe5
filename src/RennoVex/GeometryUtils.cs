using UnityEngine;

namespace RennoVex
{
	public static class GeometryUtils
	{
		/// <summary>The point of the segment from a to b nearest to p.</summary>
		public static Vector3 closestPointOnLineSegment(Vector3 p, Vector3 a, Vector3 b)
		{
			Vector3 ab = b - a;
			float lengthSquared = ab.sqrMagnitude;
			if (lengthSquared < 1e-12f) return a;
			return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / lengthSquared);
		}

		/// <summary>The closest point to p of the segment widened by buffer: p itself when it lies within buffer of the segment.</summary>
		public static Vector3 closestPointOnLineSegmentWithBuffer(Vector3 p, Vector3 a, Vector3 b, float buffer)
		{
			Vector3 closest = closestPointOnLineSegment(p, a, b);
			Vector3 offset = p - closest;
			return offset.magnitude <= buffer ? p : closest + offset.normalized * buffer;
		}

		/// <summary>The signed angle in degrees (-180..180) that turns from onto to, counterclockwise positive.</summary>
		public static float fromToAngle2dShortest(Vector2 from, Vector2 to)
		{
			float cross = from.x * to.y - from.y * to.x;
			float dot = from.x * to.x + from.y * to.y;
			return Mathf.Atan2(cross, dot) * Mathf.Rad2Deg;
		}

		/// <summary>The angle (degrees) equal to angle modulo 360 that lies nearest to target.</summary>
		public static float wrapAngleToClosest(float angle, float target)
		{
			return target + Mathf.DeltaAngle(target, angle);
		}
	}
}
