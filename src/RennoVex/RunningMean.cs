/*
 * Moving averages over a ring buffer, where each putSample advances the write slot, stores the
 * sample and sums backwards over the stored values. RunningMean divides by the number of samples
 * seen until N exist, while RunningVector3Mean always divides by all N slots and can save and
 * restore its buffer.
 */
using UnityEngine;

namespace RennoVex {
	/**
	 * Running mean of N last samples.
 	 * This can be used to smooth out measurement noise.
 	 **/
	public class RunningMean {
		private float[] delay;
		private int delayPos;
		public float output;
		int N;
		int nSamples;
		
		public RunningMean(int N) {
			this.N=N;
			delay=new float[N];
			for (int i=0;i<N;i++)
				delay[i]=0;
			delayPos=0;
			nSamples=0;
		}
		public void reset() {
			nSamples=0;
		}
		public void putSample(float x) {					
			delayPos=(delayPos+1) % N;
			delay[delayPos] = x;
			nSamples++;
			float sum=0;
			// Example: with N=4, after two samples this sums two slots and divides by 2; reset
			// only zeroes this count, so the next samples again average only themselves.
			int denominator=System.Math.Min(N,nSamples);
			for (int i=0;i<denominator;i++) {
				int idx=(delayPos+N-i) % N; 
				sum += delay[idx];
			}
			output = sum / denominator;
		}	
	}
	public class RunningVector3Mean {
		private Vector3[] delay;
		private Vector3[] saveArr;
		private int delayPos;
		public Vector3 output;
		int N;
		
		public RunningVector3Mean(int N) {
			this.N=N;
			delay=new Vector3[N];			
			saveArr=new Vector3[N];			
			for (int i=0;i<N;i++)
				delay[i]=Vector3.zero;
			delayPos=0;
			save();
		}
		public void save() {
			System.Array.Copy(delay,saveArr,N);
		}
		public void restore() {
			System.Array.Copy(saveArr,delay,N);
		}
		public Vector3 putSample(Vector3 x) {					
			delayPos=(delayPos+1) % N;
			delay[delayPos] = x;
			Vector3 sum=Vector3.zero;
			for (int i=0;i<N;i++) {
				int idx=(delayPos+N-i) % N; 
				sum += delay[idx];
			}
			output = sum * (1.0f / N);
			return output;
		}	
	}
}
