/*
 * Wraps the factorized native prior in the same handle-forwarding pattern as the other
 * SamplingPrior wrappers. Its constructor takes the same settings as the non-factorized one except
 * the exact-sampling flag, and creates an owned native object. Learning takes LearnedRawData and
 * turns native errors into managed exceptions. Query, sampling, product sampling and next-segment
 * estimation pass native pointers for the caller's float buffers.
 */
using System;
using System.Runtime.InteropServices;

public class SamplingPriorMORFactorized : SamplingPrior {
  private HandleRef swigCPtr;

  /// <summary>
  /// With cMemoryOwn false the wrapper only drops its reference on Dispose and never deletes the
  /// native object.
  /// </summary>
  internal SamplingPriorMORFactorized(IntPtr cPtr, bool cMemoryOwn) : base(UnityOdePINVOKE.SamplingPriorMORFactorized_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  public SamplingPriorMORFactorized(int posePCADimensions, int clusters, float regularization, float minEigenValue, int iterations, bool regressors) : this(UnityOdePINVOKE.new_SamplingPriorMORFactorized(posePCADimensions, clusters, regularization, minEigenValue, iterations, regressors), true) {
  }

  internal static HandleRef getCPtr(SamplingPriorMORFactorized obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~SamplingPriorMORFactorized() {
    Dispose();
  }

  /// <summary>
  /// The derived native object is deleted before base.Dispose runs, and SuppressFinalize stops the
  /// finalizer from repeating the work after an explicit call.
  /// </summary>
  public override void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          UnityOdePINVOKE.delete_SamplingPriorMORFactorized(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
      base.Dispose();
    }
  }

  public override bool learn(LearnedRawData data) {
    bool ret = UnityOdePINVOKE.SamplingPriorMORFactorized_learn(swigCPtr, LearnedRawData.getCPtr(data));
    // A failure inside the native learn surfaces here as an exception rather than as a false
    // return.
    if (UnityOdePINVOKE.SWIGPendingException.Pending) throw UnityOdePINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public override void query(SWIGTYPE_p_float queryVector) {
    UnityOdePINVOKE.SamplingPriorMORFactorized_query(swigCPtr, SWIGTYPE_p_float.getCPtr(queryVector));
  }

  public override int sample(int samplesAmount, SWIGTYPE_p_float output) {
    int ret = UnityOdePINVOKE.SamplingPriorMORFactorized_sample(swigCPtr, samplesAmount, SWIGTYPE_p_float.getCPtr(output));
    return ret;
  }

  public void sampleFromProductDistribution(SWIGTYPE_p_float proposalMean, SWIGTYPE_p_float proposalStd, SWIGTYPE_p_float outSample) {
    // All three buffers are passed as raw native pointers; no sizes are sent, so they must match
    // what the native object expects.
    UnityOdePINVOKE.SamplingPriorMORFactorized_sampleFromProductDistribution(swigCPtr, SWIGTYPE_p_float.getCPtr(proposalMean), SWIGTYPE_p_float.getCPtr(proposalStd), SWIGTYPE_p_float.getCPtr(outSample));
  }

  public void estimateNextSegment(SWIGTYPE_p_float previous, SWIGTYPE_p_float next) {
    UnityOdePINVOKE.SamplingPriorMORFactorized_estimateNextSegment(swigCPtr, SWIGTYPE_p_float.getCPtr(previous), SWIGTYPE_p_float.getCPtr(next));
  }

}
