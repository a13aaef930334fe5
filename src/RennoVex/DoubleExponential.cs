using UnityEngine;

namespace RennoVex {
	/**
	 * Perform exponential smoothing for both the value and the derivative.
	 * This allows a smooth and very stable tracking with a controlled delay.
	 */
	public class DoubleExponential {
		private float x; 
		private float dx; 
		private float xSlowness; 
		private float dxSlowness;
		/**  Create a double exponential filter.
	     * @param xSlowness parameter Lx in the range (0,1), the slowness of adaptation of the x.
	     *                  The greater it is, the smoother movement and the longer lag you get.
	     *                  Recommended value: 0.9.
	     * @param dxSlowness parameter Ldx in the range (0,1), the slowness of adaptation of the dx.
	     *                  The greater it is, the smoother movement and the longer lag you get.
	     *                  Recommended value: 0.7.
	     * @param value the initial value of the filtered time series (series value).
		 */
		public DoubleExponential( float initialValue, float xSlowness, float dxSlowness ) {
			x = initialValue;
			this.xSlowness = xSlowness;
			this.dxSlowness = dxSlowness;
			dx = 0;
		}
		
		/**
	     * Put a sample in the time series being smoothed. The greater the value of the
	     * double-exponential smoothing parameters the greater will be the delay in tracking.
	     * You can tune the parameters of the algorithm by using the appropriate constructor.
	     * @param value the new sample
         */	
		public float putSample(float value) {
			return putSample (value, 1);
		}
		public float putSample(float newInput, float timeStepSeconds) { 			
			// Slowness is set per unit time step; raising it to the step length keeps the
			// smoothing rate independent of step size, e.g. 0.9 over 2 steps gives 0.81.
			float curXSlowness = xSlowness; 		 
			float curDxSlowness = dxSlowness; 		 
			if (timeStepSeconds!=1.0f) {
				curDxSlowness=Mathf.Pow(curDxSlowness,timeStepSeconds);
				curXSlowness=Mathf.Pow(curXSlowness,timeStepSeconds);
			}
			float prevX=x;
			// Predicts x forward by the trend before blending in the new sample.
			x=curXSlowness * (x + dx * timeStepSeconds) + (1.0f - curXSlowness) * newInput; 	 		
			// The trend is updated from the change in smoothed x per second, not from the raw
			// input.
			dx = curDxSlowness * dx + (1.0f - curDxSlowness) * (x - prevX)/timeStepSeconds; // update trend
			return x; 
		} 	 
		/**  Get the current value of the series average. */
		public float output {
			get {return x;}
		}	
		/**
	     * Restart the smoothing with specified state.          
	     * @param value the value of the smoothed series 	     
	     */
		public void reset( float initialValue) {
			// Only x is reset; the trend dx keeps its old value.
			x = initialValue; 
		}
		/// <summary>
		/// Copies the full filter state, including its parameters.
		/// </summary>
		public void copyTo(DoubleExponential target) {
			target.x=x;
			target.dx=dx;
			target.xSlowness=xSlowness;
			target.dxSlowness = dxSlowness;
		}
	} 
}
