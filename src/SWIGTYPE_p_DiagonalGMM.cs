/*
 * Opaque holder for a DiagonalGMM pointer. It never frees what it points to and ignores futureUse,
 * and getCPtr turns a null wrapper into a zero handle.
 */
using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_DiagonalGMM {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_DiagonalGMM(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_DiagonalGMM() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_DiagonalGMM obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}
