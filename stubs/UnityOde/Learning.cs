// Part of the replacement of the native machine-learning plug-in: the nearest-neighbour database
// behind MachineLearningFLANN (features -> samples), the pose database behind
// PoseProbabilityFLANN, the store of training rows behind LearnedRawData, and PCA (on
// MathNet.Numerics) for the dimension reductions and the priors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace UnityOdePlugin
{
    /// <summary>Principal component analysis of row vectors.</summary>
    internal sealed class Pca
    {
        public double[] mean;
        public Matrix<double> basis; // full x reduced, orthonormal columns
        public double[] eigenvalues;

        public int Full { get { return mean.Length; } }
        public int Reduced { get { return basis.ColumnCount; } }

        /// <summary>The nReduced leading components of the rows (nReduced below 1 keeps every component with variance).</summary>
        public static Pca Fit(IList<double[]> rows, int nReduced)
        {
            int d = rows[0].Length, n = rows.Count;
            Pca p = new Pca();
            p.mean = new double[d];
            foreach (double[] r in rows)
                for (int j = 0; j < d; j++) p.mean[j] += r[j] / n;
            Matrix<double> centred = Matrix<double>.Build.Dense(n, d, (i, j) => rows[i][j] - p.mean[j]);
            Matrix<double> covariance = centred.TransposeThisAndMultiply(centred) / Math.Max(1, n - 1);
            var evd = covariance.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric);
            int[] order = Enumerable.Range(0, d).OrderByDescending(i => evd.EigenValues[i].Real).ToArray();
            p.eigenvalues = order.Select(i => Math.Max(0, evd.EigenValues[i].Real)).ToArray();
            if (nReduced < 1) nReduced = Math.Max(1, p.eigenvalues.Count(v => v > 1e-9 * Math.Max(1e-300, p.eigenvalues[0])));
            nReduced = Math.Min(nReduced, d);
            p.basis = Matrix<double>.Build.Dense(d, nReduced, (i, j) => evd.EigenVectors[i, order[j]]);
            return p;
        }

        /// <summary>How many components keep that share of the variance.</summary>
        public int ComponentsFor(double retainedVariance)
        {
            double total = eigenvalues.Sum(), sum = 0;
            for (int i = 0; i < eigenvalues.Length; i++)
            {
                sum += eigenvalues[i];
                if (total <= 0 || sum >= retainedVariance * total) return i + 1;
            }
            return eigenvalues.Length;
        }

        public double[] ToReduced(double[] x, bool displacement = false)
        {
            double[] z = new double[Reduced];
            for (int j = 0; j < Reduced; j++)
                for (int i = 0; i < Full; i++) z[j] += basis[i, j] * (x[i] - (displacement ? 0 : mean[i]));
            return z;
        }

        public double[] ToFull(double[] z, bool displacement = false)
        {
            double[] x = displacement ? new double[Full] : (double[])mean.Clone();
            for (int i = 0; i < Full; i++)
                for (int j = 0; j < Reduced; j++) x[i] += basis[i, j] * z[j];
            return x;
        }
    }

    /// <summary>The kNN database behind MachineLearningFLANN: feature rows index sample (payload) rows.</summary>
    internal sealed class FlannDatabase : IDisposable
    {
        public int featureDim, dataDim;
        public FlannIndex index;
        public readonly List<float[]> data = new List<float[]>();
        public bool normalization;
        double[] scale;

        float[] Normalized(float[] f)
        {
            if (!normalization || scale == null) return f;
            return f.Select((v, i) => (float)(v * scale[i])).ToArray();
        }

        void Reindex()
        {
            List<float[]> raw = Enumerable.Range(0, index.Count).Select(i => index.Row(i)).ToList();
            if (normalization && raw.Count > 1)
            {
                scale = Enumerable.Range(0, featureDim).Select(j =>
                {
                    double m = raw.Average(r => (double)r[j]);
                    double sd = Math.Sqrt(raw.Average(r => (r[j] - m) * (r[j] - m)));
                    return sd > 1e-9 ? 1 / sd : 1.0;
                }).ToArray();
            }
            else scale = null;
        }

        public void Learn(int nSamples, int sampleDim, float[] samples, int featDim, float[] features, int[] indices)
        {
            if (index == null || featDim != featureDim || sampleDim != dataDim)
            {
                if (index != null) index.Dispose();
                featureDim = featDim;
                dataDim = sampleDim;
                index = new FlannIndex(featDim);
                data.Clear();
            }
            for (int i = 0; i < nSamples; i++)
            {
                float[] f = new float[featDim], s = new float[sampleDim];
                Array.Copy(features, i * featDim, f, 0, featDim);
                Array.Copy(samples, i * sampleDim, s, 0, sampleDim);
                if (indices != null && indices[i] >= 0 && indices[i] < data.Count)
                {
                    index.Set(indices[i], f);
                    data[indices[i]] = s;
                }
                else
                {
                    index.Add(f);
                    data.Add(s);
                }
            }
        }

        /// <summary>Row of each query's k nearest entries: their samples (payload) and indices, nearest first.</summary>
        public bool Knn(int k, int nQueries, float[] queries, float[] outData, int[] outIndices)
        {
            if (index == null || index.Count == 0) return false;
            if (normalization) Reindex();
            int kk = Math.Min(k, index.Count);
            FlannIndex search = index;
            if (normalization && scale != null)
            {
                search = new FlannIndex(featureDim);
                for (int i = 0; i < index.Count; i++) search.Add(Normalized(index.Row(i)));
                queries = Enumerable.Range(0, nQueries).SelectMany(q => Normalized(queries.Skip(q * featureDim).Take(featureDim).ToArray())).ToArray();
            }
            int[] found = new int[nQueries * kk];
            float[] distances = new float[nQueries * kk];
            search.Knn(queries, nQueries, kk, found, distances);
            if (search != index) search.Dispose();
            for (int q = 0; q < nQueries; q++)
                for (int j = 0; j < k; j++)
                {
                    int src = found[q * kk + Math.Min(j, kk - 1)];
                    if (outIndices != null) outIndices[q * k + j] = src;
                    if (outData != null && src >= 0) Array.Copy(data[src], 0, outData, (q * k + j) * dataDim, dataDim);
                }
            return true;
        }

        public bool Save(string name)
        {
            try
            {
                using (BinaryWriter w = new BinaryWriter(File.Create(name)))
                {
                    w.Write("MachineLearningFLANN");
                    w.Write(featureDim);
                    w.Write(dataDim);
                    w.Write(data.Count);
                    for (int i = 0; i < data.Count; i++)
                    {
                        foreach (float v in index.Row(i)) w.Write(v);
                        foreach (float v in data[i]) w.Write(v);
                    }
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public bool Load(string name)
        {
            if (!File.Exists(name)) return false;
            using (BinaryReader r = new BinaryReader(File.OpenRead(name)))
            {
                if (r.ReadString() != "MachineLearningFLANN") return false;
                int fd = r.ReadInt32(), dd = r.ReadInt32(), n = r.ReadInt32();
                if (index != null) index.Dispose();
                featureDim = fd;
                dataDim = dd;
                index = new FlannIndex(fd);
                data.Clear();
                for (int i = 0; i < n; i++)
                {
                    float[] f = new float[fd], s = new float[dd];
                    for (int j = 0; j < fd; j++) f[j] = r.ReadSingle();
                    for (int j = 0; j < dd; j++) s[j] = r.ReadSingle();
                    index.Add(f);
                    data.Add(s);
                }
            }
            return true;
        }

        public void Dispose()
        {
            if (index != null) index.Dispose();
        }
    }

    /// <summary>The rows a learner was given: features, and targets [fitness, guess...].</summary>
    internal sealed class RawData
    {
        public int featureDim, targetDim;
        public readonly List<float[]> features = new List<float[]>();
        public readonly List<float[]> targets = new List<float[]>();
        public readonly List<string> files = new List<string>();

        public int Count { get { return features.Count; } }

        public void Learn(int amount, int fd, float[] f, int td, float[] t)
        {
            if (Count > 0 && (fd != featureDim || td != targetDim)) throw new ArgumentException("LearnedRawData: rows of another size than the stored ones");
            featureDim = fd;
            targetDim = td;
            for (int i = 0; i < amount; i++)
            {
                features.Add(f.Skip(i * fd).Take(fd).ToArray());
                targets.Add(t.Skip(i * td).Take(td).ToArray());
            }
        }

        public bool Save(string name)
        {
            try
            {
                using (BinaryWriter w = new BinaryWriter(File.Create(name)))
                {
                    w.Write("LearnedRawData");
                    w.Write(featureDim);
                    w.Write(targetDim);
                    w.Write(Count);
                    for (int i = 0; i < Count; i++)
                    {
                        foreach (float v in features[i]) w.Write(v);
                        foreach (float v in targets[i]) w.Write(v);
                    }
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>Adds the rows of a saved file to the stored ones.</summary>
        public bool Load(string name)
        {
            if (!File.Exists(name)) return false;
            using (BinaryReader r = new BinaryReader(File.OpenRead(name)))
            {
                if (r.ReadString() != "LearnedRawData") return false;
                int fd = r.ReadInt32(), td = r.ReadInt32(), n = r.ReadInt32();
                if (Count > 0 && (fd != featureDim || td != targetDim)) return false;
                featureDim = fd;
                targetDim = td;
                for (int i = 0; i < n; i++)
                {
                    float[] f = new float[fd], t = new float[td];
                    for (int j = 0; j < fd; j++) f[j] = r.ReadSingle();
                    for (int j = 0; j < td; j++) t[j] = r.ReadSingle();
                    features.Add(f);
                    targets.Add(t);
                }
            }
            files.Add(name);
            return true;
        }
    }
}
