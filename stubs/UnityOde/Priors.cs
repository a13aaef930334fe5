// Part of the replacement of the native machine-learning plug-in: small working versions of the
// sampling priors behind SamplingPriorFLANN, SamplingPriorLWR, SamplingPriorMOR and
// SamplingPriorMORFactorized, written from their proxies and LearnedGuesses. Each learns from
// LearnedRawData rows (features -> targets [fitness, guess...]); query sets the features of now,
// and sample writes target rows for them.
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace UnityOdePlugin
{
    internal abstract class Prior
    {
        protected RawData data;
        protected readonly Rng rng = new Rng();

        public int FeatureDim { get { return data == null ? 0 : data.featureDim; } }
        public int TargetDim { get { return data == null ? 0 : data.targetDim; } }

        public virtual bool Learn(RawData d)
        {
            if (d == null || d.Count == 0) throw new ArgumentException("The prior has no rows to learn from");
            data = d;
            return true;
        }

        public abstract void Query(float[] features);

        /// <summary>Writes up to n target rows; returns how many.</summary>
        public abstract int Sample(int n, float[] output);

        /// <summary>Ridge-regularized least squares of the targets on [1, x] with sample weights: one column of coefficients per target.</summary>
        protected static Matrix<double> Regress(IList<double[]> x, IList<float[]> y, IList<double> w, double regularization)
        {
            int n = x.Count, d = x[0].Length + 1, t = y[0].Length;
            Matrix<double> a = Matrix<double>.Build.Dense(n, d), b = Matrix<double>.Build.Dense(n, t);
            for (int i = 0; i < n; i++)
            {
                double sw = Math.Sqrt(w[i]);
                a[i, 0] = sw;
                for (int j = 1; j < d; j++) a[i, j] = sw * x[i][j - 1];
                for (int j = 0; j < t; j++) b[i, j] = sw * y[i][j];
            }
            Matrix<double> normal = a.TransposeThisAndMultiply(a);
            for (int j = 1; j < d; j++) normal[j, j] += regularization * Math.Max(1e-9, w.Sum());
            normal[0, 0] += 1e-9;
            return normal.Solve(a.TransposeThisAndMultiply(b));
        }

        protected static double[] Predict(Matrix<double> coefficients, double[] x)
        {
            double[] y = new double[coefficients.ColumnCount];
            for (int j = 0; j < y.Length; j++)
            {
                y[j] = coefficients[0, j];
                for (int i = 0; i < x.Length; i++) y[j] += coefficients[i + 1, j] * x[i];
            }
            return y;
        }

        protected static double SquaredDistance(double[] a, double[] b)
        {
            double s = 0;
            for (int i = 0; i < a.Length; i++) s += (a[i] - b[i]) * (a[i] - b[i]);
            return s;
        }

        protected void Write(float[] output, int row, double[] mean, double[] std)
        {
            for (int j = 0; j < mean.Length; j++) output[row * mean.Length + j] = (float)(mean[j] + (std == null ? 0 : std[j] * rng.Gaussian()));
        }

        /// <summary>One draw of the guess part from the product of the prior's Gaussian (after the fitness entry) and the proposal's.</summary>
        protected void ProductSample(double[] mean, double[] variance, float[] proposalMean, float[] proposalStd, float[] output)
        {
            for (int j = 0; j < output.Length; j++)
            {
                double pv = Math.Max(1e-12, variance[j + 1]), qv = Math.Max(1e-12, (double)proposalStd[j] * proposalStd[j]);
                double v = 1 / (1 / pv + 1 / qv);
                double m = v * (mean[j + 1] / pv + proposalMean[j] / qv);
                output[j] = (float)(m + Math.Sqrt(v) * rng.Gaussian());
            }
        }
    }

    /// <summary>Nearest neighbours: the targets of the stored rows whose features are nearest the query.</summary>
    internal sealed class FlannPrior : Prior
    {
        FlannIndex index;
        float[] query;

        public override bool Learn(RawData d)
        {
            base.Learn(d);
            if (index != null) index.Dispose();
            index = new FlannIndex(d.featureDim);
            foreach (float[] f in d.features) index.Add(f);
            return true;
        }

        public override void Query(float[] features) { query = features; }

        public override int Sample(int n, float[] output)
        {
            int k = Math.Min(n, data.Count);
            if (k <= 0 || query == null) return 0;
            int[] found = new int[k];
            float[] distances = new float[k];
            index.Knn(query, 1, k, found, distances);
            for (int i = 0; i < k; i++) Array.Copy(data.targets[found[i]], 0, output, i * data.targetDim, data.targetDim);
            return k;
        }
    }

    /// <summary>
    /// Locally weighted regression: the resultsBufferSize rows nearest the query (features reduced
    /// by PCA to posePCADimensions), weighted exp(-kernelWidth * squared distance), give a linear
    /// model of the targets; samples are drawn from its prediction and residual spread.
    /// </summary>
    internal sealed class LwrPrior : Prior
    {
        readonly float kernelWidth, regularization;
        readonly bool diagonal;
        readonly int bufferSize, pcaDimensions;
        Pca pca;
        FlannIndex index;
        double[][] reduced;
        double[] mean, variance;
        Matrix<double> covarianceRoot;
        public float minWeight, maxWeight;

        public LwrPrior(float kernelWidth, bool diagonalCovariance, float regularization, int resultsBufferSize, int posePCADimensions)
        {
            this.kernelWidth = kernelWidth;
            diagonal = diagonalCovariance;
            this.regularization = regularization;
            bufferSize = Math.Max(1, resultsBufferSize);
            pcaDimensions = Math.Max(1, posePCADimensions);
        }

        public override bool Learn(RawData d)
        {
            base.Learn(d);
            pca = Pca.Fit(d.features.Select(f => f.Select(v => (double)v).ToArray()).ToList(), Math.Min(pcaDimensions, d.featureDim));
            reduced = d.features.Select(f => pca.ToReduced(f.Select(v => (double)v).ToArray())).ToArray();
            if (index != null) index.Dispose();
            index = new FlannIndex(pca.Reduced);
            foreach (double[] z in reduced) index.Add(z.Select(v => (float)v).ToArray());
            return true;
        }

        public override void Query(float[] features)
        {
            double[] z = pca.ToReduced(features.Select(v => (double)v).ToArray());
            int k = Math.Min(bufferSize, data.Count);
            int[] found = new int[k];
            float[] sq = new float[k];
            index.Knn(z.Select(v => (float)v).ToArray(), 1, k, found, sq);
            double[] w = sq.Select(s => Math.Exp(-kernelWidth * s)).ToArray();
            minWeight = (float)w.Min();
            maxWeight = (float)w.Max();
            if (w.Sum() < 1e-12) w = sq.Select(s => s <= sq[0] ? 1.0 : 0.0).ToArray();
            List<double[]> x = found.Select(i => reduced[i].Select((v, j) => v - z[j]).ToArray()).ToList();
            List<float[]> y = found.Select(i => data.targets[i]).ToList();
            Matrix<double> coefficients = Regress(x, y, w, regularization);
            mean = Predict(coefficients, new double[z.Length]);
            int t = data.targetDim;
            Matrix<double> cov = Matrix<double>.Build.Dense(t, t);
            double total = w.Sum();
            for (int i = 0; i < k; i++)
            {
                double[] p = Predict(coefficients, x[i]);
                for (int a = 0; a < t; a++)
                    for (int b = 0; b < t; b++)
                        if (!diagonal || a == b) cov[a, b] += w[i] * (y[i][a] - p[a]) * (y[i][b] - p[b]) / total;
            }
            variance = Enumerable.Range(0, t).Select(a => cov[a, a]).ToArray();
            covarianceRoot = diagonal ? null : (cov + Matrix<double>.Build.DenseIdentity(t) * 1e-6).Cholesky().Factor;
        }

        public override int Sample(int n, float[] output)
        {
            if (mean == null) return 0;
            for (int r = 0; r < n; r++)
            {
                if (covarianceRoot == null)
                {
                    Write(output, r, mean, variance.Select(Math.Sqrt).ToArray());
                    continue;
                }
                Vector<double> e = covarianceRoot * Vector<double>.Build.Dense(mean.Length, i => rng.Gaussian());
                Write(output, r, mean.Select((m, i) => m + e[i]).ToArray(), null);
            }
            return n;
        }

        public void SampleFromProduct(float[] proposalMean, float[] proposalStd, float[] output)
        {
            ProductSample(mean, variance, proposalMean, proposalStd, output);
        }
    }

    /// <summary>
    /// Mixture of regressors: the rows are clustered (k-means on their PCA-reduced features); each
    /// cluster has a feature Gaussian, a weight, and a linear regressor (or mean) of the targets.
    /// A query weighs the clusters by their likelihood; samples come from the most probable one, or
    /// from clusters drawn by probability with exactSampling.
    /// </summary>
    internal class MorPrior : Prior
    {
        protected sealed class Cluster
        {
            public double[] centre, variance;
            public double weight;
            public Matrix<double> regressor;
            public double[] residualVariance;
        }

        readonly int pcaDimensions, clusterCount, iterations;
        readonly float regularization, minEigenValue;
        readonly bool regressors, exactSampling;
        protected Pca pca;
        protected List<Cluster> clusters;
        double[] queryReduced, probabilities;
        int[] ranking;
        public int mostProbable;
        public double maxLogLikelihood;

        public MorPrior(int posePCADimensions, int clusters, float regularization, float minEigenValue, int iterations, bool regressors, bool exactSampling)
        {
            pcaDimensions = Math.Max(1, posePCADimensions);
            clusterCount = Math.Max(1, clusters);
            this.regularization = regularization;
            this.minEigenValue = minEigenValue;
            this.iterations = Math.Max(1, iterations);
            this.regressors = regressors;
            this.exactSampling = exactSampling;
        }

        public override bool Learn(RawData d)
        {
            base.Learn(d);
            pca = Pca.Fit(d.features.Select(f => f.Select(v => (double)v).ToArray()).ToList(), Math.Min(pcaDimensions, d.featureDim));
            double[][] z = d.features.Select(f => pca.ToReduced(f.Select(v => (double)v).ToArray())).ToArray();
            int k = Math.Min(clusterCount, z.Length);
            List<double[]> centres = Enumerable.Range(0, z.Length).OrderBy(i => rng.Uniform()).Take(k).Select(i => (double[])z[i].Clone()).ToList();
            int[] assignment = new int[z.Length];
            for (int it = 0; it < Math.Max(3, iterations); it++)
            {
                for (int i = 0; i < z.Length; i++)
                    assignment[i] = Enumerable.Range(0, k).OrderBy(c => SquaredDistance(z[i], centres[c])).First();
                for (int c = 0; c < k; c++)
                {
                    double[][] members = z.Where((v, i) => assignment[i] == c).ToArray();
                    if (members.Length > 0) centres[c] = Enumerable.Range(0, z[0].Length).Select(j => members.Average(m => m[j])).ToArray();
                }
            }
            clusters = new List<Cluster>();
            for (int c = 0; c < k; c++)
            {
                int[] members = Enumerable.Range(0, z.Length).Where(i => assignment[i] == c).ToArray();
                if (members.Length == 0) continue;
                Cluster cl = new Cluster { centre = centres[c], weight = (double)members.Length / z.Length };
                cl.variance = Enumerable.Range(0, centres[c].Length).Select(j => Math.Max(minEigenValue, members.Average(i => (z[i][j] - centres[c][j]) * (z[i][j] - centres[c][j])))).ToArray();
                List<double[]> x = members.Select(i => regressors ? z[i].Select((v, j) => v - centres[c][j]).ToArray() : new double[0]).ToList();
                List<float[]> y = members.Select(i => d.targets[i]).ToList();
                cl.regressor = Regress(x, y, members.Select(i => 1.0).ToList(), regularization);
                cl.residualVariance = Enumerable.Range(0, d.targetDim).Select(j => members.Select((i, n) => { double e = y[n][j] - Predict(cl.regressor, x[n])[j]; return e * e; }).Average() + 1e-9).ToArray();
                clusters.Add(cl);
            }
            return true;
        }

        public override void Query(float[] features)
        {
            queryReduced = pca.ToReduced(features.Select(v => (double)v).ToArray());
            double[] logLikelihood = clusters.Select(c => Math.Log(c.weight) - 0.5 * c.centre.Select((m, j) => (queryReduced[j] - m) * (queryReduced[j] - m) / c.variance[j] + Math.Log(2 * Math.PI * c.variance[j])).Sum()).ToArray();
            maxLogLikelihood = logLikelihood.Max();
            double[] p = logLikelihood.Select(l => Math.Exp(l - maxLogLikelihood)).ToArray();
            double sum = p.Sum();
            probabilities = p.Select(v => v / sum).ToArray();
            ranking = Enumerable.Range(0, clusters.Count).OrderByDescending(i => probabilities[i]).ToArray();
            mostProbable = ranking[0];
        }

        public float ProbabilityOfTop(int index) { return probabilities == null || index >= ranking.Length ? 0 : (float)probabilities[ranking[index]]; }

        double[] MeanOf(int c)
        {
            double[] x = regressors ? queryReduced.Select((v, j) => v - clusters[c].centre[j]).ToArray() : new double[0];
            return Predict(clusters[c].regressor, x);
        }

        int DrawCluster()
        {
            if (!exactSampling) return mostProbable;
            double r = rng.Uniform();
            for (int i = 0; i < probabilities.Length; i++)
            {
                r -= probabilities[i];
                if (r <= 0) return i;
            }
            return mostProbable;
        }

        public override int Sample(int n, float[] output)
        {
            if (probabilities == null) return 0;
            for (int r = 0; r < n; r++)
            {
                int c = DrawCluster();
                Write(output, r, MeanOf(c), clusters[c].residualVariance.Select(Math.Sqrt).ToArray());
            }
            return n;
        }

        public int BestEstimate(float[] output)
        {
            if (probabilities == null) return 0;
            Write(output, 0, MeanOf(mostProbable), null);
            return 1;
        }

        public void SampleFromProduct(float[] proposalMean, float[] proposalStd, float[] output)
        {
            ProductSample(MeanOf(mostProbable), clusters[mostProbable].residualVariance, proposalMean, proposalStd, output);
        }
    }

    /// <summary>
    /// The mixture of regressors, factorized over the keyframe segments of a guess: it also learns
    /// how one segment follows the previous one (a linear model over every consecutive pair of
    /// segments of the stored guesses) to predict the next segment.
    /// </summary>
    internal sealed class MorFactorizedPrior : MorPrior
    {
        int segmentLength;
        Matrix<double> nextSegment;
        readonly float segmentRegularization;

        public MorFactorizedPrior(int posePCADimensions, int clusters, float regularization, float minEigenValue, int iterations, bool regressors)
            : base(posePCADimensions, clusters, regularization, minEigenValue, iterations, regressors, false)
        {
            segmentRegularization = Math.Max(1e-6f, regularization);
        }

        public override bool Learn(RawData d)
        {
            base.Learn(d);
            segmentLength = SegmentLength(d);
            nextSegment = null;
            if (segmentLength == 0) return true;
            int segments = (d.targetDim - 1) / segmentLength;
            List<double[]> x = new List<double[]>();
            List<float[]> y = new List<float[]>();
            foreach (float[] t in d.targets)
                for (int s = 0; s + 1 < segments; s++)
                {
                    x.Add(t.Skip(1 + s * segmentLength).Take(segmentLength).Select(v => (double)v).ToArray());
                    y.Add(t.Skip(1 + (s + 1) * segmentLength).Take(segmentLength).ToArray());
                }
            if (x.Count > 0) nextSegment = Regress(x, y, x.Select(v => 1.0).ToList(), segmentRegularization);
            return true;
        }

        /// <summary>
        /// The length of a keyframe segment of the guesses. A guess is keyframes of the character's
        /// motor angles, four force limits and a duration, and the features hold the motor angles, a
        /// distance per bone and ten more values: the segment count that fits both, with every
        /// segment ending in a duration (0..10 s), gives the length; 0 when none fits.
        /// </summary>
        static int SegmentLength(RawData d)
        {
            int guessDim = d.targetDim - 1;
            for (int segments = guessDim / 2; segments >= 2; segments--)
            {
                if (guessDim % segments != 0) continue;
                int length = guessDim / segments, poseParams = length - 5, bones = d.featureDim - poseParams - 10;
                if (poseParams < 1 || bones < 1 || bones > poseParams) continue;
                bool durations = d.targets.All(t => Enumerable.Range(1, segments).All(s => t[s * length] >= 0 && t[s * length] <= 10));
                if (durations) return length;
            }
            return 0;
        }

        public void EstimateNextSegment(float[] previous, float[] next)
        {
            if (nextSegment == null || previous.Length < segmentLength)
            {
                Array.Copy(previous, next, Math.Min(previous.Length, next.Length));
                return;
            }
            double[] p = Predict(nextSegment, previous.Take(segmentLength).Select(v => (double)v).ToArray());
            for (int i = 0; i < segmentLength && i < next.Length; i++) next[i] = (float)p[i];
        }

        public int SegmentValues { get { return segmentLength; } }
    }
}
