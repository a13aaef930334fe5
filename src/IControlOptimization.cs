/*
 * Wraps a native optimizer object behind a handle and passes each update and cost query to a
 * UnityOptimizationPluginPINVOKE entry point. The wrapper keeps only the pointer and an ownership
 * flag. Dispose, called directly or by the finalizer, frees the native object once if this wrapper
 * owns it, then zeroes the handle.
 */
using System;
using System.Runtime.InteropServices;

public class IControlOptimization : IDisposable {
  /// <summary>
  /// HandleRef, unlike a bare IntPtr, keeps this wrapper reachable until each native call returns,
  /// so the finalizer cannot free the object during a call.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// Protected so that a subclass Dispose can clear it first and stop this class from deleting the
  /// same native object a second time.
  /// </summary>
  protected bool swigCMemOwn;

  internal IControlOptimization(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(IControlOptimization obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~IControlOptimization() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          // The flag is cleared before the delete call and the handle is zeroed after it, so a
          // second Dispose fails the handle check and frees nothing.
          swigCMemOwn = false;
          UnityOptimizationPluginPINVOKE.delete_IControlOptimization(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public virtual void update(SWIGTYPE_p_float currentState, SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void transitionFwd, SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void transitionBwd, SWIGTYPE_p_f_int_p_q_const__float__double stateCost, SWIGTYPE_p_f___void onStepDone) {
    UnityOptimizationPluginPINVOKE.IControlOptimization_update__SWIG_0(swigCPtr, SWIGTYPE_p_float.getCPtr(currentState), SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void.getCPtr(transitionFwd), SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void.getCPtr(transitionBwd), SWIGTYPE_p_f_int_p_q_const__float__double.getCPtr(stateCost), SWIGTYPE_p_f___void.getCPtr(onStepDone));
  }

  /// <summary>
  /// Leaving out onStepDone calls the separate update__SWIG_1 entry point; it does not send a null
  /// callback.
  /// </summary>
  public virtual void update(SWIGTYPE_p_float currentState, SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void transitionFwd, SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void transitionBwd, SWIGTYPE_p_f_int_p_q_const__float__double stateCost) {
    UnityOptimizationPluginPINVOKE.IControlOptimization_update__SWIG_1(swigCPtr, SWIGTYPE_p_float.getCPtr(currentState), SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void.getCPtr(transitionFwd), SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void.getCPtr(transitionBwd), SWIGTYPE_p_f_int_p_q_const__float__double.getCPtr(stateCost));
  }

  public virtual double getSquaredCost() {
    double ret = UnityOptimizationPluginPINVOKE.IControlOptimization_getSquaredCost(swigCPtr);
    return ret;
  }

}
