/*
 * Wraps a native prior object in a managed class, and every method forwards the stored native
 * handle to a matching UnityOdePINVOKE call. The public constructor creates the native object and
 * marks it owned, so Dispose or the finalizer deletes it once. The internal constructor wraps an
 * existing pointer and shares it with the SamplingPrior base through an upcast. Results come back
 * as return values or are written into caller-supplied float-pointer buffers.
 */
using System;
using System.Runtime.InteropServices;

public class SamplingPriorMOR : SamplingPrior {
  /// <summary>
  /// Handle to this derived native object, kept apart from the base's upcast handle; it is set to
  /// zero once disposed.
  /// </summary>
  private HandleRef swigCPtr;

  /// <summary>
  /// The base gets the upcast pointer and this class keeps the original, so both layers address one
  /// native object.
  /// </summary>
  internal SamplingPriorMOR(IntPtr cPtr, bool cMemoryOwn) : base(UnityOdePINVOKE.SamplingPriorMOR_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  public SamplingPriorMOR(int posePCADimensions, int clusters, float regularization, float minEigenValue, int iterations, bool regressors, bool exactSampling) : this(UnityOdePINVOKE.new_SamplingPriorMOR(posePCADimensions, clusters, regularization, minEigenValue, iterations, regressors, exactSampling), true) {
  }

  internal static HandleRef getCPtr(SamplingPriorMOR obj) {
    // A null wrapper maps to a zero handle, so the native call receives a null pointer instead of
    // this line throwing.
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~SamplingPriorMOR() {
    Dispose();
  }

  public override void Dispose() {
    // The lock makes the check and clear of the handle atomic between an explicit Dispose and the
    // finalizer; a second call finds a zero handle and goes straight to base.Dispose.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          // The ownership flag is cleared before the delete, so no later call can free the same
          // native object again.
          swigCMemOwn = false;
          UnityOdePINVOKE.delete_SamplingPriorMOR(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
      base.Dispose();
    }
  }

  public override bool learn(LearnedRawData data) {
    bool ret = UnityOdePINVOKE.SamplingPriorMOR_learn(swigCPtr, LearnedRawData.getCPtr(data));
    // A native error recorded during learn is rethrown here as a managed exception instead of
    // returning the result.
    if (UnityOdePINVOKE.SWIGPendingException.Pending) throw UnityOdePINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public override void query(SWIGTYPE_p_float queryVector) {
    UnityOdePINVOKE.SamplingPriorMOR_query(swigCPtr, SWIGTYPE_p_float.getCPtr(queryVector));
  }

  public override int sample(int samplesAmount, SWIGTYPE_p_float output) {
    int ret = UnityOdePINVOKE.SamplingPriorMOR_sample(swigCPtr, samplesAmount, SWIGTYPE_p_float.getCPtr(output));
    return ret;
  }

  public void sampleFromProductDistribution(SWIGTYPE_p_float proposalMean, SWIGTYPE_p_float proposalStd, SWIGTYPE_p_float outSample) {
    UnityOdePINVOKE.SamplingPriorMOR_sampleFromProductDistribution(swigCPtr, SWIGTYPE_p_float.getCPtr(proposalMean), SWIGTYPE_p_float.getCPtr(proposalStd), SWIGTYPE_p_float.getCPtr(outSample));
  }

  public int sampleBestEstimate(SWIGTYPE_p_float output) {
    int ret = UnityOdePINVOKE.SamplingPriorMOR_sampleBestEstimate(swigCPtr, SWIGTYPE_p_float.getCPtr(output));
    return ret;
  }

  public int mostProbableCluster() {
    int ret = UnityOdePINVOKE.SamplingPriorMOR_mostProbableCluster(swigCPtr);
    return ret;
  }

  public float maxLogLikelihood() {
    float ret = UnityOdePINVOKE.SamplingPriorMOR_maxLogLikelihood(swigCPtr);
    return ret;
  }

  public float probabilityOfTopCluster(int index) {
    float ret = UnityOdePINVOKE.SamplingPriorMOR_probabilityOfTopCluster(swigCPtr, index);
    return ret;
  }

}
