/*
 * Stores fitness results in a circular buffer and draws them as a line graph in the top right of
 * the screen, with text labels for 10 s and 60 s fitness averages. Other code feeds samples
 * through AddResult, and Update cycles the shown time window with E (Shift-E steps backward).
 * OnRenderObject averages blocks of samples into at most about 800 points and draws them with GL,
 * using nShowFrames to turn the window into a sample count. DrawLine and Map turn frame and value
 * pairs into viewport coordinates inside rect, which Start sets.
 */
using UnityEngine;
using System.Linq;

public class ResultsGUI : MonoBehaviour {
	public class Result
	{
		public int frame;
		public double fitness;
		public bool initialGuess;
		public float guessRatio;
		public float guessRatioSmooth;
	}
	
	/// <summary>
	/// Capacity is one day of samples at the default timestep: 24 * 60 * 60 / 0.04 = 2,160,000.
	/// </summary>
	CircularBuffer<Result> buffer = new CircularBuffer<Result>(2160000);

	public float timestep = 0.04f;
	const float width = 800f;
	const float height = 100f;
	const float margin = 10f;
	
	Rect rect;
	
	Vector2 min = new Vector2( 0, 0 );
	/// <summary>
	/// The y range of 0 to 1 spans the full graph height, so fitness outside that range lands
	/// outside rect; the x range is reset on every draw.
	/// </summary>
	Vector2 max = new Vector2( 0, 1 );

	enum BufferSize { // in enough samples are not available, will use available samples
		None=0, Second, TenSeconds, Minute, Hour, Day, Last
	}
	BufferSize bufferSize = BufferSize.None;
		
	int nShowFrames {
		get {
			// With timestep 0.04 there are 25 samples per second, so Minute gives 1500 and Day
			// gives 2,160,000; None and Last give 0.
			float samples = 1f / timestep;
			int res = 0;
			if ( bufferSize == BufferSize.Second )
				res = (int)(samples);
			else if ( bufferSize == BufferSize.TenSeconds )
				res = (int)(10f * samples);
			else if ( bufferSize == BufferSize.Minute )
				res = (int)(60f * samples);
			else if ( bufferSize == BufferSize.Hour )
				res = (int)(60f * 60f * samples);
			else if ( bufferSize == BufferSize.Day )
				res = (int)(24f * 60f * 60f * samples);
			return res;
		}
	}

	void Start() {

		// The y position is measured from the top of the screen; DrawLine flips it for GL.
		rect = new Rect( Screen.width - width - margin, margin, width, height );
	}
	
	void Update() {
		
		if ( Input.GetKeyDown( KeyCode.E ) ) {
			if ( Input.GetKey( KeyCode.LeftShift ) ) {
				// Stepping back from None wraps to Day and stepping forward from Day wraps to
				// None, so Last is never selected.
				int nextAlternative = (int)bufferSize - 1;
				if ( nextAlternative < 0 )
					nextAlternative = (int)BufferSize.Last - 1;
				bufferSize = (BufferSize)nextAlternative;
			} else {
				int nextAlternative = (int)bufferSize + 1;
				if ( nextAlternative >= (int)BufferSize.Last )
					nextAlternative = 0;
				bufferSize = (BufferSize)nextAlternative;
			}
			Debug.Log( "Switched buffer size to: " + bufferSize.ToString() );
		}

	}

	public void AddResult( int frame, double fitness, bool initialGuess, float guessRatio ) {
		Result res = new Result();
		res.frame = frame;
		res.fitness = fitness;
		res.initialGuess = initialGuess;
		res.guessRatio = guessRatio;
		int nTake = 100;
		// The average is taken before the new sample is added and is always divided by 100, so
		// while fewer than 100 samples exist the value ramps up from zero.
		res.guessRatioSmooth = buffer.TakeLast( nTake ).Sum( r => r.guessRatio ) / nTake;
		buffer.Add( res );
	}
	
	public bool shouldShowGUI() {
		// if alternative is none, don't show at all
		if ( bufferSize == BufferSize.None )
			return false;

		// don't draw over other people's cameras (e.g., the manual control GIUCamera )
		if ( Camera.current != Camera.main ) {
			return false;
		}
		return true;
	}
	
	void OnRenderObject() {
		if ( !shouldShowGUI() )
			return;
		
		RennoVex.GraphUtils.setLineMaterialPass(0, true);
		GL.PushMatrix();
		GL.LoadOrtho();

		GL.Begin(GL.LINES);

		int nShowFrames = this.nShowFrames;
		int available = Mathf.Min( buffer.Count, nShowFrames );
		int nPointsInLine = 800;

		int nPointsAvailableActually = Mathf.Min( nPointsInLine, nShowFrames );
		// For example, Hour at timestep 0.04 is 90000 frames, so each of the 800 points averages
		// 112 samples; Second gives 25 points of one sample each.
		int nFramesPerPoint = Mathf.FloorToInt( (float)nShowFrames / (float)nPointsAvailableActually );
		// This offset puts the newest sample at the right edge: index Count-1 maps to x =
		// nShowFrames-1, and index first maps to x = 0 once the buffer is full.
		int startFrame = nShowFrames - buffer.Count;
		int first = buffer.Count - available;

		min.x = 0;
		max.x = nShowFrames;
		// Five grey grid lines at values 0, 0.25, 0.5, 0.75 and 1.
		for ( int i = 0; i <= 4; i++ ) {
			float t = i * 1f / 4;
			DrawLine( 0, nShowFrames, t, t, Color.grey, Color.grey);
		}
		int last = buffer.Count;
		for ( int i = first; i < last - 1; i+= nFramesPerPoint ) {
			// Each segment needs two whole blocks of samples starting at i, so a pair that would
			// run past the end is skipped.
			if ( i + nFramesPerPoint + nFramesPerPoint - 1 >= buffer.Count )
				continue;
			// add values of neighboring points
			Result v1 = new Result( );
			Result v2 = new Result( );
			for ( int k = 0; k < nFramesPerPoint; k++ ) {
				v1.fitness += buffer[i + k].fitness;
				v1.guessRatioSmooth += buffer[i + k].guessRatioSmooth;
				// A block counts as an initial guess if any sample in it is one.
				v1.initialGuess |= buffer[i + k].initialGuess;
				
				v2.fitness += buffer[i + nFramesPerPoint + k].fitness;
				v2.guessRatioSmooth += buffer[i + nFramesPerPoint + k].guessRatioSmooth;
				v2.initialGuess |= buffer[i + nFramesPerPoint + k].initialGuess;
			}
			// get average of neighboring points
			v1.fitness /= nFramesPerPoint;
			v1.guessRatioSmooth /= nFramesPerPoint;
			v2.fitness /= nFramesPerPoint;
			v2.guessRatioSmooth /= nFramesPerPoint;
			// draw as lines
			Color c1 = v1.initialGuess ? Color.green : Color.red;
			Color c2 = v1.initialGuess ? Color.green : Color.red;
			DrawLine( i + startFrame, i + nFramesPerPoint + startFrame, v1.fitness, v2.fitness, c1, c2 );
			DrawLine( i + startFrame, i + nFramesPerPoint + startFrame, v1.guessRatioSmooth, v2.guessRatioSmooth, Color.yellow, Color.yellow);
		}

		GL.End();
		GL.PopMatrix();
	}
	
	public void OnGUI() {
		// Camera.current is not the main camera during OnGUI, so only the buffer choice counts.
		if ( bufferSize == BufferSize.None )
			return;
		
		string fittingAvg = averageFitness( (int)(10f/ timestep) ).ToString();
		// Truncates the number to six characters so the label stays short.
		if ( fittingAvg.Length > 6 )
			fittingAvg = fittingAvg.Substring( 0, 6 );
		string fitting1minAvg = averageFitness( (int)(60f/ timestep) ).ToString();
		if ( fitting1minAvg.Length > 6 )
			fitting1minAvg = fitting1minAvg.Substring( 0, 6 );
		GUI.Label( new Rect( margin, margin, 200, 20 ), "Avg fitness 10 s: " + fittingAvg);
		GUI.Label( new Rect( margin, 30, 200, 20 ), "Avg fitness 60 s: " + fitting1minAvg);
	}
	
	double averageFitness( int frames ) {
		double avg = 0;
		// Uses the last frames + 1 samples; for example, Count 1000 and frames 250 gives first 749
		// and 251 samples. An empty buffer returns 0.
		int first = buffer.Count - 1 - frames;
		if ( first < 0 )
			first = 0; // use what we have
		
		for ( int i = first; i != buffer.Count; i++ ) {
			avg += buffer[i].fitness;
		}
		int nSamples = buffer.Count - first;
		if ( nSamples <= 0 )
			return avg / (double)frames;
		return avg / (double)nSamples;
	}
	
	void Map( ref Vector2 v, Rect rect, Vector2 min, Vector2 max) {

		float x_percent = ( v.x -min.x ) / ( max.x - min.x );
		float y_percent = ( v.y -min.y ) / ( max.y - min.y );
		v.x = rect.xMin + x_percent * rect.width;
		v.y = rect.yMin + y_percent * rect.height;

		// Divides by the camera's pixel size to get the 0 to 1 range that GL.LoadOrtho expects.
		v.x = v.x / Camera.current.pixelWidth;
		v.y = v.y / Camera.current.pixelHeight;
	}

	void DrawLine( int frame, double value1, double value2, Color color ) {
		DrawLine(frame, frame+1, value1, value2, color, color);
	}
	void DrawLine(int frame, double value1, double value2, Color color1, Color color2 ) {
		DrawLine(frame, frame+1, value1, value2, color1, color2);
	}
	void DrawLine( int frame1, int frame2, double value1, double value2, Color color1, Color color2) {
		// The value is inverted because the rect's y grows downward; together with the flip at the
		// vertex, higher fitness is drawn higher.
		Vector2 v1 = new Vector2(frame1, (float)(1.0 - value1));
		Vector2 v2 = new Vector2(frame2, (float)(1.0 - value2));
		Map( ref v1, rect, min, max);
		Map( ref v2, rect, min, max);
		GL.Color( color1 );
		GL.Vertex(new Vector3(v1.x, 1-v1.y));
		GL.Color( color2 );
		GL.Vertex(new Vector3(v2.x, 1-v2.y));
	}

	
}
