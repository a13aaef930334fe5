/*
 * Wraps one native sample record that holds inputs, residuals, a fitness value and a validity
 * flag. Each element accessor forwards an index to native code. The public constructor creates and
 * owns a fresh record. Instances returned by SampleArray.getSample only borrow the array's memory.
 */
using System;
using System.Runtime.InteropServices;

public class OptimizerSample : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  /// <summary>
  /// Non-owning instances keep the pointer but never delete it on Dispose.
  /// </summary>
  internal OptimizerSample(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  public OptimizerSample() : this(UnityOdePINVOKE.new_OptimizerSample(), true) {}

  internal static HandleRef getCPtr(OptimizerSample obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~OptimizerSample() {
    Dispose();
  }

  /// <summary>
  /// Releases native memory only if owned, then zeroes the handle so repeated calls do nothing.
  /// </summary>
  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          UnityOdePINVOKE.delete_OptimizerSample(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// The counts travel beside the pointers because this side holds no lengths; for example, nInputs
  /// 4 with nResiduals 2 describes a 4-float input buffer and a 2-float residual buffer.
  /// </summary>
  public void init(int nInputs, int nResiduals, SWIGTYPE_p_float inputs, SWIGTYPE_p_float residuals, double fitness, bool fitnessValid) {
    UnityOdePINVOKE.OptimizerSample_init(swigCPtr, nInputs, nResiduals, SWIGTYPE_p_float.getCPtr(inputs), SWIGTYPE_p_float.getCPtr(residuals), fitness, fitnessValid);
  }

  /// <summary>
  /// idx goes to native code as given; no bounds check happens here.
  /// </summary>
  public float getInput(int idx) {
    float ret = UnityOdePINVOKE.OptimizerSample_getInput(swigCPtr, idx);
    return ret;
  }

  public void setInput(int idx, float val) {
    UnityOdePINVOKE.OptimizerSample_setInput(swigCPtr, idx, val);
  }

  public float getResidual(int idx) {
    float ret = UnityOdePINVOKE.OptimizerSample_getResidual(swigCPtr, idx);
    return ret;
  }

  public void setResidual(int idx, float val) {
    UnityOdePINVOKE.OptimizerSample_setResidual(swigCPtr, idx, val);
  }

  public double getFitness() {
    double ret = UnityOdePINVOKE.OptimizerSample_getFitness(swigCPtr);
    return ret;
  }

  public void setFitness(double val) {
    UnityOdePINVOKE.OptimizerSample_setFitness(swigCPtr, val);
  }

  public bool getFitnessValid() {
    bool ret = UnityOdePINVOKE.OptimizerSample_getFitnessValid(swigCPtr);
    return ret;
  }

  public void setFitnessValid(bool val) {
    UnityOdePINVOKE.OptimizerSample_setFitnessValid(swigCPtr, val);
  }

  /// <summary>
  /// Returns the native input buffer's address as a non-owning holder, or null for a zero pointer.
  /// </summary>
  public SWIGTYPE_p_float getInputs() {
    IntPtr cPtr = UnityOdePINVOKE.OptimizerSample_getInputs(swigCPtr);
    SWIGTYPE_p_float ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_float(cPtr, false);
    return ret;
  }

  public SWIGTYPE_p_float getResiduals() {
    IntPtr cPtr = UnityOdePINVOKE.OptimizerSample_getResiduals(swigCPtr);
    SWIGTYPE_p_float ret = (cPtr == IntPtr.Zero) ? null : new SWIGTYPE_p_float(cPtr, false);
    return ret;
  }

}
