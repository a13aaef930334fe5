/*
 * Wraps a native sampler as a subclass of the IOptimizer wrapper. The base class receives an
 * upcast pointer, while this class keeps the derived pointer for its own calls. Samples go in
 * through putSample with their residuals and objective value. They come out through getSample,
 * getBestSample and getAllSamples. Density, mean-shift and local optimization calls act on the
 * same native object. Returned pointers and sample arrays are non-owning views.
 */
using System;
using System.Runtime.InteropServices;

public class RandomForestSampler : IOptimizer {
  /// <summary>
  /// Derived-type pointer, kept apart from the base handle because the upcast pointer given to the
  /// base may differ from it.
  /// </summary>
  private HandleRef swigCPtr;

  /// <summary>
  /// Converts cPtr to the base-type pointer for the base constructor and stores the original here;
  /// the ownership flag lives in the base class.
  /// </summary>
  internal RandomForestSampler(IntPtr cPtr, bool cMemoryOwn) : base(UnityOdePINVOKE.RandomForestSampler_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  public RandomForestSampler() : this(UnityOdePINVOKE.new_RandomForestSampler(), true) {}

  internal static HandleRef getCPtr(RandomForestSampler obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~RandomForestSampler() {
    Dispose();
  }

  /// <summary>
  /// Deletes through the derived entry point and clears swigCMemOwn first, so the flag is already
  /// false when base.Dispose runs.
  /// </summary>
  public override void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          UnityOdePINVOKE.delete_RandomForestSampler(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
      base.Dispose();
    }
  }

  public override void init(int nInputs, int nResiduals, SWIGTYPE_p_float minValues, SWIGTYPE_p_float maxValues) {
    UnityOdePINVOKE.RandomForestSampler_init(swigCPtr, nInputs, nResiduals, SWIGTYPE_p_float.getCPtr(minValues), SWIGTYPE_p_float.getCPtr(maxValues));
  }

  /// <summary>
  /// The two overloads reach distinct native entry points; this one passes the predicted samples
  /// array and the next passes none.
  /// </summary>
  public override void landscapeUpdated(SampleArray predictedSamples) {
    UnityOdePINVOKE.RandomForestSampler_landscapeUpdated__SWIG_0(swigCPtr, SampleArray.getCPtr(predictedSamples));
  }

  public override void landscapeUpdated() {
    UnityOdePINVOKE.RandomForestSampler_landscapeUpdated__SWIG_1(swigCPtr);
  }

  public override SWIGTYPE_p_float getSample() {
    IntPtr cPtr = UnityOdePINVOKE.RandomForestSampler_getSample(swigCPtr);
    SWIGTYPE_p_float ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_float(cPtr, false);
    return ret;
  }

  public override void putSample(SWIGTYPE_p_float sample, SWIGTYPE_p_float residuals, double objectiveFunctionValue) {
    UnityOdePINVOKE.RandomForestSampler_putSample(swigCPtr, SWIGTYPE_p_float.getCPtr(sample), SWIGTYPE_p_float.getCPtr(residuals), objectiveFunctionValue);
  }

  public override SWIGTYPE_p_float getBestSample() {
    IntPtr cPtr = UnityOdePINVOKE.RandomForestSampler_getBestSample(swigCPtr);
    SWIGTYPE_p_float ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_float(cPtr, false);
    return ret;
  }

  public override double getBestObjectiveFuncValue() {
    double ret = UnityOdePINVOKE.RandomForestSampler_getBestObjectiveFuncValue(swigCPtr);
    return ret;
  }

  public override void prune(int N) {
    UnityOdePINVOKE.RandomForestSampler_prune(swigCPtr, N);
  }

  /// <summary>
  /// Wrapped as non-owning, so disposing the returned SampleArray does not free the sampler's
  /// samples.
  /// </summary>
  public override SampleArray getAllSamples() {
    IntPtr cPtr = UnityOdePINVOKE.RandomForestSampler_getAllSamples(swigCPtr);
    SampleArray ret = (cPtr == IntPtr.Zero) ? null : new SampleArray(cPtr, false);
    return ret;
  }

  public double getDensity(SWIGTYPE_p_float sample) {
    double ret = UnityOdePINVOKE.RandomForestSampler_getDensity(swigCPtr, SWIGTYPE_p_float.getCPtr(sample));
    return ret;
  }

  public double getDensity2(SWIGTYPE_p_float sample) {
    double ret = UnityOdePINVOKE.RandomForestSampler_getDensity2(swigCPtr, SWIGTYPE_p_float.getCPtr(sample));
    return ret;
  }

  /// <summary>
  /// Forwards all six tuning values in one call; none are validated on this side.
  /// </summary>
  public void setParams(float samplingRelStd, float volumeExp, float splitStopRelWidth, int nAutoInits, float greedySamplePercentage, float greedySamplingStdev) {
    UnityOdePINVOKE.RandomForestSampler_setParams(swigCPtr, samplingRelStd, volumeExp, splitStopRelWidth, nAutoInits, greedySamplePercentage, greedySamplingStdev);
  }

  public void setSize(int nTrees, int maxSamples) {
    UnityOdePINVOKE.RandomForestSampler_setSize(swigCPtr, nTrees, maxSamples);
  }

  public void localOptimizeAll(float kernelWidth, float regularization) {
    UnityOdePINVOKE.RandomForestSampler_localOptimizeAll(swigCPtr, kernelWidth, regularization);
  }

  /// <summary>
  /// result is passed by address so native code can write into it; the int from native code is
  /// returned unchanged.
  /// </summary>
  public int localOptimize(SWIGTYPE_p_float sample, SWIGTYPE_p_float result, float kernelWidth, float regularization) {
    int ret = UnityOdePINVOKE.RandomForestSampler_localOptimize(swigCPtr, SWIGTYPE_p_float.getCPtr(sample), SWIGTYPE_p_float.getCPtr(result), kernelWidth, regularization);
    return ret;
  }

  public void meanshiftAll(float kernelWidth) {
    UnityOdePINVOKE.RandomForestSampler_meanshiftAll(swigCPtr, kernelWidth);
  }

  public int meanShift(SWIGTYPE_p_float sample, SWIGTYPE_p_float result, float kernelWidth) {
    int ret = UnityOdePINVOKE.RandomForestSampler_meanShift(swigCPtr, SWIGTYPE_p_float.getCPtr(sample), SWIGTYPE_p_float.getCPtr(result), kernelWidth);
    return ret;
  }

  public void getProposalGaussian(SWIGTYPE_p_float mean, SWIGTYPE_p_float std, bool greedy) {
    UnityOdePINVOKE.RandomForestSampler_getProposalGaussian__SWIG_0(swigCPtr, SWIGTYPE_p_float.getCPtr(mean), SWIGTYPE_p_float.getCPtr(std), greedy);
  }

  /// <summary>
  /// Calls a separate native entry point instead of supplying a greedy default from here.
  /// </summary>
  public void getProposalGaussian(SWIGTYPE_p_float mean, SWIGTYPE_p_float std) {
    UnityOdePINVOKE.RandomForestSampler_getProposalGaussian__SWIG_1(swigCPtr, SWIGTYPE_p_float.getCPtr(mean), SWIGTYPE_p_float.getCPtr(std));
  }

}
