/*
 * Plots a rolling history of optimizer fitness values as a line graph over the main camera, with
 * min and max labels beside it. AddResult appends each result to a circular buffer, along with the
 * share of initial guesses among the previous 100. OnRenderObject takes the newest results that
 * fit the chosen time span and averages them in groups. It scales the averages between the span's
 * min and max, linearly or in log10, and draws segments green when a group holds an initial guess
 * and red otherwise. Update cycles the span with E and Shift+E and toggles log scale with F; OnGUI
 * shows the label strings OnRenderObject last stored.
 */
using RennoVex;
using System;
using System.Linq;
using UnityEngine;

public class PhysicalInterpolationResultsGUI : MonoBehaviour
{
	public BufferSize bufferSize;
	public bool logScale;

	private Rect rect;
	private const float width = 500;
	private const float height = 100;
	private const float margin = 10;

	private CircularBuffer<Result> buffer = new CircularBuffer<Result>(500000);

	/// <summary>
	/// Data ranges for Map. x spans 0 to nShowFrames and is set on each draw; y stays 0 to 1,
	/// because values are normalized first.
	/// </summary>
	private Vector2 min = new Vector2(0, 0);
	private Vector2 max = new Vector2(0, 1);

	private string minValue = string.Empty;
	private string maxValue = string.Empty;

	/// <summary>
	/// Frames covered by the chosen span at a fixed 25 per second: 25 for a second, 1500 for a
	/// minute, 90000 for an hour; None gives 0.
	/// </summary>
	private int nShowFrames
	{
		get {
			float timestep = 0.04f;
			float hz = 1.0f / timestep;
			int nFrames = 0;
			if( bufferSize == BufferSize.Second ) {
				nFrames = (int)hz;
			}
			else if( bufferSize == BufferSize.TenSeconds ) {
				nFrames = (int)(10f * hz);
			}
			else if( bufferSize == BufferSize.Minute ) {
				nFrames = (int)(60f * hz);
			}
			else if( bufferSize == BufferSize.QuaterHour ) {
				nFrames = (int)(900f * hz);
			}
			else if( bufferSize == BufferSize.Hour ) {
				nFrames = (int)(3600f * hz);
			}
			else if( bufferSize == BufferSize.Hours4 ) {
				nFrames = (int)(4f * 3600f * hz);
			}
			else if( bufferSize == BufferSize.Day ) {
				nFrames = (int)(3600f * 24f * hz);
			}
			return nFrames;
		}
	}

	void Start()
	{
		rect = new Rect(0f, 10f, width, height);
	}

	void Update()
	{
		if( Input.GetKeyDown(KeyCode.E) ) {
			if( Input.GetKey(KeyCode.LeftShift) ) {
				// Shift+E steps backward and E forward through every value below Last, None
				// included, wrapping at both ends.
				int newIndex = (int)bufferSize - 1;
				if( newIndex < 0 ) {
					newIndex = (int)BufferSize.Last - 1;
				}
				bufferSize = (BufferSize)newIndex;
			}
			else {
				int newIndex = (int)bufferSize + 1;
				if( newIndex >= (int)BufferSize.Last ) {
					newIndex = 0;
				}
				bufferSize = (BufferSize)newIndex;
			}
			Debug.Log("Switched buffer size to: " + bufferSize);
		}

		if( Input.GetKeyDown(KeyCode.F) ) {
			logScale = !logScale;
		}
	}

	void OnGUI()
	{
		GUILayout.BeginArea(new Rect(rect.x + rect.width, rect.y - margin, 80, rect.height));
		GUI.color = Color.white;
		GUILayout.TextArea(maxValue);
		GUILayout.EndArea();

		GUILayout.BeginArea(new Rect(rect.x + rect.width, rect.y + rect.height - margin, 80, rect.height));
		GUI.color = Color.white;
		GUILayout.TextArea(minValue);
		GUILayout.EndArea();
	}

	public void AddResult(int frame, double fitness, bool initialGuess)
	{
		Result result = new Result();
		result.frame = frame;
		result.fitness = fitness;
		result.initialGuess = initialGuess;
		int countRecent = 100;
		// Fraction of initial guesses among the up to 100 newest stored results, taken before this
		// one is added; it is divided by 100 even while fewer results exist.
		result.guessRatio = buffer.TakeLast(countRecent).Count(r => r.initialGuess) / (float)(countRecent);

		buffer.Add(result);
	}

	void OnRenderObject()
	{
		// OnRenderObject runs for every camera, so drawing is limited to the main camera.
		if( bufferSize == BufferSize.None ) {
			return;
		}

		if( Camera.current != Camera.main ) {
			return;
		}

		// LoadOrtho sets up the 0 to 1 coordinate space that Map targets.
		GraphUtils.setLineMaterialPass();
		GL.PushMatrix();
		GL.LoadOrtho();

		GL.Begin(GL.LINES);

		int nShowFrames = this.nShowFrames;

		// Determine how many frames to draw
		int countToDraw = Mathf.Min(buffer.Count, nShowFrames);

		// Example: a minute span of 1500 frames caps averaging at 500 points, which gives groups
		// of 3 frames; a second span gives groups of 1.
		int countToAvg = Mathf.Min(500, nShowFrames);

		int avgGroupSize = Mathf.FloorToInt((float)nShowFrames / countToAvg);

		// Pushes the newest result to the right edge. With a 1500-frame span and 1000 results it
		// is 500, so drawing starts at x 500. With 3000 results it is -1500, which cancels the
		// 1500 skipped results so the first drawn one sits at x 0.
		int onLeftMargin = nShowFrames - buffer.Count;
		int countSkipFromBeginning = buffer.Count - countToDraw;

		min.x = 0;
		max.x = nShowFrames;

		int headerCount = 4;
		// Five grey lines at the values 0, 0.25, 0.5, 0.75 and 1.
		for( int i = 0; i <= headerCount; i++ ) {
			float y = i * (1f / headerCount);
			DrawLine(0, nShowFrames, y, y, Color.grey, Color.grey);
		}
		
		// Find the min/max values
		double minValue = float.MaxValue;
		double maxValue = float.MinValue;
		// Zero fitness is left out of the range, since its log10 would be infinite.
		for( int i = countSkipFromBeginning; i < buffer.Count - 1; i++ ) {
			double fitnessCur = buffer[i].fitness;
			if( fitnessCur == 0 ) {
				continue;
			}
			if( logScale ) {
				// In log scale the range holds -log10 values, so the labels negate them back into
				// exponents.
				fitnessCur = -Math.Log10(fitnessCur);
			}

			if( fitnessCur < minValue ) {
				minValue = fitnessCur;
			}

			if( fitnessCur > maxValue ) {
				maxValue = fitnessCur;
			}
		}
		// Scale that maps the range from minValue to maxValue onto 0 to 1.
		double yGridStride = 1.0 / (maxValue - minValue);
		if( minValue != float.MaxValue && maxValue != float.MinValue ) {
			if( logScale ) {
				this.minValue = "E" + (-maxValue).ToString("F");
				this.maxValue = "E" + (-minValue).ToString("F");
			}
			else {
				this.minValue = minValue.ToString("E3");
				this.maxValue = maxValue.ToString("E3");
			}
		}

		// Draw checkpoints
		// The average value within a checkpoint is drawn
		for( int i = countSkipFromBeginning; i < buffer.Count - 1; i += avgGroupSize ) {
			// Each step also needs a full following group, so the loop stops when that second
			// group would run past the newest result.
			if( i + avgGroupSize * 2 - 1 >= buffer.Count ) {
				break;
			}
			Result resCur = new Result();
			Result resNext = new Result();
			for( int j = 0; j < avgGroupSize; j++ ) {
				if( i + avgGroupSize + j >= buffer.Count ) {
					break;
				}
				Result rr = buffer[i + j];
				resCur.fitness += rr.fitness;
				resCur.guessRatio += rr.guessRatio;
				// A group counts as an initial guess, and is drawn green, if any of its results
				// was one.
				resCur.initialGuess |= rr.initialGuess;

				rr = buffer[i + avgGroupSize + j];
				resNext.fitness += rr.fitness;
				resNext.guessRatio += rr.guessRatio;
				resNext.initialGuess |= rr.initialGuess;
			}
			resCur.fitness /= avgGroupSize;
			resCur.guessRatio /= avgGroupSize;
			resNext.fitness /= avgGroupSize;
			resNext.guessRatio /= avgGroupSize;
			Color colCur = resCur.initialGuess ? Color.green : Color.red;
			Color colNext = resNext.initialGuess ? Color.green : Color.red;

			if( logScale ) {
				// maxValue here is minus the smallest log10, so adding it puts the smallest
				// fitness at 0; multiplying by yGridStride then puts the largest at 1.
				resCur.fitness = Math.Log10(resCur.fitness) + maxValue;
				resNext.fitness = Math.Log10(resNext.fitness) + maxValue;
			}
			else {
				// The linear curve is offset by the smallest value, as the log curve is.
				resCur.fitness -= minValue;
				resNext.fitness -= minValue;
			}

			resCur.fitness *= yGridStride;
			resNext.fitness *= yGridStride;
			// Each segment joins one group's average, at the group's start frame, to the next
			// group's average, one group width later.
			DrawLine(i + onLeftMargin, i + onLeftMargin + avgGroupSize, resCur.fitness, resNext.fitness, colCur, colNext);
		}

		GL.End();
		GL.PopMatrix();
	}

	/// <summary>
	/// Maps v from the min..max data range into rect, in pixels measured from the top, then divides
	/// by the camera's pixel size to reach GL's 0 to 1 space.
	/// </summary>
	private void Map(ref Vector2 v, Rect rect, Vector2 min, Vector2 max)
	{
		float x = (v.x - min.x) / (max.x - min.x);
		float y = (v.y - min.y) / (max.y - min.y);

		v.x = rect.xMin + x * rect.width;
		v.y = rect.yMin + y * rect.height;

		// UnityEngine.GL uses a different coordinate system so convert it here
		v.x = v.x / Camera.current.pixelWidth;
		v.y = v.y / Camera.current.pixelHeight;

	}

	private void DrawLine(int frame, double value1, double value2, Color color)
	{
		DrawLine(frame, frame + 1, value1, value2, color, color);
	}

	private void DrawLine(int frame, double value1, double value2, Color color1, Color color2)
	{
		DrawLine(frame, frame + 1, value1, value2, color1, color2);
	}

	/// <param name="frame1">Inclusive</param>
	/// <param name="frame2">Exclusive</param>
	private void DrawLine(int frame1, int frame2, double value1, double value2, Color color1, Color color2)
	{
		// Values are flipped before mapping and flipped back after it. With rect at y 10 and
		// height 100, a value of 0 lands 110 pixels below the top of the view and a value of 1
		// lands 10 pixels below it.
		Vector2 p0 = new Vector2(frame1, (float)(1d - value1));
		Vector2 p1 = new Vector2(frame2, (float)(1d - value2));
		Map(ref p0, rect, min, max);
		Map(ref p1, rect, min, max);

		GL.Color(color1);
		GL.Vertex(new Vector3(p0.x, 1 - p0.y));
		GL.Color(color2);
		GL.Vertex(new Vector3(p1.x, 1 - p1.y));
	}

	/// <summary>
	/// One recorded optimizer result; OnRenderObject also uses this type to hold group averages.
	/// </summary>
	public class Result
	{
		public int frame;
		public double fitness;
		public bool initialGuess;
		public float guessRatio;
	}

	public enum BufferSize
	{
		None       = 0,
		Second     = 1,
		TenSeconds = 2,
		Minute     = 3,
		QuaterHour = 4,
		Hour       = 5,
		Hours4     = 6,
		Day        = 7,
		/// <summary>
		/// Last counts the usable values and is the wrap point when cycling; Update never selects
		/// it as a span.
		/// </summary>
		Last       = 8,
	}
}
