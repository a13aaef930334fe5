// Part of the replacement of the native optimizer plug-in: a small working version of the
// optimizer behind MultiObjectiveSequentialOptimizer, written from its proxy. It searches inputs
// whose outputs meet target values, iteration by iteration: each iteration keeps the best earlier
// samples, adds random ones, initial guesses, samples around ranked-selected good ones and one
// "solved" sample (a step, from a kernel-weighted linear model of the outputs near the best
// sample, that aims its first outputs at their targets); the caller writes each new sample's
// outputs after its inputs, then finalizeIteration scores them.
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace UnityOdePlugin
{
    internal sealed class SequentialOptimizer : IDisposable
    {
        public const int SumOfSquaredErrors = 0, Fitness = 1, RankedFitness = 2;

        sealed class Sample
        {
            public float[] values;
            public double fitness;
            public bool initialGuess;
            public bool solved;
        }

        readonly int maxSamples;
        int nInputs, nOutputs, mode = SumOfSquaredErrors, nSolved;
        double[] min, max, targets, targetStdevs, samplingStdevs, solvingRelStdevs;
        double rankedSelectionStdev = 0.2, solvedIncrement;
        bool keepSamples = true;
        List<Sample> all = new List<Sample>(), fresh = new List<Sample>();
        Sample result;
        readonly Rng rng = new Rng();
        public readonly NativeFloats toEvaluate = new NativeFloats(0), allBlock = new NativeFloats(0), resultInputs = new NativeFloats(0), resultOutputs = new NativeFloats(0);

        public SequentialOptimizer(int maxSamples)
        {
            this.maxSamples = Math.Max(1, maxSamples);
        }

        int Dim { get { return nInputs + nOutputs; } }
        public int Inputs { get { return nInputs; } }
        public int Outputs { get { return nOutputs; } }
        double Range(int d) { return Math.Max(1e-9, max[d] - min[d]); }

        public void Init(int nIn, int nOut, float[] minValues, float[] maxValues)
        {
            nInputs = nIn;
            nOutputs = nOut;
            min = minValues.Select(v => (double)v).ToArray();
            max = maxValues.Select(v => (double)v).ToArray();
            targets = new double[nOut];
            targetStdevs = Enumerable.Repeat(1.0, nOut).ToArray();
            samplingStdevs = Enumerable.Range(0, nIn).Select(d => 0.1 * Range(d)).ToArray();
            solvingRelStdevs = Enumerable.Repeat(0.25, nIn).ToArray();
            all.Clear();
            fresh.Clear();
            result = null;
        }

        public void SetObjectives(float[] targetOutputs, float[] stdevs)
        {
            targets = targetOutputs.Select(v => (double)v).ToArray();
            targetStdevs = stdevs.Select(v => Math.Max(1e-9, (double)v)).ToArray();
        }

        public void SetMode(int m) { mode = m; }
        public void SetRankedSelectionStdev(float s) { rankedSelectionStdev = Math.Max(1e-3, s); }
        public void SetSamplingStdevs(float[] s) { samplingStdevs = s.Select(v => (double)v).ToArray(); }
        public void SetSamplingRelStdevs(float[] s) { samplingStdevs = s.Select((v, d) => v * Range(d)).ToArray(); }
        public void SetSamplingRelStdevsScalar(float s) { samplingStdevs = Enumerable.Range(0, nInputs).Select(d => s * Range(d)).ToArray(); }
        public void SetSolvingKernelRelStdevs(float[] s) { solvingRelStdevs = s.Select(v => (double)v).ToArray(); }
        public void SetSolvingKernelRelStdevsScalar(float s) { solvingRelStdevs = Enumerable.Repeat((double)s, nInputs).ToArray(); }
        public void SetSamplesValidForNextIteration(bool valid) { keepSamples = valid; }
        public void SetNumSolvedObjectives(int n) { nSolved = Math.Max(0, Math.Min(n, nOutputs)); }

        float[] NewSample(double[] x)
        {
            float[] v = new float[Dim];
            for (int d = 0; d < nInputs; d++) v[d] = (float)Math.Max(min[d], Math.Min(max[d], x[d]));
            return v;
        }

        /// <summary>Ranked selection: the i-th best is chosen with a Gaussian weight on its rank.</summary>
        Sample Select(List<Sample> ranked)
        {
            double s = rankedSelectionStdev * ranked.Count;
            double[] w = ranked.Select((x, i) => Math.Exp(-0.5 * i * i / (s * s))).ToArray();
            double r = rng.Uniform() * w.Sum();
            for (int i = 0; i < w.Length; i++)
            {
                r -= w[i];
                if (r <= 0) return ranked[i];
            }
            return ranked[0];
        }

        public void StartNewIteration(int nPruned, int nRandom, int nNew, int nGuesses, float[] guesses)
        {
            List<Sample> ranked = all.OrderByDescending(x => x.fitness).ToList();
            all = keepSamples ? ranked.Take(Math.Max(0, nPruned)).ToList() : new List<Sample>();
            fresh = new List<Sample>();
            for (int g = 0; g < nGuesses && guesses != null; g++)
            {
                double[] x = new double[nInputs];
                for (int d = 0; d < nInputs; d++) x[d] = guesses[g * nInputs + d];
                fresh.Add(new Sample { values = NewSample(x), initialGuess = true });
            }
            for (int i = 0; i < nRandom; i++)
            {
                double[] x = Enumerable.Range(0, nInputs).Select(d => min[d] + rng.Uniform() * Range(d)).ToArray();
                fresh.Add(new Sample { values = NewSample(x) });
            }
            List<Sample> parents = all.Count > 0 ? all : ranked;
            bool solve = nSolved > 0 && parents.Count > nInputs;
            for (int i = 0; i < nNew; i++)
            {
                double[] x;
                if (parents.Count == 0)
                {
                    x = Enumerable.Range(0, nInputs).Select(d => min[d] + rng.Uniform() * Range(d)).ToArray();
                }
                else if (solve && i == nNew - 1)
                {
                    fresh.Add(new Sample { values = NewSample(Solve(parents)), solved = true });
                    continue;
                }
                else
                {
                    Sample p = Select(parents);
                    x = Enumerable.Range(0, nInputs).Select(d => p.values[d] + rng.Gaussian() * samplingStdevs[d]).ToArray();
                }
                fresh.Add(new Sample { values = NewSample(x) });
            }
            if (fresh.Count + all.Count > maxSamples) fresh = fresh.Take(Math.Max(0, maxSamples - all.Count)).ToList();
            toEvaluate.Resize(fresh.Count * Dim);
            for (int i = 0; i < fresh.Count; i++) toEvaluate.Write(fresh[i].values, i * Dim);
        }

        public int FreshCount { get { return fresh.Count; } }

        /// <summary>A step from the best sample that a kernel-weighted linear model of the outputs says brings the solved outputs to their targets.</summary>
        double[] Solve(List<Sample> parents)
        {
            Sample best = parents.OrderByDescending(s => s.fitness).First();
            int n = parents.Count;
            Matrix<double> z = Matrix<double>.Build.Dense(n, nInputs + 1);
            Matrix<double> y = Matrix<double>.Build.Dense(n, nSolved);
            for (int i = 0; i < n; i++)
            {
                double sq = 0;
                for (int d = 0; d < nInputs; d++)
                {
                    double u = (parents[i].values[d] - best.values[d]) / (solvingRelStdevs[d] * Range(d));
                    sq += u * u;
                }
                double sw = Math.Sqrt(Math.Exp(-0.5 * sq));
                z[i, 0] = sw;
                for (int d = 0; d < nInputs; d++) z[i, d + 1] = sw * (parents[i].values[d] - best.values[d]);
                for (int k = 0; k < nSolved; k++) y[i, k] = sw * parents[i].values[nInputs + k];
            }
            Matrix<double> a = z.TransposeThisAndMultiply(z) + Matrix<double>.Build.DenseIdentity(nInputs + 1) * 1e-6;
            Matrix<double> coefficients = a.Solve(z.TransposeThisAndMultiply(y));
            Matrix<double> jacobian = coefficients.SubMatrix(1, nInputs, 0, nSolved).Transpose();
            Vector<double> error = Vector<double>.Build.Dense(nSolved, k => targets[k] - coefficients[0, k]);
            Matrix<double> jjt = jacobian * jacobian.Transpose() + Matrix<double>.Build.DenseIdentity(nSolved) * 1e-9;
            Vector<double> step = jacobian.Transpose() * jjt.Solve(error);
            return Enumerable.Range(0, nInputs).Select(d => best.values[d] + step[d]).ToArray();
        }

        double Score(float[] v)
        {
            if (mode == Fitness) return v[nInputs];
            double sum = 0;
            for (int k = 0; k < nOutputs; k++)
            {
                double r = (v[nInputs + k] - targets[k]) / targetStdevs[k];
                sum += r * r;
            }
            return Math.Exp(-0.5 * sum);
        }

        /// <summary>Reads the outputs the caller wrote, scores the new samples and picks the best of all.</summary>
        public void FinalizeIteration()
        {
            double bestBefore = all.Count > 0 ? all.Max(x => x.fitness) : 0;
            for (int i = 0; i < fresh.Count; i++)
            {
                for (int k = 0; k < Dim; k++) fresh[i].values[k] = toEvaluate[i * Dim + k];
                fresh[i].fitness = Score(fresh[i].values);
            }
            all.AddRange(fresh);
            if (mode == RankedFitness)
            {
                List<Sample> ranked = all.OrderByDescending(x => x.fitness).ToList();
                for (int i = 0; i < ranked.Count; i++) ranked[i].fitness = 1.0 - (double)i / ranked.Count;
            }
            Sample solvedSample = fresh.FirstOrDefault(x => x.solved);
            solvedIncrement = solvedSample == null ? 0 : solvedSample.fitness - bestBefore;
            result = all.OrderByDescending(x => x.fitness).FirstOrDefault();
            allBlock.Resize(all.Count * Dim);
            for (int i = 0; i < all.Count; i++) allBlock.Write(all[i].values, i * Dim);
            if (result != null)
            {
                resultInputs.Resize(nInputs);
                resultInputs.Write(result.values.Take(nInputs).ToArray());
                resultOutputs.Resize(nOutputs);
                resultOutputs.Write(result.values.Skip(nInputs).ToArray());
            }
        }

        public int AllCount { get { return all.Count; } }
        public bool HasResult { get { return result != null; } }
        public double ResultFitness { get { return result == null ? 0 : result.fitness; } }
        public int ResultIndex { get { return result == null ? -1 : all.IndexOf(result); } }
        public bool ResultIsInitialGuess { get { return result != null && result.initialGuess; } }
        public double SolvedIncrement { get { return solvedIncrement; } }
        public double SampleFitness(int i) { return i >= 0 && i < all.Count ? all[i].fitness : 0; }

        public void Dispose()
        {
            toEvaluate.Dispose();
            allBlock.Dispose();
            resultInputs.Dispose();
            resultOutputs.Dispose();
        }
    }
}
