using System;

namespace RennoVex
{
	/// <summary>
	/// One scalar spline stepped forward in time: its state is a value and its rate, and each step
	/// moves along a cubic Hermite segment toward the next key, whose tangent comes from the key
	/// after it (Kochanek-Bartels with tension t; 0 gives Catmull-Rom). linearMix blends toward
	/// plain linear interpolation between the value and the key.
	/// </summary>
	public class RecursiveTCBSpline
	{
		public float t = 0;
		public float linearMix = 0;
		public float savedCurrent;
		public float savedDCurrent;

		private float current;
		private float dCurrent;

		public float currentValue
		{
			get { return current; }
		}

		public void setCurrentValue(float value)
		{
			current = value;
		}

		public void setState(float value, float derivative)
		{
			current = value;
			dCurrent = derivative;
		}

		public void save()
		{
			savedCurrent = current;
			savedDCurrent = dCurrent;
		}

		public void restore()
		{
			current = savedCurrent;
			dCurrent = savedDCurrent;
		}

		public void copyStateFrom(RecursiveTCBSpline other)
		{
			current = other.current;
			dCurrent = other.dCurrent;
		}

		/// <summary>Advances dt seconds toward key p1, due in t1 seconds, with key p2 due in t2 seconds after now.</summary>
		public void step(float dt, float p1, float t1, float p2, float t2)
		{
			// The rate at key p1: the mean of the slopes into and out of it, scaled by the tension.
			float slopeIn = t1 > 1e-6f ? (p1 - current) / t1 : 0;
			float slopeOut = t2 - t1 > 1e-6f ? (p2 - p1) / (t2 - t1) : slopeIn;
			float m1 = (1 - t) * 0.5f * (slopeIn + slopeOut);
			if (t1 <= 1e-6f || dt >= t1)
			{
				current = p1;
				dCurrent = m1;
				return;
			}
			float s = dt / t1;
			float s2 = s * s, s3 = s2 * s;
			float value = (2 * s3 - 3 * s2 + 1) * current + (s3 - 2 * s2 + s) * t1 * dCurrent + (-2 * s3 + 3 * s2) * p1 + (s3 - s2) * t1 * m1;
			float rate = (6 * s2 - 6 * s) / t1 * current + (3 * s2 - 4 * s + 1) * dCurrent + (-6 * s2 + 6 * s) / t1 * p1 + (3 * s2 - 2 * s) * m1;
			float linearValue = current + (p1 - current) * s;
			current = value + (linearValue - value) * linearMix;
			dCurrent = rate + (slopeIn - rate) * linearMix;
		}
	}
}
