using System.Diagnostics;

namespace Win32
{
	/// <summary>A high-resolution wall clock.</summary>
	public class HiPerfTimer
	{
		private readonly Stopwatch stopwatch = Stopwatch.StartNew();

		/// <summary>Seconds since the timer was made.</summary>
		public double getCurrentTime()
		{
			return stopwatch.Elapsed.TotalSeconds;
		}
	}
}
