/*
 * Carries an opaque native index pointer between platform calls. Lacking Dispose and a finalizer,
 * it never releases the pointed-to object.
 */
using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_cv__flann__Index {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_cv__flann__Index(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_cv__flann__Index() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_cv__flann__Index obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
