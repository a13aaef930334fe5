// Part of the replacement of the native machine-learning plug-in: the dimension reductions behind
// DimensionReduction, DimensionReductionPCA and DimensionReductionGPLVM.
// PCA is computed for real (see Pca in Learning.cs). The GPLVM is a plain stand-in: no served
// package fits a Gaussian-process latent variable model, so it maps poses through the same linear
// two-dimensional latent space as PCA, which keeps its callers (the pose-space editor) running.
using System;
using System.Linq;

namespace UnityOdePlugin
{
    internal class PoseReduction
    {
        protected Pca pca;
        protected double[] reducedMin, reducedMax;
        protected double[][] reducedData;

        public int Full { get { return pca == null ? 0 : pca.Full; } }
        public int Reduced { get { return pca == null ? 0 : pca.Reduced; } }

        /// <summary>Fits nReduced components to the samples (row-major, nSamples x nFull); the reduced bounds are those of the samples.</summary>
        public virtual void Update(int nFull, int nReduced, int nSamples, float[] samples)
        {
            double[][] rows = Enumerable.Range(0, nSamples).Select(i => samples.Skip(i * nFull).Take(nFull).Select(v => (double)v).ToArray()).ToArray();
            pca = Pca.Fit(rows, Math.Max(1, nReduced));
            reducedData = rows.Select(r => pca.ToReduced(r)).ToArray();
            reducedMin = Enumerable.Range(0, Reduced).Select(j => reducedData.Min(z => z[j])).ToArray();
            reducedMax = Enumerable.Range(0, Reduced).Select(j => reducedData.Max(z => z[j])).ToArray();
        }

        public double[] ToReduced(double[] x, bool displacement) { return pca.ToReduced(x, displacement); }
        public double[] ToFull(double[] z, bool displacement) { return pca.ToFull(z, displacement); }
        public double[] Min { get { return reducedMin; } }
        public double[] Max { get { return reducedMax; } }
    }

    internal sealed class PcaReduction : PoseReduction
    {
        /// <summary>Fits as many components as keep retainedVariance of the variance; returns their number.</summary>
        public int Update(int nFull, int nSamples, double retainedVariance, float[] samples)
        {
            double[][] rows = Enumerable.Range(0, nSamples).Select(i => samples.Skip(i * nFull).Take(nFull).Select(v => (double)v).ToArray()).ToArray();
            int n = Pca.Fit(rows, 0).ComponentsFor(retainedVariance);
            base.Update(nFull, n, nSamples, samples);
            return n;
        }
    }

    /// <summary>The GPLVM stand-in: a two-dimensional linear latent space.</summary>
    internal sealed class GplvmStandIn : PoseReduction
    {
        public int preComputedSamples;
        public float kernelWidth = 1;

        public override void Update(int nFull, int nReduced, int nSamples, float[] samples)
        {
            base.Update(nFull, 2, nSamples, samples);
        }

        /// <summary>The latent coordinates of the samples it was fitted to, two per sample.</summary>
        public float[] ReducedData()
        {
            return reducedData == null ? new float[0] : reducedData.SelectMany(z => z.Take(2).Select(v => (float)v)).ToArray();
        }
    }
}
