/*
 * Holds an opaque native matrix pointer for passing between platform calls. It has no Dispose or
 * finalizer, so it never frees what it points to.
 */
using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_cv__Mat {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_cv__Mat(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_cv__Mat() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_cv__Mat obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
