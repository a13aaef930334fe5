/*
 * Base wrapper for native sampling priors. learn feeds in LearnedRawData, query passes a float
 * query vector, and sample passes samplesAmount with an output pointer and returns the native int.
 * It has only an internal constructor, so instances come from native pointers or from subclasses.
 * SamplingPriorFLANN and SamplingPriorLWR override learn, query, sample and Dispose.
 */
using System;
using System.Runtime.InteropServices;

public class SamplingPrior : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal SamplingPrior(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(SamplingPrior obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~SamplingPrior() {
    Dispose();
  }

  /// <summary>
  /// Frees native memory only while owned; a zero handle makes later calls, including those from
  /// subclass Dispose, do nothing.
  /// </summary>
  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          UnityOdePINVOKE.delete_SamplingPrior(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// After the native call, any exception recorded on the native side is rethrown here, so a
  /// failure surfaces as a managed exception rather than only as ret.
  /// </summary>
  public virtual bool learn(LearnedRawData data) {
    bool ret = UnityOdePINVOKE.SamplingPrior_learn(swigCPtr, LearnedRawData.getCPtr(data));
    if (UnityOdePINVOKE.SWIGPendingException.Pending) throw UnityOdePINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual void query(SWIGTYPE_p_float queryVector) {
    UnityOdePINVOKE.SamplingPrior_query(swigCPtr, SWIGTYPE_p_float.getCPtr(queryVector));
  }

  public virtual int sample(int samplesAmount, SWIGTYPE_p_float output) {
    int ret = UnityOdePINVOKE.SamplingPrior_sample(swigCPtr, samplesAmount, SWIGTYPE_p_float.getCPtr(output));
    return ret;
  }

}
