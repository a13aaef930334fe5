using UnityEngine;

namespace RennoVex {
	/**
	 * Delay line holding the N last samples.
 	 * A sample from up to N-1 steps back can be read.
 	 **/
	public class Vector3Delay {
		private Vector3[] delay;
		private int delayPos;
		public Vector3 output;
		int N;
		
		public Vector3Delay(int N) {
			this.N=N;
			delay=new Vector3[N];
			for (int i=0;i<N;i++)
				delay[i]=Vector3.zero;
			delayPos=0;
		}
		public void putSample(Vector3 x) {					
			delayPos=(delayPos+1) % N;
			delay[delayPos] = x;
		}		
		public Vector3 getDelayed(int delayAmount) {
			// Clamped to N-1, the oldest sample still held; 0 gives the newest.
			delayAmount=Mathf.Min(delayAmount,N-1);
			int idx=(delayPos+N-delayAmount) % N; 
			return delay[idx];
		}
	}
}
