// Part of the replacement of the native optimizer plug-in: a small working version of the random
// forest sampler behind RandomForestSampler, written from its proxy and its callers. It keeps the
// samples it is given with their objective values (higher is better) and proposes new ones:
// uniformly at first, then from a forest of random axis-aligned partitions of the kept samples,
// each leaf chosen by its sample's value and size, or greedily around the best sample.
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace UnityOdePlugin
{
    /// <summary>A sample: inputs followed by residuals in one native block, and its objective value.</summary>
    internal sealed class StoredSample : IDisposable
    {
        public NativeFloats data = new NativeFloats(0);
        public int nInputs, nResiduals;
        public double fitness;
        public bool fitnessValid;

        public void Init(int nIn, int nRes, float[] inputs, float[] residuals, double value, bool valid)
        {
            nInputs = nIn;
            nResiduals = nRes;
            data.Resize(nIn + nRes);
            if (inputs != null) data.Write(inputs, 0);
            if (residuals != null) data.Write(residuals, nIn);
            fitness = value;
            fitnessValid = valid;
        }

        public double[] Inputs()
        {
            float[] all = data.Read();
            double[] x = new double[nInputs];
            for (int i = 0; i < nInputs; i++) x[i] = all[i];
            return x;
        }

        public void Dispose()
        {
            data.Dispose();
        }
    }

    /// <summary>The sampler's kept samples, as the proxies' SampleArray sees them.</summary>
    internal sealed class SampleList
    {
        public readonly List<StoredSample> samples = new List<StoredSample>();
        public readonly List<IntPtr> handles = new List<IntPtr>();
    }

    internal sealed class ForestSampler : IDisposable
    {
        sealed class Leaf
        {
            public int sample;
            public double[] lo, hi;
        }

        int nInputs, nResiduals;
        double[] min, max;
        public int Inputs { get { return nInputs; } }
        public int Residuals { get { return nResiduals; } }
        int nTrees = 10, maxSamples = 1000;
        double samplingRelStd = 0.5, volumeExp = 1, splitStopRelWidth = 0.01, greedyPercentage, greedyStdev = 0.005;
        int nAutoInits, drawnSinceParams;
        readonly List<StoredSample> samples = new List<StoredSample>();
        List<Leaf>[] forest;
        readonly Rng rng = new Rng();
        public readonly NativeFloats returned = new NativeFloats(0);
        public readonly SampleList view = new SampleList();
        public IntPtr viewHandle;

        public void SetSize(int trees, int maxKept)
        {
            nTrees = Math.Max(1, trees);
            maxSamples = Math.Max(1, maxKept);
        }

        public void Init(int nIn, int nRes, float[] minValues, float[] maxValues)
        {
            nInputs = nIn;
            nResiduals = nRes;
            min = new double[nIn];
            max = new double[nIn];
            for (int i = 0; i < nIn; i++)
            {
                min[i] = minValues[i];
                max[i] = Math.Max(minValues[i], maxValues[i]);
            }
            Clear();
            returned.Resize(nIn);
        }

        public void SetParams(float relStd, float volExp, float splitStop, int autoInits, float greedySamplePercentage, float greedySamplingStdev)
        {
            samplingRelStd = relStd;
            volumeExp = volExp;
            splitStopRelWidth = splitStop;
            nAutoInits = autoInits;
            greedyPercentage = greedySamplePercentage;
            greedyStdev = greedySamplingStdev;
            drawnSinceParams = 0;
        }

        double Range(int d) { return Math.Max(1e-9, max[d] - min[d]); }

        double Clamp(int d, double v) { return Math.Max(min[d], Math.Min(max[d], v)); }

        StoredSample Best()
        {
            StoredSample best = null;
            foreach (StoredSample s in samples)
                if (best == null || s.fitness > best.fitness) best = s;
            return best;
        }

        public double BestValue()
        {
            StoredSample b = Best();
            return b == null ? 0 : b.fitness;
        }

        /// <summary>A new sample in the bounds, written to the returned block.</summary>
        public IntPtr GetSample()
        {
            double[] x = new double[nInputs];
            StoredSample best = Best();
            bool learned = best != null && best.fitness > 0;
            if (!learned || drawnSinceParams < nAutoInits)
            {
                for (int d = 0; d < nInputs; d++) x[d] = min[d] + rng.Uniform() * Range(d);
            }
            else if (rng.Uniform() * 100 < greedyPercentage)
            {
                double[] b = best.Inputs();
                for (int d = 0; d < nInputs; d++) x[d] = Clamp(d, b[d] + rng.Gaussian() * greedyStdev * Range(d));
            }
            else
            {
                Leaf leaf = ChooseLeaf();
                double[] c = samples[leaf.sample].Inputs();
                for (int d = 0; d < nInputs; d++) x[d] = Clamp(d, c[d] + rng.Gaussian() * samplingRelStd * (leaf.hi[d] - leaf.lo[d]));
            }
            drawnSinceParams++;
            return Return(x);
        }

        IntPtr Return(double[] x)
        {
            float[] f = new float[x.Length];
            for (int i = 0; i < f.Length; i++) f[i] = (float)x[i];
            returned.Resize(f.Length);
            returned.Write(f);
            return returned.pointer;
        }

        public IntPtr GetBestSample()
        {
            StoredSample best = Best();
            return best == null ? IntPtr.Zero : Return(best.Inputs());
        }

        /// <summary>Keeps a copy of the sample; past the size limit the worst is dropped.</summary>
        public void PutSample(float[] inputs, float[] residuals, double value)
        {
            StoredSample s = new StoredSample();
            s.Init(nInputs, nResiduals, inputs, residuals, value, true);
            samples.Add(s);
            if (samples.Count > maxSamples) Prune(maxSamples);
            forest = null;
        }

        /// <summary>Keeps the n best samples.</summary>
        public void Prune(int n)
        {
            List<StoredSample> sorted = samples.OrderByDescending(s => s.fitness).ToList();
            for (int i = Math.Max(0, n); i < sorted.Count; i++) sorted[i].Dispose();
            samples.Clear();
            samples.AddRange(sorted.Take(Math.Max(0, n)));
            forest = null;
        }

        /// <summary>The kept samples, whose inputs callers may change before landscapeUpdated.</summary>
        public SampleList AllSamples()
        {
            foreach (IntPtr h in view.handles) System.Runtime.InteropServices.GCHandle.FromIntPtr(h).Free();
            view.samples.Clear();
            view.handles.Clear();
            foreach (StoredSample s in samples)
            {
                view.samples.Add(s);
                view.handles.Add(Handles.New(s));
            }
            return view;
        }

        /// <summary>Re-fits after the kept samples changed (callers shift their inputs in place through the sample view).</summary>
        public void LandscapeUpdated()
        {
            for (int i = 0; i < samples.Count; i++)
            {
                double[] x = samples[i].Inputs();
                float[] clamped = new float[nInputs];
                for (int d = 0; d < nInputs; d++) clamped[d] = (float)Clamp(d, x[d]);
                samples[i].data.Write(clamped);
            }
            forest = null;
        }

        // ---------------------------------------------------------------- the forest

        void BuildForest()
        {
            forest = new List<Leaf>[nTrees];
            int[] all = Enumerable.Range(0, samples.Count).ToArray();
            double[][] x = samples.Select(s => s.Inputs()).ToArray();
            for (int t = 0; t < nTrees; t++)
            {
                forest[t] = new List<Leaf>();
                Split(x, all, (double[])min.Clone(), (double[])max.Clone(), forest[t]);
            }
        }

        /// <summary>Splits a box of samples on random dimensions until each leaf holds one sample or cannot be split.</summary>
        void Split(double[][] x, int[] members, double[] lo, double[] hi, List<Leaf> leaves)
        {
            if (members.Length > 1)
            {
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    int d = rng.Next(nInputs);
                    if (hi[d] - lo[d] < splitStopRelWidth * Range(d)) continue;
                    double[] values = members.Select(m => x[m][d]).OrderBy(v => v).ToArray();
                    double cut = 0.5 * (values[values.Length / 2 - 1] + values[values.Length / 2]);
                    int[] left = members.Where(m => x[m][d] <= cut).ToArray();
                    int[] right = members.Where(m => x[m][d] > cut).ToArray();
                    if (left.Length == 0 || right.Length == 0) continue;
                    double[] leftHi = (double[])hi.Clone(), rightLo = (double[])lo.Clone();
                    leftHi[d] = cut;
                    rightLo[d] = cut;
                    Split(x, left, lo, leftHi, leaves);
                    Split(x, right, rightLo, hi, leaves);
                    return;
                }
            }
            foreach (int m in members) leaves.Add(new Leaf { sample = m, lo = lo, hi = hi });
        }

        /// <summary>Geometric mean of the leaf's widths relative to the bounds.</summary>
        double RelativeSize(Leaf leaf)
        {
            double sum = 0;
            for (int d = 0; d < nInputs; d++) sum += Math.Log(Math.Max(1e-12, (leaf.hi[d] - leaf.lo[d]) / Range(d)));
            return Math.Exp(sum / Math.Max(1, nInputs));
        }

        double LeafWeight(Leaf leaf)
        {
            return Math.Max(0, samples[leaf.sample].fitness) * Math.Pow(RelativeSize(leaf), volumeExp);
        }

        Leaf ChooseLeaf()
        {
            if (forest == null) BuildForest();
            List<Leaf> tree = forest[rng.Next(forest.Length)];
            double total = tree.Sum(LeafWeight);
            if (total <= 0) return tree[rng.Next(tree.Count)];
            double r = rng.Uniform() * total;
            foreach (Leaf leaf in tree)
            {
                r -= LeafWeight(leaf);
                if (r <= 0) return leaf;
            }
            return tree[tree.Count - 1];
        }

        Leaf LeafOf(List<Leaf> tree, double[] x)
        {
            foreach (Leaf leaf in tree)
            {
                bool inside = true;
                for (int d = 0; d < nInputs && inside; d++) inside = x[d] >= leaf.lo[d] && x[d] <= leaf.hi[d];
                if (inside) return leaf;
            }
            return null;
        }

        /// <summary>The sampling density at x: the chance of choosing its leaf over the leaf's relative volume, averaged over the trees.</summary>
        public double Density(double[] x, bool perVolume)
        {
            if (samples.Count == 0) return 0;
            if (forest == null) BuildForest();
            double sum = 0;
            foreach (List<Leaf> tree in forest)
            {
                Leaf leaf = LeafOf(tree, x);
                double total = tree.Sum(LeafWeight);
                if (leaf == null || total <= 0) continue;
                double p = LeafWeight(leaf) / total;
                sum += perVolume ? p / Math.Pow(RelativeSize(leaf), nInputs) : p;
            }
            return sum / forest.Length;
        }

        /// <summary>A Gaussian to sample from: around the best sample, as wide as its leaf (or the greedy spread).</summary>
        public void ProposalGaussian(double[] mean, double[] std, bool greedy)
        {
            StoredSample best = Best();
            if (best == null)
            {
                for (int d = 0; d < nInputs; d++)
                {
                    mean[d] = 0.5 * (min[d] + max[d]);
                    std[d] = 0.5 * Range(d);
                }
                return;
            }
            double[] b = best.Inputs();
            if (forest == null) BuildForest();
            Leaf leaf = LeafOf(forest[0], b);
            for (int d = 0; d < nInputs; d++)
            {
                mean[d] = b[d];
                std[d] = greedy || leaf == null ? greedyStdev * Range(d) : samplingRelStd * (leaf.hi[d] - leaf.lo[d]);
            }
        }

        // ---------------------------------------------------------------- local steps

        double[] Kernel(double[] x, double kernelWidth, out int neighbours)
        {
            double[] w = new double[samples.Count];
            neighbours = 0;
            double width = Math.Max(1e-6, kernelWidth);
            for (int i = 0; i < samples.Count; i++)
            {
                double[] s = samples[i].Inputs();
                double sq = 0;
                for (int d = 0; d < nInputs; d++)
                {
                    double z = (s[d] - x[d]) / Range(d);
                    sq += z * z;
                }
                w[i] = Math.Exp(-0.5 * sq / nInputs / (width * width));
                if (w[i] > 0.01) neighbours++;
            }
            return w;
        }

        /// <summary>
        /// A step from x up the objective: a kernel-weighted, ridge-regularized linear regression of
        /// the kept samples' values gives the gradient, and the step is kernelWidth long (relative
        /// to the bounds). Returns the number of samples that took part.
        /// </summary>
        public int LocalOptimize(double[] x, double[] result, float kernelWidth, float regularization)
        {
            int neighbours;
            double[] w = Kernel(x, kernelWidth, out neighbours);
            Array.Copy(x, result, nInputs);
            if (neighbours < 2) return neighbours;
            int n = samples.Count;
            Matrix<double> z = Matrix<double>.Build.Dense(n, nInputs + 1);
            Vector<double> y = Vector<double>.Build.Dense(n);
            for (int i = 0; i < n; i++)
            {
                double[] s = samples[i].Inputs();
                double sw = Math.Sqrt(w[i]);
                z[i, 0] = sw;
                for (int d = 0; d < nInputs; d++) z[i, d + 1] = sw * (s[d] - x[d]) / Range(d);
                y[i] = sw * samples[i].fitness;
            }
            Matrix<double> a = z.TransposeThisAndMultiply(z);
            double lambda = Math.Max(1e-9, regularization * w.Sum());
            for (int d = 1; d <= nInputs; d++) a[d, d] += lambda;
            Vector<double> g = a.Solve(z.TransposeThisAndMultiply(y)).SubVector(1, nInputs);
            double rms = Math.Sqrt(g.DotProduct(g) / nInputs);
            if (!(rms > 1e-12)) return neighbours;
            for (int d = 0; d < nInputs; d++) result[d] = Clamp(d, x[d] + Range(d) * kernelWidth * g[d] / rms);
            return neighbours;
        }

        /// <summary>The kernel- and value-weighted mean of the kept samples around x. Returns the number of samples that took part.</summary>
        public int MeanShift(double[] x, double[] result, float kernelWidth)
        {
            int neighbours;
            double[] w = Kernel(x, kernelWidth, out neighbours);
            double total = 0;
            double[] sum = new double[nInputs];
            for (int i = 0; i < samples.Count; i++)
            {
                double wi = w[i] * Math.Max(0, samples[i].fitness);
                double[] s = samples[i].Inputs();
                for (int d = 0; d < nInputs; d++) sum[d] += wi * s[d];
                total += wi;
            }
            for (int d = 0; d < nInputs; d++) result[d] = total > 0 ? sum[d] / total : x[d];
            return neighbours;
        }

        /// <summary>Moves every kept sample by a local step; their values no longer hold, so they count as unevaluated.</summary>
        public void StepAll(Func<double[], double[], int> step)
        {
            List<double[]> moved = new List<double[]>();
            foreach (StoredSample s in samples)
            {
                double[] r = new double[nInputs];
                step(s.Inputs(), r);
                moved.Add(r);
            }
            for (int i = 0; i < samples.Count; i++)
            {
                samples[i].data.Write(moved[i].Select(v => (float)v).ToArray());
                samples[i].fitnessValid = false;
            }
            forest = null;
        }

        void Clear()
        {
            foreach (StoredSample s in samples) s.Dispose();
            samples.Clear();
            forest = null;
        }

        public void Dispose()
        {
            Clear();
            foreach (IntPtr h in view.handles) System.Runtime.InteropServices.GCHandle.FromIntPtr(h).Free();
            view.handles.Clear();
            returned.Dispose();
        }
    }
}
