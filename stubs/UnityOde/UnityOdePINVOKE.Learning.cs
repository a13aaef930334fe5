// Replacement, in C#, of the native machine-learning plug-in: UnityOdePINVOKE's members for the
// dimension reductions, the nearest-neighbour databases, LearnedRawData, the sampling priors and
// the self-organising map (see DimensionReduction.cs, Learning.cs, Priors.cs, Som.cs). Errors of a
// learner reach the proxy as a pending exception.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using UnityOdePlugin;

public static partial class UnityOdePINVOKE
{
    static bool Pend(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception e)
        {
            SWIGPendingException.Set(e);
            return false;
        }
    }

    // ---------------------------------------------------------------- dimension reductions

    static PoseReduction Reduction(HandleRef self) { return Handles.Get<PoseReduction>(self); }

    static void Map(HandleRef self, HandleRef input, HandleRef output, bool toReduced, bool displacement)
    {
        PoseReduction r = Reduction(self);
        int n = toReduced ? r.Full : r.Reduced;
        double[] x = Handles.Floats(input, n).Select(v => (double)v).ToArray();
        Handles.Write(output, toReduced ? r.ToReduced(x, displacement) : r.ToFull(x, displacement));
    }

    static void Bounds(HandleRef self, HandleRef min, HandleRef max)
    {
        PoseReduction r = Reduction(self);
        Handles.Write(min, r.Min);
        Handles.Write(max, r.Max);
    }

    static void UpdateReduction(HandleRef self, int nFull, int nReduced, int nSamples, HandleRef samples)
    {
        Reduction(self).Update(nFull, nReduced, nSamples, Handles.Floats(samples, nFull * nSamples));
    }

    public static void DimensionReduction_update(HandleRef self, int nFull, int nReduced, int nSamples, HandleRef samples) { UpdateReduction(self, nFull, nReduced, nSamples, samples); }
    public static void DimensionReduction_fullToReduced(HandleRef self, HandleRef fullVector, HandleRef out_reducedVector) { Map(self, fullVector, out_reducedVector, true, false); }
    public static void DimensionReduction_reducedToFull(HandleRef self, HandleRef reducedVector, HandleRef out_fullVector) { Map(self, reducedVector, out_fullVector, false, false); }
    public static void DimensionReduction_fullDisplacementToReduced(HandleRef self, HandleRef fullVector, HandleRef out_reducedVector) { Map(self, fullVector, out_reducedVector, true, true); }
    public static void DimensionReduction_reducedDisplacementToFull(HandleRef self, HandleRef reducedVector, HandleRef out_fullVector) { Map(self, reducedVector, out_fullVector, false, true); }
    public static int DimensionReduction_getNumFullDimensions(HandleRef self) { return Reduction(self).Full; }
    public static int DimensionReduction_getNumReducedDimensions(HandleRef self) { return Reduction(self).Reduced; }
    public static void DimensionReduction_getReducedDimensionBounds(HandleRef self, HandleRef out_minValues, HandleRef out_maxValues) { Bounds(self, out_minValues, out_maxValues); }
    public static void delete_DimensionReduction(HandleRef self) { Handles.Free(self); }

    public static IntPtr new_DimensionReductionPCA() { return Handles.New(new PcaReduction()); }
    public static void delete_DimensionReductionPCA(HandleRef self) { Handles.Free(self); }
    public static IntPtr DimensionReductionPCA_SWIGUpcast(IntPtr cPtr) { return cPtr; }
    public static void DimensionReductionPCA_update__SWIG_0(HandleRef self, int nFull, int nReduced, int nSamples, HandleRef samples) { UpdateReduction(self, nFull, nReduced, nSamples, samples); }

    /// <summary>Keeps as many components as retain that share of the variance; returns their number.</summary>
    public static int DimensionReductionPCA_update__SWIG_1(HandleRef self, int nFull, int nSamples, double retainedVariance, HandleRef samples)
    {
        return Handles.Get<PcaReduction>(self).Update(nFull, nSamples, retainedVariance, Handles.Floats(samples, nFull * nSamples));
    }

    public static void DimensionReductionPCA_fullToReduced(HandleRef self, HandleRef fullVector, HandleRef out_reducedVector) { Map(self, fullVector, out_reducedVector, true, false); }
    public static void DimensionReductionPCA_reducedToFull(HandleRef self, HandleRef reducedVector, HandleRef out_fullVector) { Map(self, reducedVector, out_fullVector, false, false); }
    public static void DimensionReductionPCA_fullDisplacementToReduced(HandleRef self, HandleRef fullVector, HandleRef out_reducedVector) { Map(self, fullVector, out_reducedVector, true, true); }
    public static void DimensionReductionPCA_reducedDisplacementToFull(HandleRef self, HandleRef reducedVector, HandleRef out_fullVector) { Map(self, reducedVector, out_fullVector, false, true); }
    public static int DimensionReductionPCA_getNumFullDimensions(HandleRef self) { return Reduction(self).Full; }
    public static int DimensionReductionPCA_getNumReducedDimensions(HandleRef self) { return Reduction(self).Reduced; }
    public static void DimensionReductionPCA_getReducedDimensionBounds(HandleRef self, HandleRef out_minValues, HandleRef out_maxValues) { Bounds(self, out_minValues, out_maxValues); }

    public static IntPtr new_DimensionReductionGPLVM__SWIG_0(int preComputedSamples) { return Handles.New(new GplvmStandIn { preComputedSamples = preComputedSamples }); }
    public static IntPtr new_DimensionReductionGPLVM__SWIG_1() { return Handles.New(new GplvmStandIn()); }
    public static void delete_DimensionReductionGPLVM(HandleRef self) { Handles.Free(self); }
    public static IntPtr DimensionReductionGPLVM_SWIGUpcast(IntPtr cPtr) { return cPtr; }
    public static void DimensionReductionGPLVM_setKernelWidth(HandleRef self, float w) { Handles.Get<GplvmStandIn>(self).kernelWidth = w; }
    public static void DimensionReductionGPLVM_update(HandleRef self, int nFull, int nReduced, int nSamples, HandleRef samples) { UpdateReduction(self, nFull, nReduced, nSamples, samples); }
    public static void DimensionReductionGPLVM_getReducedData(HandleRef self, HandleRef out_Samples) { Handles.Write(out_Samples, Handles.Get<GplvmStandIn>(self).ReducedData()); }
    public static void DimensionReductionGPLVM_fullToReduced(HandleRef self, HandleRef fullVector, HandleRef out_reducedVector) { Map(self, fullVector, out_reducedVector, true, false); }
    public static void DimensionReductionGPLVM_reducedToFull(HandleRef self, HandleRef reducedVector, HandleRef out_fullVector) { Map(self, reducedVector, out_fullVector, false, false); }
    public static void DimensionReductionGPLVM_fullDisplacementToReduced(HandleRef self, HandleRef fullVector, HandleRef out_reducedVector) { Map(self, fullVector, out_reducedVector, true, true); }
    public static void DimensionReductionGPLVM_reducedDisplacementToFull(HandleRef self, HandleRef reducedVector, HandleRef out_fullVector) { Map(self, reducedVector, out_fullVector, false, true); }
    public static int DimensionReductionGPLVM_getNumFullDimensions(HandleRef self) { return Reduction(self).Full; }
    public static int DimensionReductionGPLVM_getNumReducedDimensions(HandleRef self) { return Reduction(self).Reduced; }
    public static void DimensionReductionGPLVM_getReducedDimensionBounds(HandleRef self, HandleRef out_minValues, HandleRef out_maxValues) { Bounds(self, out_minValues, out_maxValues); }

    // ---------------------------------------------------------------- nearest-neighbour databases

    static FlannDatabase Database(HandleRef self) { return Handles.Get<FlannDatabase>(self); }

    static int[] Ints(HandleRef p, int n)
    {
        if (p.Handle == IntPtr.Zero) return null;
        int[] a = new int[n];
        if (n > 0) Marshal.Copy(p.Handle, a, 0, n);
        GC.KeepAlive(p.Wrapper);
        return a;
    }

    public static IntPtr new_MachineLearningFLANN() { return Handles.New(new FlannDatabase()); }
    public static void delete_MachineLearningFLANN(HandleRef self) { Handles.Free(self); }
    public static void delete_MachineLearning(HandleRef self) { Handles.Free(self); }
    public static IntPtr MachineLearningFLANN_SWIGUpcast(IntPtr cPtr) { return cPtr; }

    /// <summary>Rows of features and samples: appended, or with indices, written over the rows of those indices.</summary>
    public static bool MachineLearningFLANN_learn(HandleRef self, int nSamples, int nSampleDim, HandleRef samples, int nFeatures, int nFeatureDim, HandleRef features, HandleRef indices)
    {
        int n = Math.Min(nSamples, nFeatures);
        return Pend(() => Database(self).Learn(n, nSampleDim, Handles.Floats(samples, nSamples * nSampleDim), nFeatureDim, Handles.Floats(features, nFeatures * nFeatureDim), Ints(indices, n)));
    }

    public static bool MachineLearning_learn(HandleRef self, int nSamples, int nSampleDim, HandleRef samples, int nFeatures, int nFeatureDim, HandleRef features, HandleRef indices) { return MachineLearningFLANN_learn(self, nSamples, nSampleDim, samples, nFeatures, nFeatureDim, features, indices); }

    /// <summary>For each query, the samples (and indices) of its k nearest rows, nearest first.</summary>
    public static bool MachineLearningFLANN_knn__SWIG_0(HandleRef self, int k, int nQueries, int nQueryDim, int nDataDim, HandleRef in_query, HandleRef out_data, HandleRef indices)
    {
        FlannDatabase db = Database(self);
        if (db.index == null || db.index.Count == 0 || nQueryDim != db.featureDim || nDataDim != db.dataDim) return false;
        float[] data = new float[nQueries * k * nDataDim];
        int[] found = new int[nQueries * k];
        if (!db.Knn(k, nQueries, Handles.Floats(in_query, nQueries * nQueryDim), data, found)) return false;
        Handles.Write(out_data, data);
        if (indices.Handle != IntPtr.Zero)
        {
            Marshal.Copy(found, 0, indices.Handle, found.Length);
            GC.KeepAlive(indices.Wrapper);
        }
        return true;
    }

    public static bool MachineLearningFLANN_knn__SWIG_1(HandleRef self, int k, int nQueries, int nQueryDim, int nDataDim, HandleRef in_query, HandleRef out_data) { return MachineLearningFLANN_knn__SWIG_0(self, k, nQueries, nQueryDim, nDataDim, in_query, out_data, new HandleRef(null, IntPtr.Zero)); }
    public static bool MachineLearning_knn(HandleRef self, int k, int nQueries, int nQueryDim, int nDataDim, HandleRef in_query, HandleRef out_data, HandleRef out_indices) { return MachineLearningFLANN_knn__SWIG_0(self, k, nQueries, nQueryDim, nDataDim, in_query, out_data, out_indices); }
    public static bool MachineLearningFLANN_save(HandleRef self, string name) { return Database(self).Save(name); }
    public static bool MachineLearningFLANN_load(HandleRef self, string name) { return Database(self).Load(name); }
    public static bool MachineLearning_save(HandleRef self, string name) { return MachineLearningFLANN_save(self, name); }
    public static bool MachineLearning_load(HandleRef self, string name) { return MachineLearningFLANN_load(self, name); }
    public static int MachineLearningFLANN_getDatabaseSize(HandleRef self) { FlannDatabase db = Database(self); return db.index == null ? 0 : db.index.Count; }
    public static int MachineLearningFLANN_getFeatureDim(HandleRef self) { return Database(self).featureDim; }
    public static int MachineLearningFLANN_getDataDim(HandleRef self) { return Database(self).dataDim; }
    public static int MachineLearning_getDatabaseSize(HandleRef self) { return MachineLearningFLANN_getDatabaseSize(self); }
    public static int MachineLearning_getFeatureDim(HandleRef self) { return MachineLearningFLANN_getFeatureDim(self); }
    public static int MachineLearning_getDataDim(HandleRef self) { return MachineLearningFLANN_getDataDim(self); }
    public static void MachineLearningFLANN_setNormalization(HandleRef self, bool onoff) { Database(self).normalization = onoff; }

    public static IntPtr new_PoseProbabilityFLANN() { return Handles.New(new FlannDatabase()); }
    public static void delete_PoseProbabilityFLANN(HandleRef self) { Handles.Free(self); }

    /// <summary>The poses to measure against.</summary>
    public static void PoseProbabilityFLANN_learn(HandleRef self, int nSamples, int nSampleDim, HandleRef samples)
    {
        float[] rows = Handles.Floats(samples, nSamples * nSampleDim);
        Database(self).Learn(nSamples, 0, new float[0], nSampleDim, rows, null);
    }

    /// <summary>The squared distance from the point to the nearest learned pose (0 before any were learned).</summary>
    public static float PoseProbabilityFLANN_distanceToNearest(HandleRef self, HandleRef point)
    {
        FlannDatabase db = Database(self);
        if (db.index == null || db.index.Count == 0) return 0;
        int[] found = new int[1];
        float[] distance = new float[1];
        db.index.Knn(Handles.Floats(point, db.featureDim), 1, 1, found, distance);
        return distance[0];
    }

    // ---------------------------------------------------------------- LearnedRawData

    static RawData Raw(HandleRef self) { return Handles.Get<RawData>(self); }

    public static IntPtr new_LearnedRawData() { return Handles.New(new RawData()); }
    public static void delete_LearnedRawData(HandleRef self) { Handles.Free(self); }
    public static int LearnedRawData_getSamplesAmount(HandleRef self) { return Raw(self).Count; }

    public static void LearnedRawData_learn(HandleRef self, int amount, int featuresDim, HandleRef features, int guessesDim, HandleRef guesses)
    {
        Pend(() => Raw(self).Learn(amount, featuresDim, Handles.Floats(features, amount * featuresDim), guessesDim, Handles.Floats(guesses, amount * guessesDim)));
    }

    public static bool LearnedRawData_loadFromFile(HandleRef self, string name) { return Raw(self).Load(name); }
    public static bool LearnedRawData_saveToFile(HandleRef self, string name) { return Raw(self).Save(name); }

    /// <summary>The names of the files loaded, one string.</summary>
    public static IntPtr LearnedRawData_filenames(HandleRef self) { return Handles.New(string.Join(";", Raw(self).files)); }

    /// <summary>Feature selection works on OpenCV matrices, which this plug-in does not have: the proxy throws.</summary>
    public static IntPtr LearnedRawData_featureSelect(HandleRef features)
    {
        SWIGPendingException.Set(new NotSupportedException("LearnedRawData.featureSelect needs OpenCV matrices"));
        return IntPtr.Zero;
    }

    // ---------------------------------------------------------------- sampling priors

    static bool LearnPrior(HandleRef self, HandleRef data)
    {
        bool ok = false;
        Pend(() => ok = Handles.Get<Prior>(self).Learn(Raw(data)));
        return ok;
    }

    static void QueryPrior(HandleRef self, HandleRef queryVector)
    {
        Prior p = Handles.Get<Prior>(self);
        p.Query(Handles.Floats(queryVector, p.FeatureDim));
    }

    static int SamplePrior(HandleRef self, int samplesAmount, HandleRef output, int rowLength)
    {
        Prior p = Handles.Get<Prior>(self);
        float[] rows = new float[Math.Max(0, samplesAmount) * rowLength];
        int n = p.Sample(samplesAmount, rows);
        Handles.Write(output, rows, 0, n * rowLength);
        return n;
    }

    static int TargetDim(HandleRef self) { return Handles.Get<Prior>(self).TargetDim; }

    public static bool SamplingPrior_learn(HandleRef self, HandleRef data) { return LearnPrior(self, data); }
    public static void SamplingPrior_query(HandleRef self, HandleRef queryVector) { QueryPrior(self, queryVector); }
    public static int SamplingPrior_sample(HandleRef self, int samplesAmount, HandleRef output) { return SamplePrior(self, samplesAmount, output, TargetDim(self)); }
    public static void delete_SamplingPrior(HandleRef self) { Handles.Free(self); }

    public static IntPtr new_SamplingPriorFLANN() { return Handles.New(new FlannPrior()); }
    public static void delete_SamplingPriorFLANN(HandleRef self) { Handles.Free(self); }
    public static IntPtr SamplingPriorFLANN_SWIGUpcast(IntPtr cPtr) { return cPtr; }
    public static bool SamplingPriorFLANN_learn(HandleRef self, HandleRef data) { return LearnPrior(self, data); }
    public static void SamplingPriorFLANN_query(HandleRef self, HandleRef queryVector) { QueryPrior(self, queryVector); }
    public static int SamplingPriorFLANN_sample(HandleRef self, int samplesAmount, HandleRef output) { return SamplingPrior_sample(self, samplesAmount, output); }

    static void ProductSample(HandleRef self, HandleRef proposalMean, HandleRef proposalStd, HandleRef outSample, Action<float[], float[], float[]> sample)
    {
        int n = TargetDim(self) - 1;
        float[] result = new float[n];
        sample(Handles.Floats(proposalMean, n), Handles.Floats(proposalStd, n), result);
        Handles.Write(outSample, result);
    }

    public static IntPtr new_SamplingPriorLWR(float kernelWidth, bool diagonalCovariance, float regularization, int resultsBufferSize, int posePCADimensions) { return Handles.New(new LwrPrior(kernelWidth, diagonalCovariance, regularization, resultsBufferSize, posePCADimensions)); }
    public static void delete_SamplingPriorLWR(HandleRef self) { Handles.Free(self); }
    public static IntPtr SamplingPriorLWR_SWIGUpcast(IntPtr cPtr) { return cPtr; }
    public static bool SamplingPriorLWR_learn(HandleRef self, HandleRef data) { return LearnPrior(self, data); }
    public static void SamplingPriorLWR_query(HandleRef self, HandleRef queryVector) { QueryPrior(self, queryVector); }
    public static int SamplingPriorLWR_sample(HandleRef self, int samplesAmount, HandleRef output) { return SamplingPrior_sample(self, samplesAmount, output); }
    public static float SamplingPriorLWR_lastQueryMinKernelWeight(HandleRef self) { return Handles.Get<LwrPrior>(self).minWeight; }
    public static float SamplingPriorLWR_lastQueryMaxKernelWeight(HandleRef self) { return Handles.Get<LwrPrior>(self).maxWeight; }
    public static void SamplingPriorLWR_sampleFromProductDistribution(HandleRef self, HandleRef proposalMean, HandleRef proposalStd, HandleRef outSample) { ProductSample(self, proposalMean, proposalStd, outSample, Handles.Get<LwrPrior>(self).SampleFromProduct); }

    public static IntPtr new_SamplingPriorMOR(int posePCADimensions, int clusters, float regularization, float minEigenValue, int iterations, bool regressors, bool exactSampling) { return Handles.New(new MorPrior(posePCADimensions, clusters, regularization, minEigenValue, iterations, regressors, exactSampling)); }
    public static void delete_SamplingPriorMOR(HandleRef self) { Handles.Free(self); }
    public static IntPtr SamplingPriorMOR_SWIGUpcast(IntPtr cPtr) { return cPtr; }
    public static bool SamplingPriorMOR_learn(HandleRef self, HandleRef data) { return LearnPrior(self, data); }
    public static void SamplingPriorMOR_query(HandleRef self, HandleRef queryVector) { QueryPrior(self, queryVector); }
    public static int SamplingPriorMOR_sample(HandleRef self, int samplesAmount, HandleRef output) { return SamplingPrior_sample(self, samplesAmount, output); }
    public static int SamplingPriorMOR_sampleBestEstimate(HandleRef self, HandleRef output) { float[] row = new float[TargetDim(self)]; int n = Handles.Get<MorPrior>(self).BestEstimate(row); Handles.Write(output, row, 0, n * row.Length); return n; }
    public static int SamplingPriorMOR_mostProbableCluster(HandleRef self) { return Handles.Get<MorPrior>(self).mostProbable; }
    public static float SamplingPriorMOR_maxLogLikelihood(HandleRef self) { return (float)Handles.Get<MorPrior>(self).maxLogLikelihood; }
    public static float SamplingPriorMOR_probabilityOfTopCluster(HandleRef self, int index) { return Handles.Get<MorPrior>(self).ProbabilityOfTop(index); }
    public static void SamplingPriorMOR_sampleFromProductDistribution(HandleRef self, HandleRef proposalMean, HandleRef proposalStd, HandleRef outSample) { ProductSample(self, proposalMean, proposalStd, outSample, Handles.Get<MorPrior>(self).SampleFromProduct); }

    public static IntPtr new_SamplingPriorMORFactorized(int posePCADimensions, int clusters, float regularization, float minEigenValue, int iterations, bool regressors) { return Handles.New(new MorFactorizedPrior(posePCADimensions, clusters, regularization, minEigenValue, iterations, regressors)); }
    public static void delete_SamplingPriorMORFactorized(HandleRef self) { Handles.Free(self); }
    public static IntPtr SamplingPriorMORFactorized_SWIGUpcast(IntPtr cPtr) { return cPtr; }
    public static bool SamplingPriorMORFactorized_learn(HandleRef self, HandleRef data) { return LearnPrior(self, data); }
    public static void SamplingPriorMORFactorized_query(HandleRef self, HandleRef queryVector) { QueryPrior(self, queryVector); }
    public static int SamplingPriorMORFactorized_sample(HandleRef self, int samplesAmount, HandleRef output) { return SamplingPrior_sample(self, samplesAmount, output); }
    public static void SamplingPriorMORFactorized_sampleFromProductDistribution(HandleRef self, HandleRef proposalMean, HandleRef proposalStd, HandleRef outSample) { ProductSample(self, proposalMean, proposalStd, outSample, Handles.Get<MorFactorizedPrior>(self).SampleFromProduct); }

    /// <summary>The keyframe segment that follows previous, as the learned guesses continue one.</summary>
    public static void SamplingPriorMORFactorized_estimateNextSegment(HandleRef self, HandleRef previous, HandleRef next)
    {
        MorFactorizedPrior p = Handles.Get<MorFactorizedPrior>(self);
        int n = p.SegmentValues;
        if (n == 0) return;
        float[] result = new float[n];
        p.EstimateNextSegment(Handles.Floats(previous, n), result);
        Handles.Write(next, result);
    }

    // ---------------------------------------------------------------- SamplingSpaceSOM

    static Som SomMap(HandleRef self) { return Handles.Get<Som>(self); }

    public static IntPtr new_SamplingSpaceSOM(int posePCADimensions, int gridType, int rows, int cols, int iterations, float basicKernelWidth, float t1, float t2) { return Handles.New(new Som(posePCADimensions, gridType, rows, cols, iterations, basicKernelWidth, t1, t2)); }
    public static void delete_SamplingSpaceSOM(HandleRef self) { Handles.Free(self); }
    public static IntPtr SamplingSpaceSOM_SWIGUpcast(IntPtr cPtr) { return cPtr; }
    public static void SamplingSpaceSOM_initOnly(HandleRef self, HandleRef data) { Pend(() => SomMap(self).InitOnly(Raw(data))); }
    public static bool SamplingSpaceSOM_learn(HandleRef self, HandleRef data) { bool ok = false; Pend(() => ok = SomMap(self).Learn(Raw(data))); return ok; }
    public static void SamplingSpaceSOM_fullIteration(HandleRef self, float ratio) { SomMap(self).FullIteration(ratio); }
    public static void SamplingSpaceSOM_query(HandleRef self, HandleRef queryVector) { SomMap(self).Query(Handles.Floats(queryVector, SomMap(self).FeatureDim)); }

    /// <summary>Grid points (row, column) for the last query, two floats each.</summary>
    public static int SamplingSpaceSOM_sample__SWIG_0(HandleRef self, int samplesAmount, HandleRef output)
    {
        float[] rows = new float[Math.Max(0, samplesAmount) * 2];
        int n = SomMap(self).SampleGridPoints(samplesAmount, rows);
        Handles.Write(output, rows, 0, n * 2);
        return n;
    }

    public static void SamplingSpaceSOM_sample__SWIG_1(HandleRef self, float rowFloat, float colFloat, HandleRef outSample) { Handles.Write(outSample, SomMap(self).Sample(rowFloat, colFloat)); }
    public static float SamplingSpaceSOM_uMatrix(HandleRef self, int row, int col) { return SomMap(self).UMatrix(row, col); }
    public static void SamplingSpaceSOM_save(HandleRef self, string filename) { SomMap(self).Save(filename); }
    public static bool SamplingSpaceSOM_load(HandleRef self, string filename) { return SomMap(self).Load(filename); }
}
