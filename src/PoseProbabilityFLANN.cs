/*
 * Wraps a native object that takes a flat float buffer of samples through learn and then answers
 * distance queries for single points. It owns the native object when built with the public
 * constructor.
 */
using System;
using System.Runtime.InteropServices;

public class PoseProbabilityFLANN : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal PoseProbabilityFLANN(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  public PoseProbabilityFLANN() : this(UnityOdePINVOKE.new_PoseProbabilityFLANN(), true) {
  }

  internal static HandleRef getCPtr(PoseProbabilityFLANN obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~PoseProbabilityFLANN() {
    Dispose();
  }

  /// <summary>
  /// Deletes the native object only when owned; zeroing the handle makes later calls no-ops.
  /// </summary>
  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          UnityOdePINVOKE.delete_PoseProbabilityFLANN(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// The buffer is one pointer, with nSamples and nSampleDim as its only size information; for
  /// example, 100 samples of dimension 3 occupy 300 floats.
  /// </summary>
  public void learn(int nSamples, int nSampleDim, SWIGTYPE_p_float samples) {
    UnityOdePINVOKE.PoseProbabilityFLANN_learn(swigCPtr, nSamples, nSampleDim, SWIGTYPE_p_float.getCPtr(samples));
  }

  /// <summary>
  /// point is passed by address alone, with no length; the native float result is returned
  /// unchanged.
  /// </summary>
  public float distanceToNearest(SWIGTYPE_p_float point) {
    float ret = UnityOdePINVOKE.PoseProbabilityFLANN_distanceToNearest(swigCPtr, SWIGTYPE_p_float.getCPtr(point));
    return ret;
  }

}
