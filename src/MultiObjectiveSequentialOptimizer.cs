/*
 * Wraps a native multi-objective optimizer behind a pointer handle. Every method forwards to a
 * matching UnityOdePINVOKE entry point, with the stored handle as the first argument. The wrapper
 * keeps no optimizer state beyond that handle and an ownership flag. It enforces no call order, so
 * any sequence the native object expects must be kept by callers. Float arrays pass in and out as
 * SWIGTYPE_p_float pointer holders, and returned arrays are non-owning, so nothing on this side
 * ever frees them.
 */
using System;
using System.Runtime.InteropServices;

public class MultiObjectiveSequentialOptimizer : IDisposable {
  /// <summary>
  /// Held as a HandleRef so the garbage collector keeps this wrapper alive until a platform call
  /// using it returns; it is zeroed by Dispose.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when this wrapper created the native object or was told it owns it; Dispose deletes
  /// native memory only while this is set, and clears it first so deletion happens at most once.
  /// </summary>
  protected bool swigCMemOwn;

  /// <summary>
  /// Adopts an existing native pointer; pass false when the pointer belongs elsewhere, so Dispose
  /// only drops the handle.
  /// </summary>
  internal MultiObjectiveSequentialOptimizer(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Creates a new native optimizer with maxSamples and takes ownership of it.
  /// </summary>
  public MultiObjectiveSequentialOptimizer(int maxSamples) : this(UnityOdePINVOKE.new_MultiObjectiveSequentialOptimizer(maxSamples), true) {
  }

  /// <summary>
  /// Lets other wrappers pass this object to native calls; a null wrapper becomes a zero pointer
  /// instead of throwing.
  /// </summary>
  internal static HandleRef getCPtr(MultiObjectiveSequentialOptimizer obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Covers wrappers that were never disposed explicitly by reusing Dispose, which also suppresses
  /// further finalization.
  /// </summary>
  ~MultiObjectiveSequentialOptimizer() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      // A zero handle means Dispose already ran, so a second call, such as one from the finalizer,
      // skips deletion.
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          UnityOdePINVOKE.delete_MultiObjectiveSequentialOptimizer(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public virtual void init(int nInputs, int nOutputs, SWIGTYPE_p_float minValues, SWIGTYPE_p_float maxValues) {
    UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_init(swigCPtr, nInputs, nOutputs, SWIGTYPE_p_float.getCPtr(minValues), SWIGTYPE_p_float.getCPtr(maxValues));
  }

  public virtual void setObjectives(SWIGTYPE_p_float targetOutputs, SWIGTYPE_p_float targetOutputStdevs) {
    UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_setObjectives(swigCPtr, SWIGTYPE_p_float.getCPtr(targetOutputs), SWIGTYPE_p_float.getCPtr(targetOutputStdevs));
  }

  public virtual void startNewIteration(int nPrunedSamples, int nRandomInitSamples, int nNewSamples, int nInitialGuesses, SWIGTYPE_p_float initialGuesses) {
    UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_startNewIteration(swigCPtr, nPrunedSamples, nRandomInitSamples, nNewSamples, nInitialGuesses, SWIGTYPE_p_float.getCPtr(initialGuesses));
  }

  /// <summary>
  /// N receives the count reported by native code. A zero pointer yields null; otherwise the holder
  /// only stores the returned address, and no values are copied on this side.
  /// </summary>
  public virtual SWIGTYPE_p_float getSamplesToEvaluate(out int N) {
    IntPtr cPtr = UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_getSamplesToEvaluate(swigCPtr, out N);
    SWIGTYPE_p_float ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_float(cPtr, false);
    return ret;
  }

  public virtual void finalizeIteration() {
    UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_finalizeIteration(swigCPtr);
  }

  public virtual SWIGTYPE_p_float getAllSamples(out int N) {
    IntPtr cPtr = UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_getAllSamples(swigCPtr, out N);
    SWIGTYPE_p_float ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_float(cPtr, false);
    return ret;
  }

  /// <summary>
  /// Only the enum's integer value crosses to native code: mSumOfSquaredErrors is sent as 0,
  /// mFitness as 1 and mRankedFitness as 2.
  /// </summary>
  public virtual void setMode(MultiObjectiveSequentialOptimizer.modes aMode) {
    UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_setMode(swigCPtr, (int)aMode);
  }

  public virtual void setRankedSelectionStdev(float s) {
    UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_setRankedSelectionStdev(swigCPtr, s);
  }

  public virtual void setSolvingKernelRelStdevs(SWIGTYPE_p_float relStdevs) {
    UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_setSolvingKernelRelStdevs(swigCPtr, SWIGTYPE_p_float.getCPtr(relStdevs));
  }

  public virtual void setSolvingKernelRelStdevsScalar(float relStdev) {
    UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_setSolvingKernelRelStdevsScalar(swigCPtr, relStdev);
  }

  public virtual void setSamplingStdevs(SWIGTYPE_p_float stdevs) {
    UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_setSamplingStdevs(swigCPtr, SWIGTYPE_p_float.getCPtr(stdevs));
  }

  public virtual void setSamplingRelStdevs(SWIGTYPE_p_float relStdevs) {
    UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_setSamplingRelStdevs(swigCPtr, SWIGTYPE_p_float.getCPtr(relStdevs));
  }

  public virtual void setSamplingRelStdevsScalar(float relStdev) {
    UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_setSamplingRelStdevsScalar(swigCPtr, relStdev);
  }

  public virtual void setSamplesValidForNextIteration(bool samplesValidForNextIteration) {
    UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_setSamplesValidForNextIteration(swigCPtr, samplesValidForNextIteration);
  }

  public virtual void setNumSolvedObjectives(int nSolvedObjectives) {
    UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_setNumSolvedObjectives(swigCPtr, nSolvedObjectives);
  }

  /// <summary>
  /// Same non-owning pattern as getSamplesToEvaluate, returning null when native code hands back a
  /// zero pointer.
  /// </summary>
  public SWIGTYPE_p_float getResult() {
    IntPtr cPtr = UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_getResult(swigCPtr);
    SWIGTYPE_p_float ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_float(cPtr, false);
    return ret;
  }

  public SWIGTYPE_p_float getResultOutputs() {
    IntPtr cPtr = UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_getResultOutputs(swigCPtr);
    SWIGTYPE_p_float ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_float(cPtr, false);
    return ret;
  }

  public double getResultFitness() {
    double ret = UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_getResultFitness(swigCPtr);
    return ret;
  }

  public double getSolvedFitnessIncrement() {
    double ret = UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_getSolvedFitnessIncrement(swigCPtr);
    return ret;
  }

  public int getResultIndex() {
    int ret = UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_getResultIndex(swigCPtr);
    return ret;
  }

  public bool isResultInitialGuess() {
    bool ret = UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_isResultInitialGuess(swigCPtr);
    return ret;
  }

  public double getSampleResultFitness(int sampleIndex) {
    double ret = UnityOdePINVOKE.MultiObjectiveSequentialOptimizer_getSampleResultFitness(swigCPtr, sampleIndex);
    return ret;
  }

  /// <summary>
  /// Modes for setMode; renumbering a member changes what native code receives even if its name
  /// stays.
  /// </summary>
  public enum modes {
    mSumOfSquaredErrors = 0,
    mFitness = 1,
    mRankedFitness = 2
  }

}
