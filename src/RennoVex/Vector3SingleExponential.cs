using UnityEngine;

namespace RennoVex {
	/**
	 * Perform exponential smoothing of the value.
	 * This allows a smooth tracking with a controlled delay.
	 */
	public class Vector3SingleExponential {
		public Vector3 x; 
		private float oldInput;
		public float xSlowness; 
		/**  Create a single exponential filter.
	     * @param xSlowness parameter Lx in the range (0,1), the slowness of adaptation of the x.
	     *                  The greater it is, the smoother movement and the longer lag you get.
	     *                  Recommended value: 0.9.
	     * @param value the initial value of the filtered time series (series value).
		 */
		public Vector3SingleExponential( Vector3 initialValue, float xSlowness) {
			x = initialValue;
			this.xSlowness = xSlowness;
		}
		
		/**
	     * Put a sample in the time series being smoothed. The greater the value of the
	     * smoothing parameter the greater will be the delay in tracking.
	     * You can tune the parameters of the algorithm by using the appropriate constructor.
	     * @param value the new sample
         */	
		public Vector3 putSample(Vector3 value) { 
			return putSample (value,1); 
		}
		/// <summary>
		/// Same rule as SingleExponential, applied per component.
		/// </summary>
		public Vector3 putSample(Vector3 newInput,float timeStepSeconds) { 			
			float curXSlowness = xSlowness; 		 
			// Slowness is raised to the step length so the decay is per unit time.
			if (timeStepSeconds!=1.0f) {
				curXSlowness=Mathf.Pow(curXSlowness,timeStepSeconds);
			}
			// Example: x=(0,0,0), input (10,0,0), slowness 0.9 gives (1,0,0).
			x=curXSlowness * x+ (1.0f - curXSlowness) * newInput; 	 		
			  		
			return x; 
		} 	 
		/**  Get the current value of the series average. */
		public Vector3 output {
			get {return x;}
		}	
		/**
	     * Restart the smoothing with specified state.          
	     * @param value the value of the smoothed series 
	     */
		public void reset( Vector3 initialValue) {
			x = initialValue; 			
		}
	} 
}
