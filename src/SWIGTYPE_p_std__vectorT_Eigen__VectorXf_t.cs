/*
 * Wrapper for a native std::vector of Eigen VectorXf values that it does not own. It gives no
 * access to elements, and getCPtr maps a null wrapper to a zero handle.
 */
using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_std__vectorT_Eigen__VectorXf_t {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_std__vectorT_Eigen__VectorXf_t(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_std__vectorT_Eigen__VectorXf_t() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_std__vectorT_Eigen__VectorXf_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
