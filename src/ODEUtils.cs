/*
 * Restores saved ODE state, logging rather than throwing an exception on failure.
 */
using UnityEngine;

public static class ODEUtils
{
	public static void
	restoreOdeStateCheckValue()
	{
		if(!UnityOde.restoreOdeState()) {
			Debug.LogException(
				new System.Exception(
					"Cannot restore ODE state"));
		}
	}
}
