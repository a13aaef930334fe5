/*
 * Wraps the pointer that update receives as stateCost or statePotential. It offers no way to call
 * the pointer from C#, only to pass it back, and null becomes a zero handle.
 */
using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_f_int_p_q_const__float__double {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_f_int_p_q_const__float__double(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_f_int_p_q_const__float__double() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_f_int_p_q_const__float__double obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
