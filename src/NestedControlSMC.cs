/*
 * Extends the optimizer wrapper with a native planner. init sizes it, setSamplingParams and
 * setParams tune it, and it is driven either through update or through the iteration and sample
 * methods. Results come back through getBestControl, getBestSampleLastIdx and getSquaredCost. Each
 * method only passes its arguments and this wrapper's own pointer to a native entry point, so all
 * planning state lives on the native side. The object holds two handles: its own, and the upcast
 * one kept by the base class, and Dispose releases them in turn.
 */
using System;
using System.Runtime.InteropServices;

public class NestedControlSMC : IControlOptimization {
  /// <summary>
  /// Pointer used for the NestedControlSMC entry points. It is separate from the private base
  /// field, which holds the upcast pointer that delete_IControlOptimization and the base methods
  /// use.
  /// </summary>
  private HandleRef swigCPtr;

  /// <summary>
  /// The base receives the pointer converted by NestedControlSMC_SWIGUpcast, while this class keeps
  /// the unconverted one; both rely on the single cMemoryOwn flag stored in the base.
  /// </summary>
  internal NestedControlSMC(IntPtr cPtr, bool cMemoryOwn) : base(UnityOptimizationPluginPINVOKE.NestedControlSMC_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// Creates a new native instance and takes ownership of it, so Dispose or the finalizer will
  /// delete it.
  /// </summary>
  public NestedControlSMC() : this(UnityOptimizationPluginPINVOKE.new_NestedControlSMC(), true) {
  }

  internal static HandleRef getCPtr(NestedControlSMC obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~NestedControlSMC() {
    Dispose();
  }

  /// <summary>
  /// Order matters: this override deletes through delete_NestedControlSMC and sets swigCMemOwn to
  /// false before it calls base.Dispose. The base then only zeroes its handle and does not delete
  /// the same instance again. For a wrapper that does not own its object, neither method deletes
  /// anything, and both handles are still zeroed.
  /// </summary>
  public override void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          UnityOptimizationPluginPINVOKE.delete_NestedControlSMC(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
      base.Dispose();
    }
  }

  public void init(int nParticles, int nSteps, int nStateDimensions, int nControlDimensions, SWIGTYPE_p_float controlMinValues, SWIGTYPE_p_float controlMaxValues, SWIGTYPE_p_float controlMean, SWIGTYPE_p_float controlPriorStd, SWIGTYPE_p_float controlDiffPriorStd, SWIGTYPE_p_float controlDiffDiffPriorStd, float controlMutationStdScale, SWIGTYPE_p_float stateKernelStd) {
    // No length information crosses the boundary: each array goes over as a bare pointer beside
    // the counts, so nothing on this side checks it against nStateDimensions or
    // nControlDimensions.
    UnityOptimizationPluginPINVOKE.NestedControlSMC_init(swigCPtr, nParticles, nSteps, nStateDimensions, nControlDimensions, SWIGTYPE_p_float.getCPtr(controlMinValues), SWIGTYPE_p_float.getCPtr(controlMaxValues), SWIGTYPE_p_float.getCPtr(controlMean), SWIGTYPE_p_float.getCPtr(controlPriorStd), SWIGTYPE_p_float.getCPtr(controlDiffPriorStd), SWIGTYPE_p_float.getCPtr(controlDiffDiffPriorStd), controlMutationStdScale, SWIGTYPE_p_float.getCPtr(stateKernelStd));
  }

  public override void update(SWIGTYPE_p_float currentState, SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void transitionFwd, SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void transitionBwd, SWIGTYPE_p_f_int_p_q_const__float__double statePotential, SWIGTYPE_p_f___void onStepDone) {
    // The argument the base names stateCost is named statePotential here; both use the same
    // pointer type.
    UnityOptimizationPluginPINVOKE.NestedControlSMC_update__SWIG_0(swigCPtr, SWIGTYPE_p_float.getCPtr(currentState), SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void.getCPtr(transitionFwd), SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void.getCPtr(transitionBwd), SWIGTYPE_p_f_int_p_q_const__float__double.getCPtr(statePotential), SWIGTYPE_p_f___void.getCPtr(onStepDone));
  }

  public override void update(SWIGTYPE_p_float currentState, SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void transitionFwd, SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void transitionBwd, SWIGTYPE_p_f_int_p_q_const__float__double statePotential) {
    UnityOptimizationPluginPINVOKE.NestedControlSMC_update__SWIG_1(swigCPtr, SWIGTYPE_p_float.getCPtr(currentState), SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void.getCPtr(transitionFwd), SWIGTYPE_p_f_int_p_q_const__float_p_q_const__float_p_float__void.getCPtr(transitionBwd), SWIGTYPE_p_f_int_p_q_const__float__double.getCPtr(statePotential));
  }

  /// <summary>
  /// Overrides the base method to call the NestedControlSMC entry point with this class's own
  /// pointer instead of the upcast one.
  /// </summary>
  public override double getSquaredCost() {
    double ret = UnityOptimizationPluginPINVOKE.NestedControlSMC_getSquaredCost(swigCPtr);
    return ret;
  }

  public virtual void getBestControl(int timeStep, SWIGTYPE_p_float out_control) {
    // The result is written into the caller-supplied out_control buffer for timeStep; nothing is
    // returned on the managed side.
    UnityOptimizationPluginPINVOKE.NestedControlSMC_getBestControl(swigCPtr, timeStep, SWIGTYPE_p_float.getCPtr(out_control));
  }

  public virtual void setSamplingParams(SWIGTYPE_p_float controlPriorStd, SWIGTYPE_p_float controlDiffPriorStd, SWIGTYPE_p_float controlDiffDiffPriorStd, float controlMutationStdScale, SWIGTYPE_p_float stateKernelStd) {
    UnityOptimizationPluginPINVOKE.NestedControlSMC_setSamplingParams(swigCPtr, SWIGTYPE_p_float.getCPtr(controlPriorStd), SWIGTYPE_p_float.getCPtr(controlDiffPriorStd), SWIGTYPE_p_float.getCPtr(controlDiffDiffPriorStd), controlMutationStdScale, SWIGTYPE_p_float.getCPtr(stateKernelStd));
  }

  /* Iteration & sample processing functions */
  public virtual void startIteration(bool advanceTime, SWIGTYPE_p_float initialState) {
    // Passes the flag and the state pointer through unchanged; the native method alone decides the
    // effect of advanceTime.
    UnityOptimizationPluginPINVOKE.NestedControlSMC_startIteration(swigCPtr, advanceTime, SWIGTYPE_p_float.getCPtr(initialState));
  }

  public virtual void startPlanningStep(int stepIdx) {
    UnityOptimizationPluginPINVOKE.NestedControlSMC_startPlanningStep(swigCPtr, stepIdx);
  }

  public virtual int getPreviousSampleIdx(int sampleIdx) {
    int ret = UnityOptimizationPluginPINVOKE.NestedControlSMC_getPreviousSampleIdx(swigCPtr, sampleIdx);
    return ret;
  }

  /// <summary>
  /// The three getControl overloads call three distinct native entry points, __SWIG_0 to __SWIG_2,
  /// one for each number of trailing prior arguments. Leaving an argument out selects another entry
  /// point instead of passing null.
  /// </summary>
  public virtual void getControl(int sampleIdx, SWIGTYPE_p_float out_control, SWIGTYPE_p_float priorMean, SWIGTYPE_p_float priorStd) {
    UnityOptimizationPluginPINVOKE.NestedControlSMC_getControl__SWIG_0(swigCPtr, sampleIdx, SWIGTYPE_p_float.getCPtr(out_control), SWIGTYPE_p_float.getCPtr(priorMean), SWIGTYPE_p_float.getCPtr(priorStd));
  }

  public virtual void getControl(int sampleIdx, SWIGTYPE_p_float out_control, SWIGTYPE_p_float priorMean) {
    UnityOptimizationPluginPINVOKE.NestedControlSMC_getControl__SWIG_1(swigCPtr, sampleIdx, SWIGTYPE_p_float.getCPtr(out_control), SWIGTYPE_p_float.getCPtr(priorMean));
  }

  public virtual void getControl(int sampleIdx, SWIGTYPE_p_float out_control) {
    UnityOptimizationPluginPINVOKE.NestedControlSMC_getControl__SWIG_2(swigCPtr, sampleIdx, SWIGTYPE_p_float.getCPtr(out_control));
  }

  /// <summary>
  /// Same pattern as getControl: squaredStateCost is passed by value, the arrays as pointers, and
  /// fewer prior arguments select a different native overload.
  /// </summary>
  public virtual void updateResults(int sampleIdx, SWIGTYPE_p_float finalControl, SWIGTYPE_p_float newState, double squaredStateCost, SWIGTYPE_p_float priorMean, SWIGTYPE_p_float priorStd) {
    UnityOptimizationPluginPINVOKE.NestedControlSMC_updateResults__SWIG_0(swigCPtr, sampleIdx, SWIGTYPE_p_float.getCPtr(finalControl), SWIGTYPE_p_float.getCPtr(newState), squaredStateCost, SWIGTYPE_p_float.getCPtr(priorMean), SWIGTYPE_p_float.getCPtr(priorStd));
  }

  public virtual void updateResults(int sampleIdx, SWIGTYPE_p_float finalControl, SWIGTYPE_p_float newState, double squaredStateCost, SWIGTYPE_p_float priorMean) {
    UnityOptimizationPluginPINVOKE.NestedControlSMC_updateResults__SWIG_1(swigCPtr, sampleIdx, SWIGTYPE_p_float.getCPtr(finalControl), SWIGTYPE_p_float.getCPtr(newState), squaredStateCost, SWIGTYPE_p_float.getCPtr(priorMean));
  }

  public virtual void updateResults(int sampleIdx, SWIGTYPE_p_float finalControl, SWIGTYPE_p_float newState, double squaredStateCost) {
    UnityOptimizationPluginPINVOKE.NestedControlSMC_updateResults__SWIG_2(swigCPtr, sampleIdx, SWIGTYPE_p_float.getCPtr(finalControl), SWIGTYPE_p_float.getCPtr(newState), squaredStateCost);
  }

  public virtual void endPlanningStep(int stepIdx) {
    UnityOptimizationPluginPINVOKE.NestedControlSMC_endPlanningStep(swigCPtr, stepIdx);
  }

  public virtual void endIteration() {
    UnityOptimizationPluginPINVOKE.NestedControlSMC_endIteration(swigCPtr);
  }

  /* Other functions */
  public virtual void setParams(double uniformBias, double resampleThreshold, float backPropagationKernelScale, float bestSmoothAmount, double volumeExponent, bool useGaussianBackPropagation, float gbpRegularization) {
    // All seven tuning values are passed by value in this order, and the wrapper keeps no copy of
    // them.
    UnityOptimizationPluginPINVOKE.NestedControlSMC_setParams(swigCPtr, uniformBias, resampleThreshold, backPropagationKernelScale, bestSmoothAmount, volumeExponent, useGaussianBackPropagation, gbpRegularization);
  }

  /// <summary>
  /// Not virtual, unlike the methods around it, so a subclass cannot override it.
  /// </summary>
  public void gaussianBackPropagation() {
    UnityOptimizationPluginPINVOKE.NestedControlSMC_gaussianBackPropagation(swigCPtr);
  }

  public virtual int getBestSampleLastIdx() {
    int ret = UnityOptimizationPluginPINVOKE.NestedControlSMC_getBestSampleLastIdx(swigCPtr);
    return ret;
  }

}
