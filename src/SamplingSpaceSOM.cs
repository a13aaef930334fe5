/*
 * Wraps a native sampling object laid out as a grid of rows and columns. Besides the SamplingPrior
 * operations, it adds file load and save, a per-cell uMatrix value, sampling at fractional grid
 * coordinates, and separate initOnly and fullIteration steps. Like the other wrappers, it owns the
 * native object it creates and releases it once, through Dispose or the finalizer.
 */
using System;
using System.Runtime.InteropServices;

public class SamplingSpaceSOM : SamplingPrior {
  private HandleRef swigCPtr;

  internal SamplingSpaceSOM(IntPtr cPtr, bool cMemoryOwn) : base(UnityOdePINVOKE.SamplingSpaceSOM_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// gridType is cast to int because the native constructor takes the grid type as an integer.
  /// </summary>
  public SamplingSpaceSOM(int posePCADimensions, SOMGridType gridType, int rows, int cols, int iterations, float basicKernelWidth, float t1, float t2) : this(UnityOdePINVOKE.new_SamplingSpaceSOM(posePCADimensions, (int)gridType, rows, cols, iterations, basicKernelWidth, t1, t2), true) {
  }

  internal static HandleRef getCPtr(SamplingSpaceSOM obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~SamplingSpaceSOM() {
    Dispose();
  }

  public override void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          UnityOdePINVOKE.delete_SamplingSpaceSOM(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
      base.Dispose();
    }
  }

  public bool load(string filename) {
    // Returns the native success flag; the filename string is passed directly to the native call.
    bool ret = UnityOdePINVOKE.SamplingSpaceSOM_load(swigCPtr, filename);
    return ret;
  }

  public void save(string filename) {
    UnityOdePINVOKE.SamplingSpaceSOM_save(swigCPtr, filename);
  }

  public override bool learn(LearnedRawData data) {
    bool ret = UnityOdePINVOKE.SamplingSpaceSOM_learn(swigCPtr, LearnedRawData.getCPtr(data));
    if (UnityOdePINVOKE.SWIGPendingException.Pending) throw UnityOdePINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public override void query(SWIGTYPE_p_float queryVector) {
    UnityOdePINVOKE.SamplingSpaceSOM_query(swigCPtr, SWIGTYPE_p_float.getCPtr(queryVector));
  }

  public override int sample(int samplesAmount, SWIGTYPE_p_float output) {
    // The two sample overloads go to separate native entry points: this one takes a sample count
    // and returns an int from the native side.
    int ret = UnityOdePINVOKE.SamplingSpaceSOM_sample__SWIG_0(swigCPtr, samplesAmount, SWIGTYPE_p_float.getCPtr(output));
    return ret;
  }

  public void sample(float rowFloat, float colFloat, SWIGTYPE_p_float outSample) {
    // Takes float row and column values rather than cell indices and writes one result into
    // outSample.
    UnityOdePINVOKE.SamplingSpaceSOM_sample__SWIG_1(swigCPtr, rowFloat, colFloat, SWIGTYPE_p_float.getCPtr(outSample));
  }

  public float uMatrix(int row, int col) {
    float ret = UnityOdePINVOKE.SamplingSpaceSOM_uMatrix(swigCPtr, row, col);
    return ret;
  }

  public void initOnly(LearnedRawData data) {
    UnityOdePINVOKE.SamplingSpaceSOM_initOnly(swigCPtr, LearnedRawData.getCPtr(data));
    // Like learn, initOnly checks for a recorded native error and rethrows it here.
    if (UnityOdePINVOKE.SWIGPendingException.Pending) throw UnityOdePINVOKE.SWIGPendingException.Retrieve();
  }

  public void fullIteration(float ratio) {
    // The ratio is passed through unchanged; this wrapper does no range check on it.
    UnityOdePINVOKE.SamplingSpaceSOM_fullIteration(swigCPtr, ratio);
  }

}
