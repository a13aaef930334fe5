/*
 * Wraps a FLANN-based native prior as a SamplingPrior subclass, keeping its own derived pointer
 * while the base holds an upcast one. learn, query and sample forward to SamplingPriorFLANN entry
 * points with the derived pointer.
 */
using System;
using System.Runtime.InteropServices;

public class SamplingPriorFLANN : SamplingPrior {
  private HandleRef swigCPtr;

  /// <summary>
  /// The base constructor receives the upcast pointer and the ownership flag; the unconverted
  /// pointer is kept here for derived calls.
  /// </summary>
  internal SamplingPriorFLANN(IntPtr cPtr, bool cMemoryOwn) : base(UnityOdePINVOKE.SamplingPriorFLANN_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  public SamplingPriorFLANN() : this(UnityOdePINVOKE.new_SamplingPriorFLANN(), true) {}

  internal static HandleRef getCPtr(SamplingPriorFLANN obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~SamplingPriorFLANN() {
    Dispose();
  }

  /// <summary>
  /// Deletes through the derived entry point and clears swigCMemOwn, so the shown
  /// SamplingPrior.Dispose only zeroes its handle and the native object is deleted once.
  /// </summary>
  public override void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          UnityOdePINVOKE.delete_SamplingPriorFLANN(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
      base.Dispose();
    }
  }

  /// <summary>
  /// Same pending-exception check as the base learn, applied after the derived native call.
  /// </summary>
  public override bool learn(LearnedRawData data) {
    bool ret = UnityOdePINVOKE.SamplingPriorFLANN_learn(swigCPtr, LearnedRawData.getCPtr(data));
    if (UnityOdePINVOKE.SWIGPendingException.Pending) throw UnityOdePINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public override void query(SWIGTYPE_p_float queryVector) {
    UnityOdePINVOKE.SamplingPriorFLANN_query(swigCPtr, SWIGTYPE_p_float.getCPtr(queryVector));
  }

  public override int sample(int samplesAmount, SWIGTYPE_p_float output) {
    int ret = UnityOdePINVOKE.SamplingPriorFLANN_sample(swigCPtr, samplesAmount, SWIGTYPE_p_float.getCPtr(output));
    return ret;
  }

}
