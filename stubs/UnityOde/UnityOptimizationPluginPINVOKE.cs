// Replacement, in C#, of the native control-optimization plug-in behind UnityOptimizationPlugin:
// UnityOptimizationPluginPINVOKE's members for IControlOptimization and NestedControlSMC, over the
// sequential Monte Carlo sampler of ControlSampler.cs. update() runs whole iterations through the
// caller's C function pointers (transition, cost, step done).
using System;
using System.Runtime.InteropServices;
using UnityOdePlugin;

public static class UnityOptimizationPluginPINVOKE
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void Transition(int sampleIdx, IntPtr state, IntPtr control, IntPtr outState);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate double StateCost(int sampleIdx, IntPtr state);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void StepDone();

    static ControlSampler Smc(HandleRef self) { return Handles.Get<ControlSampler>(self); }

    public static IntPtr new_NestedControlSMC() { return Handles.New(new ControlSampler()); }
    public static void delete_NestedControlSMC(HandleRef self) { Handles.Free(self); }
    public static void delete_IControlOptimization(HandleRef self) { Handles.Free(self); }
    public static IntPtr NestedControlSMC_SWIGUpcast(IntPtr cPtr) { return cPtr; }

    public static void NestedControlSMC_init(HandleRef self, int nParticles, int nSteps, int nStateDimensions, int nControlDimensions, HandleRef controlMinValues, HandleRef controlMaxValues, HandleRef controlMean, HandleRef controlPriorStd, HandleRef controlDiffPriorStd, HandleRef controlDiffDiffPriorStd, float controlMutationStdScale, HandleRef stateKernelStd)
    {
        int n = nControlDimensions;
        Smc(self).Init(nParticles, nSteps, nStateDimensions, n, Handles.Floats(controlMinValues, n), Handles.Floats(controlMaxValues, n), Handles.Floats(controlMean, n), Handles.Floats(controlPriorStd, n), Handles.Floats(controlDiffPriorStd, n), Handles.Floats(controlDiffDiffPriorStd, n), controlMutationStdScale, Handles.Floats(stateKernelStd, nStateDimensions));
    }

    public static void NestedControlSMC_setSamplingParams(HandleRef self, HandleRef controlPriorStd, HandleRef controlDiffPriorStd, HandleRef controlDiffDiffPriorStd, float controlMutationStdScale, HandleRef stateKernelStd)
    {
        ControlSampler s = Smc(self);
        int n = s.ControlDims;
        s.SetSamplingParams(Handles.Floats(controlPriorStd, n), Handles.Floats(controlDiffPriorStd, n), Handles.Floats(controlDiffDiffPriorStd, n), controlMutationStdScale, Handles.Floats(stateKernelStd, s.StateDims));
    }

    public static void NestedControlSMC_setParams(HandleRef self, double uniformBias, double resampleThreshold, float backPropagationKernelScale, float bestSmoothAmount, double volumeExponent, bool useGaussianBackPropagation, float gbpRegularization)
    {
        Smc(self).SetParams(uniformBias, resampleThreshold, backPropagationKernelScale, bestSmoothAmount, volumeExponent, useGaussianBackPropagation, gbpRegularization);
    }

    public static void NestedControlSMC_startIteration(HandleRef self, bool advanceTime, HandleRef initialState) { ControlSampler s = Smc(self); s.StartIteration(advanceTime, Handles.Floats(initialState, s.StateDims)); }
    public static void NestedControlSMC_startPlanningStep(HandleRef self, int stepIdx) { Smc(self).StartPlanningStep(stepIdx); }
    public static int NestedControlSMC_getPreviousSampleIdx(HandleRef self, int sampleIdx) { return Smc(self).PreviousSampleIdx(sampleIdx); }

    public static void NestedControlSMC_getControl__SWIG_0(HandleRef self, int sampleIdx, HandleRef out_control, HandleRef priorMean, HandleRef priorStd)
    {
        ControlSampler s = Smc(self);
        Handles.Write(out_control, s.GetControl(sampleIdx, Handles.Floats(priorMean, s.ControlDims), Handles.Floats(priorStd, s.ControlDims)));
    }

    public static void NestedControlSMC_getControl__SWIG_1(HandleRef self, int sampleIdx, HandleRef out_control, HandleRef priorMean)
    {
        NestedControlSMC_getControl__SWIG_0(self, sampleIdx, out_control, priorMean, new HandleRef(null, IntPtr.Zero));
    }

    public static void NestedControlSMC_getControl__SWIG_2(HandleRef self, int sampleIdx, HandleRef out_control)
    {
        NestedControlSMC_getControl__SWIG_0(self, sampleIdx, out_control, new HandleRef(null, IntPtr.Zero), new HandleRef(null, IntPtr.Zero));
    }

    public static void NestedControlSMC_updateResults__SWIG_0(HandleRef self, int sampleIdx, HandleRef finalControl, HandleRef newState, double squaredStateCost, HandleRef priorMean, HandleRef priorStd)
    {
        ControlSampler s = Smc(self);
        s.UpdateResults(sampleIdx, Handles.Floats(finalControl, s.ControlDims), Handles.Floats(newState, s.StateDims), squaredStateCost);
    }

    public static void NestedControlSMC_updateResults__SWIG_1(HandleRef self, int sampleIdx, HandleRef finalControl, HandleRef newState, double squaredStateCost, HandleRef priorMean)
    {
        NestedControlSMC_updateResults__SWIG_0(self, sampleIdx, finalControl, newState, squaredStateCost, priorMean, new HandleRef(null, IntPtr.Zero));
    }

    public static void NestedControlSMC_updateResults__SWIG_2(HandleRef self, int sampleIdx, HandleRef finalControl, HandleRef newState, double squaredStateCost)
    {
        NestedControlSMC_updateResults__SWIG_0(self, sampleIdx, finalControl, newState, squaredStateCost, new HandleRef(null, IntPtr.Zero), new HandleRef(null, IntPtr.Zero));
    }

    public static void NestedControlSMC_endPlanningStep(HandleRef self, int stepIdx) { Smc(self).EndPlanningStep(stepIdx); }
    public static void NestedControlSMC_endIteration(HandleRef self) { Smc(self).EndIteration(); }
    public static void NestedControlSMC_gaussianBackPropagation(HandleRef self) { Smc(self).GaussianBackPropagation(); }
    public static void NestedControlSMC_getBestControl(HandleRef self, int timeStep, HandleRef out_control) { Handles.Write(out_control, Smc(self).BestControl(timeStep)); }
    public static int NestedControlSMC_getBestSampleLastIdx(HandleRef self) { return Smc(self).BestSampleLastIdx; }
    public static double NestedControlSMC_getSquaredCost(HandleRef self) { return Smc(self).SquaredCost; }
    public static double IControlOptimization_getSquaredCost(HandleRef self) { return NestedControlSMC_getSquaredCost(self); }

    /// <summary>
    /// One whole iteration from the current state: every particle's control goes through the
    /// forward transition to a new state, whose cost is added, step by step; onStepDone after each
    /// planning step.
    /// </summary>
    public static void NestedControlSMC_update__SWIG_0(HandleRef self, HandleRef currentState, HandleRef transitionFwd, HandleRef transitionBwd, HandleRef statePotential, HandleRef onStepDone)
    {
        ControlSampler s = Smc(self);
        Transition forward = Marshal.GetDelegateForFunctionPointer<Transition>(transitionFwd.Handle);
        StateCost cost = Marshal.GetDelegateForFunctionPointer<StateCost>(statePotential.Handle);
        StepDone done = onStepDone.Handle == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<StepDone>(onStepDone.Handle);
        float[] start = Handles.Floats(currentState, s.StateDims);
        float[][] states = new float[s.Particles][];
        for (int j = 0; j < s.Particles; j++) states[j] = (float[])start.Clone();
        s.StartIteration(true, start);
        IntPtr stateBuffer = Marshal.AllocHGlobal(Math.Max(1, s.StateDims) * sizeof(float));
        IntPtr controlBuffer = Marshal.AllocHGlobal(Math.Max(1, s.ControlDims) * sizeof(float));
        IntPtr outBuffer = Marshal.AllocHGlobal(Math.Max(1, s.StateDims) * sizeof(float));
        try
        {
            for (int i = 0; i < s.Steps; i++)
            {
                s.StartPlanningStep(i);
                float[][] previous = (float[][])states.Clone();
                for (int j = 0; j < s.Particles; j++)
                {
                    float[] from = previous[s.PreviousSampleIdx(j)];
                    float[] control = s.GetControl(j, null, null);
                    Marshal.Copy(from, 0, stateBuffer, s.StateDims);
                    Marshal.Copy(control, 0, controlBuffer, s.ControlDims);
                    forward(j, stateBuffer, controlBuffer, outBuffer);
                    float[] next = new float[s.StateDims];
                    Marshal.Copy(outBuffer, next, 0, s.StateDims);
                    states[j] = next;
                    s.UpdateResults(j, control, next, cost(j, outBuffer));
                }
                s.EndPlanningStep(i);
                if (done != null) done();
            }
            s.EndIteration();
        }
        finally
        {
            Marshal.FreeHGlobal(stateBuffer);
            Marshal.FreeHGlobal(controlBuffer);
            Marshal.FreeHGlobal(outBuffer);
        }
    }

    public static void NestedControlSMC_update__SWIG_1(HandleRef self, HandleRef currentState, HandleRef transitionFwd, HandleRef transitionBwd, HandleRef statePotential)
    {
        NestedControlSMC_update__SWIG_0(self, currentState, transitionFwd, transitionBwd, statePotential, new HandleRef(null, IntPtr.Zero));
    }

    public static void IControlOptimization_update__SWIG_0(HandleRef self, HandleRef currentState, HandleRef transitionFwd, HandleRef transitionBwd, HandleRef stateCost, HandleRef onStepDone) { NestedControlSMC_update__SWIG_0(self, currentState, transitionFwd, transitionBwd, stateCost, onStepDone); }
    public static void IControlOptimization_update__SWIG_1(HandleRef self, HandleRef currentState, HandleRef transitionFwd, HandleRef transitionBwd, HandleRef stateCost) { NestedControlSMC_update__SWIG_0(self, currentState, transitionFwd, transitionBwd, stateCost, new HandleRef(null, IntPtr.Zero)); }
}
