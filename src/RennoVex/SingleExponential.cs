using UnityEngine;

namespace RennoVex {
	/**
	 * Perform exponential smoothing of the value.
	 * This allows a smooth tracking with a controlled delay.
	 */
	public class SingleExponential {
		public float x; 
		private float oldInput;
		public float xSlowness; 
		/**  Create a single exponential filter.
	     * @param xSlowness parameter Lx in the range (0,1), the slowness of adaptation of the x.
	     *                  The greater it is, the smoother movement and the longer lag you get.
	     *                  Recommended value: 0.9.
	     * @param value the initial value of the filtered time series (series value).
		 */
		public SingleExponential( float initialValue, float xSlowness) {
			x = initialValue;
			this.xSlowness = xSlowness;
		}
		
		/**
	     * Put a sample in the time series being smoothed. The greater the value of the
	     * smoothing parameter the greater will be the delay in tracking.
	     * You can tune the parameters of the algorithm by using the appropriate constructor.
	     * @param value the new sample
         */	
		public float putSample(float value) { 
			return putSample (value,1); 
		}
		public float putSample(float newInput,float timeStepSeconds) { 			
			float curXSlowness = xSlowness; 		 
			if (timeStepSeconds!=1.0f) {
				curXSlowness=Mathf.Pow(curXSlowness,timeStepSeconds);
			}
			// Example: x=0, input 10, slowness 0.9 gives 1.
			x=curXSlowness * x+ (1.0f - curXSlowness) * newInput; 	 		
			  		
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
			x = initialValue; 			
		}
	} 




	/// <summary>
	/// Smooths angles in degrees, blending toward the nearest equivalent of the new angle so no
	/// jump occurs at the wrap point.
	/// </summary>
	public class AngleSingleExponential {
		public float x; 
		public float xSlowness; 
		public AngleSingleExponential( float initialValue, float xSlowness) {
			x = initialValue;
			this.xSlowness = xSlowness;
		}
		public float putSample(float value) { 
			return putSample (value,1); 
		}
		public float putSample(float newInput,float timeStepSeconds) { 						
			newInput=RennoVex.GeometryUtils.wrapAngleToClosest(newInput, x);
			float curXSlowness = xSlowness; 			
			if (timeStepSeconds!=1.0f) {
				curXSlowness=Mathf.Pow(curXSlowness,timeStepSeconds);
			}
			x=curXSlowness * x+ (1.0f - curXSlowness) * newInput; 			  		
			// Wraps the result back around zero so x stays bounded.
			x=RennoVex.GeometryUtils.wrapAngleToClosest(x, 0.0f);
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
			x = initialValue; 			
		}
	} 

}
