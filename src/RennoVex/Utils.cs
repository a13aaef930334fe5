namespace RennoVex
{
	public static class Utils
	{
		/// <summary>A smooth step from 0 (x at or below lo) to 1 (x at or above hi).</summary>
		public static double dualSoftThresholdGt(double x, double lo, double hi)
		{
			if (x <= lo) return 0;
			if (x >= hi) return 1;
			double t = (x - lo) / (hi - lo);
			return t * t * (3 - 2 * t);
		}

		/// <summary>A smooth step from 1 (x at or below lo) to 0 (x at or above hi).</summary>
		public static double dualSoftThresholdLt(double x, double lo, double hi)
		{
			return 1 - dualSoftThresholdGt(x, lo, hi);
		}
	}
}
