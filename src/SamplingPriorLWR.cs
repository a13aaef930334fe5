/*
 * Wraps a native prior as a SamplingPrior subclass. Its public constructor passes kernelWidth,
 * diagonalCovariance, regularization, resultsBufferSize and posePCADimensions straight to native
 * construction and takes ownership. Besides overriding learn, query and sample, it reports two
 * kernel weight values from the last query. It also offers sampleFromProductDistribution, which
 * takes a proposal mean, a standard deviation and an output buffer.
 */
using System;
using System.Runtime.InteropServices;

public class SamplingPriorLWR : SamplingPrior {
  private HandleRef swigCPtr;

  /// <summary>
  /// The upcast pointer and ownership flag go to the base; the derived pointer stays here for the
  /// LWR entry points.
  /// </summary>
  internal SamplingPriorLWR(IntPtr cPtr, bool cMemoryOwn) : base(UnityOdePINVOKE.SamplingPriorLWR_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  public SamplingPriorLWR(float kernelWidth, bool diagonalCovariance, float regularization, int resultsBufferSize, int posePCADimensions) : this(UnityOdePINVOKE.new_SamplingPriorLWR(kernelWidth, diagonalCovariance, regularization, resultsBufferSize, posePCADimensions), true) {
  }

  internal static HandleRef getCPtr(SamplingPriorLWR obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~SamplingPriorLWR() {
    Dispose();
  }

  /// <summary>
  /// Deletes through the derived entry point, then base.Dispose finds the flag cleared and only
  /// zeroes the base handle, so deletion happens once.
  /// </summary>
  public override void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          UnityOdePINVOKE.delete_SamplingPriorLWR(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
      base.Dispose();
    }
  }

  /// <summary>
  /// Rethrows any exception the native side recorded during learning before ret is returned.
  /// </summary>
  public override bool learn(LearnedRawData data) {
    bool ret = UnityOdePINVOKE.SamplingPriorLWR_learn(swigCPtr, LearnedRawData.getCPtr(data));
    if (UnityOdePINVOKE.SWIGPendingException.Pending) throw UnityOdePINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public override void query(SWIGTYPE_p_float queryVector) {
    UnityOdePINVOKE.SamplingPriorLWR_query(swigCPtr, SWIGTYPE_p_float.getCPtr(queryVector));
  }

  public override int sample(int samplesAmount, SWIGTYPE_p_float output) {
    int ret = UnityOdePINVOKE.SamplingPriorLWR_sample(swigCPtr, samplesAmount, SWIGTYPE_p_float.getCPtr(output));
    return ret;
  }

  /// <summary>
  /// Reads a value the native object keeps from the last query; this wrapper does not track whether
  /// query has been called.
  /// </summary>
  public float lastQueryMinKernelWeight() {
    float ret = UnityOdePINVOKE.SamplingPriorLWR_lastQueryMinKernelWeight(swigCPtr);
    return ret;
  }

  public float lastQueryMaxKernelWeight() {
    float ret = UnityOdePINVOKE.SamplingPriorLWR_lastQueryMaxKernelWeight(swigCPtr);
    return ret;
  }

  /// <summary>
  /// All three buffers are bare pointers with no lengths; outSample is passed by address so native
  /// code can write the drawn sample into it.
  /// </summary>
  public void sampleFromProductDistribution(SWIGTYPE_p_float proposalMean, SWIGTYPE_p_float proposalStd, SWIGTYPE_p_float outSample) {
    UnityOdePINVOKE.SamplingPriorLWR_sampleFromProductDistribution(swigCPtr, SWIGTYPE_p_float.getCPtr(proposalMean), SWIGTYPE_p_float.getCPtr(proposalStd), SWIGTYPE_p_float.getCPtr(outSample));
  }

}
