// Replacement, in C#, of the native optimizer plug-in: UnityOdePINVOKE's members for IOptimizer,
// RandomForestSampler, SampleArray, OptimizerSample and MultiObjectiveSequentialOptimizer. Each
// proxy's pointer is a handle to a managed object (see ForestSampler.cs and
// SequentialOptimizer.cs); returned float pointers point to native memory that stays valid until
// the next call on the same object.
using System;
using System.Runtime.InteropServices;
using UnityOdePlugin;

public static partial class UnityOdePINVOKE
{
    // ---------------------------------------------------------------- IOptimizer (the base: calls reach the sampler)

    public static void IOptimizer_init(HandleRef self, int nInputs, int nResiduals, HandleRef minValues, HandleRef maxValues) { RandomForestSampler_init(self, nInputs, nResiduals, minValues, maxValues); }
    public static void IOptimizer_landscapeUpdated__SWIG_0(HandleRef self, HandleRef predictedSamples) { RandomForestSampler_landscapeUpdated__SWIG_0(self, predictedSamples); }
    public static void IOptimizer_landscapeUpdated__SWIG_1(HandleRef self) { RandomForestSampler_landscapeUpdated__SWIG_1(self); }
    public static IntPtr IOptimizer_getSample(HandleRef self) { return RandomForestSampler_getSample(self); }
    public static void IOptimizer_putSample(HandleRef self, HandleRef sample, HandleRef residuals, double objectiveFunctionValue) { RandomForestSampler_putSample(self, sample, residuals, objectiveFunctionValue); }
    public static IntPtr IOptimizer_getBestSample(HandleRef self) { return RandomForestSampler_getBestSample(self); }
    public static double IOptimizer_getBestObjectiveFuncValue(HandleRef self) { return RandomForestSampler_getBestObjectiveFuncValue(self); }
    public static void IOptimizer_prune(HandleRef self, int N) { RandomForestSampler_prune(self, N); }
    public static IntPtr IOptimizer_getAllSamples(HandleRef self) { return RandomForestSampler_getAllSamples(self); }
    public static void delete_IOptimizer(HandleRef self) { Handles.Free(self); }

    // ---------------------------------------------------------------- RandomForestSampler

    static ForestSampler Sampler(HandleRef self) { return Handles.Get<ForestSampler>(self); }

    public static IntPtr new_RandomForestSampler() { return Handles.New(new ForestSampler()); }
    public static void delete_RandomForestSampler(HandleRef self) { Handles.Free(self); }
    public static IntPtr RandomForestSampler_SWIGUpcast(IntPtr cPtr) { return cPtr; }

    public static void RandomForestSampler_setSize(HandleRef self, int nTrees, int maxSamples) { Sampler(self).SetSize(nTrees, maxSamples); }

    public static void RandomForestSampler_init(HandleRef self, int nInputs, int nResiduals, HandleRef minValues, HandleRef maxValues)
    {
        Sampler(self).Init(nInputs, nResiduals, Handles.Floats(minValues, nInputs), Handles.Floats(maxValues, nInputs));
    }

    public static void RandomForestSampler_setParams(HandleRef self, float samplingRelStd, float volumeExp, float splitStopRelWidth, int nAutoInits, float greedySamplePercentage, float greedySamplingStdev)
    {
        Sampler(self).SetParams(samplingRelStd, volumeExp, splitStopRelWidth, nAutoInits, greedySamplePercentage, greedySamplingStdev);
    }

    public static IntPtr RandomForestSampler_getSample(HandleRef self) { return Sampler(self).GetSample(); }
    public static IntPtr RandomForestSampler_getBestSample(HandleRef self) { return Sampler(self).GetBestSample(); }
    public static double RandomForestSampler_getBestObjectiveFuncValue(HandleRef self) { return Sampler(self).BestValue(); }
    public static void RandomForestSampler_prune(HandleRef self, int N) { Sampler(self).Prune(N); }

    public static void RandomForestSampler_putSample(HandleRef self, HandleRef sample, HandleRef residuals, double objectiveFunctionValue)
    {
        ForestSampler s = Sampler(self);
        s.PutSample(Handles.Floats(sample, s.Inputs), Handles.Floats(residuals, s.Residuals), objectiveFunctionValue);
    }

    public static IntPtr RandomForestSampler_getAllSamples(HandleRef self)
    {
        ForestSampler s = Sampler(self);
        s.AllSamples();
        if (s.viewHandle == IntPtr.Zero) s.viewHandle = Handles.New(s.view);
        return s.viewHandle;
    }

    public static void RandomForestSampler_landscapeUpdated__SWIG_0(HandleRef self, HandleRef predictedSamples) { Sampler(self).LandscapeUpdated(); }
    public static void RandomForestSampler_landscapeUpdated__SWIG_1(HandleRef self) { Sampler(self).LandscapeUpdated(); }

    static double[] Doubles(HandleRef p, int n)
    {
        float[] f = Handles.Floats(p, n);
        double[] d = new double[n];
        for (int i = 0; i < n && f != null; i++) d[i] = f[i];
        return d;
    }

    public static double RandomForestSampler_getDensity(HandleRef self, HandleRef sample) { ForestSampler s = Sampler(self); return s.Density(Doubles(sample, s.Inputs), true); }
    public static double RandomForestSampler_getDensity2(HandleRef self, HandleRef sample) { ForestSampler s = Sampler(self); return s.Density(Doubles(sample, s.Inputs), false); }

    public static void RandomForestSampler_getProposalGaussian__SWIG_0(HandleRef self, HandleRef mean, HandleRef std, bool greedy)
    {
        ForestSampler s = Sampler(self);
        double[] m = new double[s.Inputs], sd = new double[s.Inputs];
        s.ProposalGaussian(m, sd, greedy);
        Handles.Write(mean, m);
        Handles.Write(std, sd);
    }

    public static void RandomForestSampler_getProposalGaussian__SWIG_1(HandleRef self, HandleRef mean, HandleRef std) { RandomForestSampler_getProposalGaussian__SWIG_0(self, mean, std, false); }

    public static int RandomForestSampler_localOptimize(HandleRef self, HandleRef sample, HandleRef result, float kernelWidth, float regularization)
    {
        ForestSampler s = Sampler(self);
        double[] r = new double[s.Inputs];
        int n = s.LocalOptimize(Doubles(sample, s.Inputs), r, kernelWidth, regularization);
        Handles.Write(result, r);
        return n;
    }

    public static void RandomForestSampler_localOptimizeAll(HandleRef self, float kernelWidth, float regularization)
    {
        ForestSampler s = Sampler(self);
        s.StepAll((x, r) => s.LocalOptimize(x, r, kernelWidth, regularization));
    }

    public static int RandomForestSampler_meanShift(HandleRef self, HandleRef sample, HandleRef result, float kernelWidth)
    {
        ForestSampler s = Sampler(self);
        double[] r = new double[s.Inputs];
        int n = s.MeanShift(Doubles(sample, s.Inputs), r, kernelWidth);
        Handles.Write(result, r);
        return n;
    }

    public static void RandomForestSampler_meanshiftAll(HandleRef self, float kernelWidth)
    {
        ForestSampler s = Sampler(self);
        s.StepAll((x, r) => s.MeanShift(x, r, kernelWidth));
    }

    // ---------------------------------------------------------------- SampleArray and OptimizerSample

    public static IntPtr new_SampleArray() { return Handles.New(new SampleList()); }
    public static void delete_SampleArray(HandleRef self) { Handles.Free(self); }
    public static int SampleArray_getCount(HandleRef self) { return Handles.Get<SampleList>(self).samples.Count; }

    public static IntPtr SampleArray_getSample(HandleRef self, int idx)
    {
        SampleList list = Handles.Get<SampleList>(self);
        return idx >= 0 && idx < list.handles.Count ? list.handles[idx] : IntPtr.Zero;
    }

    static StoredSample Stored(HandleRef self) { return Handles.Get<StoredSample>(self); }

    public static IntPtr new_OptimizerSample() { return Handles.New(new StoredSample()); }
    public static void delete_OptimizerSample(HandleRef self) { Handles.Free(self); }

    public static void OptimizerSample_init(HandleRef self, int nInputs, int nResiduals, HandleRef inputs, HandleRef residuals, double fitness, bool fitnessValid)
    {
        Stored(self).Init(nInputs, nResiduals, Handles.Floats(inputs, nInputs), Handles.Floats(residuals, nResiduals), fitness, fitnessValid);
    }

    public static float OptimizerSample_getInput(HandleRef self, int idx) { return Stored(self).data[idx]; }
    public static void OptimizerSample_setInput(HandleRef self, int idx, float val) { Stored(self).data[idx] = val; }
    public static float OptimizerSample_getResidual(HandleRef self, int idx) { StoredSample s = Stored(self); return s.data[s.nInputs + idx]; }
    public static void OptimizerSample_setResidual(HandleRef self, int idx, float val) { StoredSample s = Stored(self); s.data[s.nInputs + idx] = val; }
    public static double OptimizerSample_getFitness(HandleRef self) { return Stored(self).fitness; }
    public static void OptimizerSample_setFitness(HandleRef self, double val) { Stored(self).fitness = val; }
    public static bool OptimizerSample_getFitnessValid(HandleRef self) { return Stored(self).fitnessValid; }
    public static void OptimizerSample_setFitnessValid(HandleRef self, bool val) { Stored(self).fitnessValid = val; }

    /// <summary>The sample's inputs, followed by its residuals, contiguous.</summary>
    public static IntPtr OptimizerSample_getInputs(HandleRef self) { return Stored(self).data.pointer; }
    public static IntPtr OptimizerSample_getResiduals(HandleRef self) { StoredSample s = Stored(self); return s.data.pointer + s.nInputs * sizeof(float); }

    // ---------------------------------------------------------------- MultiObjectiveSequentialOptimizer

    static SequentialOptimizer Sequential(HandleRef self) { return Handles.Get<SequentialOptimizer>(self); }

    public static IntPtr new_MultiObjectiveSequentialOptimizer(int maxSamples) { return Handles.New(new SequentialOptimizer(maxSamples)); }
    public static void delete_MultiObjectiveSequentialOptimizer(HandleRef self) { Handles.Free(self); }

    public static void MultiObjectiveSequentialOptimizer_init(HandleRef self, int nInputs, int nOutputs, HandleRef minValues, HandleRef maxValues)
    {
        Sequential(self).Init(nInputs, nOutputs, Handles.Floats(minValues, nInputs), Handles.Floats(maxValues, nInputs));
    }

    public static void MultiObjectiveSequentialOptimizer_setObjectives(HandleRef self, HandleRef targetOutputs, HandleRef targetOutputStdevs)
    {
        int n = Sequential(self).Outputs;
        Sequential(self).SetObjectives(Handles.Floats(targetOutputs, n), Handles.Floats(targetOutputStdevs, n));
    }

    public static void MultiObjectiveSequentialOptimizer_startNewIteration(HandleRef self, int nPrunedSamples, int nRandomInitSamples, int nNewSamples, int nInitialGuesses, HandleRef initialGuesses)
    {
        Sequential(self).StartNewIteration(nPrunedSamples, nRandomInitSamples, nNewSamples, nInitialGuesses, Handles.Floats(initialGuesses, nInitialGuesses * Sequential(self).Inputs));
    }

    /// <summary>The new samples, each its inputs followed by room for the outputs the caller writes.</summary>
    public static IntPtr MultiObjectiveSequentialOptimizer_getSamplesToEvaluate(HandleRef self, out int N)
    {
        SequentialOptimizer o = Sequential(self);
        N = o.FreshCount;
        return o.toEvaluate.pointer;
    }

    public static void MultiObjectiveSequentialOptimizer_finalizeIteration(HandleRef self) { Sequential(self).FinalizeIteration(); }

    public static IntPtr MultiObjectiveSequentialOptimizer_getAllSamples(HandleRef self, out int N)
    {
        SequentialOptimizer o = Sequential(self);
        N = o.AllCount;
        return o.allBlock.pointer;
    }

    public static void MultiObjectiveSequentialOptimizer_setMode(HandleRef self, int aMode) { Sequential(self).SetMode(aMode); }
    public static void MultiObjectiveSequentialOptimizer_setRankedSelectionStdev(HandleRef self, float s) { Sequential(self).SetRankedSelectionStdev(s); }
    public static void MultiObjectiveSequentialOptimizer_setSolvingKernelRelStdevs(HandleRef self, HandleRef relStdevs) { Sequential(self).SetSolvingKernelRelStdevs(Handles.Floats(relStdevs, Sequential(self).Inputs)); }
    public static void MultiObjectiveSequentialOptimizer_setSolvingKernelRelStdevsScalar(HandleRef self, float relStdev) { Sequential(self).SetSolvingKernelRelStdevsScalar(relStdev); }
    public static void MultiObjectiveSequentialOptimizer_setSamplingStdevs(HandleRef self, HandleRef stdevs) { Sequential(self).SetSamplingStdevs(Handles.Floats(stdevs, Sequential(self).Inputs)); }
    public static void MultiObjectiveSequentialOptimizer_setSamplingRelStdevs(HandleRef self, HandleRef relStdevs) { Sequential(self).SetSamplingRelStdevs(Handles.Floats(relStdevs, Sequential(self).Inputs)); }
    public static void MultiObjectiveSequentialOptimizer_setSamplingRelStdevsScalar(HandleRef self, float relStdev) { Sequential(self).SetSamplingRelStdevsScalar(relStdev); }
    public static void MultiObjectiveSequentialOptimizer_setSamplesValidForNextIteration(HandleRef self, bool samplesValidForNextIteration) { Sequential(self).SetSamplesValidForNextIteration(samplesValidForNextIteration); }
    public static void MultiObjectiveSequentialOptimizer_setNumSolvedObjectives(HandleRef self, int nSolvedObjectives) { Sequential(self).SetNumSolvedObjectives(nSolvedObjectives); }

    public static IntPtr MultiObjectiveSequentialOptimizer_getResult(HandleRef self) { SequentialOptimizer o = Sequential(self); return o.HasResult ? o.resultInputs.pointer : IntPtr.Zero; }
    public static IntPtr MultiObjectiveSequentialOptimizer_getResultOutputs(HandleRef self) { SequentialOptimizer o = Sequential(self); return o.HasResult ? o.resultOutputs.pointer : IntPtr.Zero; }
    public static double MultiObjectiveSequentialOptimizer_getResultFitness(HandleRef self) { return Sequential(self).ResultFitness; }
    public static double MultiObjectiveSequentialOptimizer_getSolvedFitnessIncrement(HandleRef self) { return Sequential(self).SolvedIncrement; }
    public static int MultiObjectiveSequentialOptimizer_getResultIndex(HandleRef self) { return Sequential(self).ResultIndex; }
    public static bool MultiObjectiveSequentialOptimizer_isResultInitialGuess(HandleRef self) { return Sequential(self).ResultIsInitialGuess; }
    public static double MultiObjectiveSequentialOptimizer_getSampleResultFitness(HandleRef self, int sampleIndex) { return Sequential(self).SampleFitness(sampleIndex); }
}
