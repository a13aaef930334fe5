/*
 * Wrapper for a native Eigen VectorXf pointer that it does not own. Nothing here reads, copies or
 * releases the vector, and a null wrapper is passed as a zero handle.
 */
using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_Eigen__VectorXf {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_Eigen__VectorXf(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_Eigen__VectorXf() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_Eigen__VectorXf obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
