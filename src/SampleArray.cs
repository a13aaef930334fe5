/*
 * Wraps a native collection of optimizer samples, exposing a count and indexed access. Each
 * element comes back as a non-owning OptimizerSample. Disposing an element therefore never frees
 * it; its memory belongs to this array's native object.
 */
using System;
using System.Runtime.InteropServices;

public class SampleArray : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal SampleArray(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  public SampleArray() : this(UnityOdePINVOKE.new_SampleArray(), true) {
  }

  internal static HandleRef getCPtr(SampleArray obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~SampleArray() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          UnityOdePINVOKE.delete_SampleArray(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// A zero pointer from native code yields null; idx is not checked against getCount here.
  /// </summary>
  public OptimizerSample getSample(int idx) {
    IntPtr cPtr = UnityOdePINVOKE.SampleArray_getSample(swigCPtr, idx);
    OptimizerSample ret = (cPtr == IntPtr.Zero) ? null : new OptimizerSample(cPtr, false);
    return ret;
  }

  public int getCount() {
    int ret = UnityOdePINVOKE.SampleArray_getCount(swigCPtr);
    return ret;
  }

}
