// Part of the replacement of the native machine-learning plug-in: a small working version of the
// self-organising map behind SamplingSpaceSOM, written from its proxy and LearnedGuesses. The map
// is a grid (sheet, cylinder, torus or hexagonal sheet) of nodes in the space of the stored
// guesses, reduced by PCA to posePCADimensions; a point of the grid (fractional row and column)
// gives a full guess. A query with features finds the stored rows nearest to it, and sample gives
// the grid points of their guesses.
using System;
using System.IO;
using System.Linq;

namespace UnityOdePlugin
{
    internal sealed class Som
    {
        const int Sheet = 0, Cylindrical = 1, Toroidal = 2, Hexagonal = 3;

        readonly int pcaDimensions, gridType, rows, cols, iterations;
        readonly float kernelWidth, t1, t2;
        Pca pca;
        double[][] nodes;
        double[][] reducedGuesses;
        int[] bestNode;
        RawData data;
        float[] query;
        int epoch;
        readonly Rng rng = new Rng();

        public Som(int posePCADimensions, int gridType, int rows, int cols, int iterations, float basicKernelWidth, float t1, float t2)
        {
            pcaDimensions = Math.Max(1, posePCADimensions);
            this.gridType = gridType;
            this.rows = Math.Max(1, rows);
            this.cols = Math.Max(1, cols);
            this.iterations = Math.Max(1, iterations);
            kernelWidth = basicKernelWidth;
            this.t1 = Math.Max(1e-3f, t1);
            this.t2 = Math.Max(1e-3f, t2);
        }

        /// <summary>The map spread over the guesses' two main directions, not trained yet.</summary>
        public void InitOnly(RawData d)
        {
            if (d == null || d.Count == 0) throw new ArgumentException("The map has no rows to learn from");
            data = d;
            double[][] guesses = d.targets.Select(t => t.Skip(1).Select(v => (double)v).ToArray()).ToArray();
            pca = Pca.Fit(guesses, Math.Min(pcaDimensions, guesses[0].Length));
            reducedGuesses = guesses.Select(g => pca.ToReduced(g)).ToArray();
            int dim = pca.Reduced;
            double[] spread = Enumerable.Range(0, dim).Select(j => Math.Sqrt(reducedGuesses.Average(z => z[j] * z[j]))).ToArray();
            nodes = new double[rows * cols][];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    double[] n = new double[dim];
                    if (dim > 0) n[0] = spread[0] * (2.0 * r / Math.Max(1, rows - 1) - 1);
                    if (dim > 1) n[1] = spread[1] * (2.0 * c / Math.Max(1, cols - 1) - 1);
                    nodes[r * cols + c] = n;
                }
            epoch = 0;
            AssignBestNodes();
        }

        public bool Learn(RawData d)
        {
            InitOnly(d);
            for (int i = 0; i < iterations; i++) FullIteration(1);
            return true;
        }

        double[] GridPoint(int node)
        {
            int r = node / cols, c = node % cols;
            return gridType == Hexagonal ? new[] { r * Math.Sqrt(0.75), c + 0.5 * (r % 2) } : new double[] { r, c };
        }

        double GridDistanceSquared(int a, int b)
        {
            double[] p = GridPoint(a), q = GridPoint(b);
            double dr = Math.Abs(p[0] - q[0]), dc = Math.Abs(p[1] - q[1]);
            if (gridType == Cylindrical || gridType == Toroidal) dc = Math.Min(dc, cols - dc);
            if (gridType == Toroidal) dr = Math.Min(dr, rows - dr);
            return dr * dr + dc * dc;
        }

        int Nearest(double[] z)
        {
            int best = 0;
            double bestDistance = double.MaxValue;
            for (int n = 0; n < nodes.Length; n++)
            {
                double d = 0;
                for (int j = 0; j < z.Length; j++) d += (z[j] - nodes[n][j]) * (z[j] - nodes[n][j]);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = n;
                }
            }
            return best;
        }

        void AssignBestNodes()
        {
            bestNode = reducedGuesses.Select(Nearest).ToArray();
        }

        /// <summary>
        /// One pass over the guesses in random order: each pulls its best node and the grid
        /// neighbours toward it. The neighbourhood (kernelWidth percent of the grid) shrinks with
        /// time constant t1 and the learning rate with t2; ratio scales the pull.
        /// </summary>
        public void FullIteration(float ratio)
        {
            double sigma = Math.Max(0.5, kernelWidth / 100.0 * Math.Max(rows, cols) * Math.Exp(-epoch / t1));
            double rate = 0.5 * Math.Exp(-epoch / t2) * Math.Max(0, Math.Min(1, ratio));
            foreach (int i in Enumerable.Range(0, reducedGuesses.Length).OrderBy(i => rng.Uniform()))
            {
                double[] z = reducedGuesses[i];
                int winner = Nearest(z);
                for (int n = 0; n < nodes.Length; n++)
                {
                    double h = rate * Math.Exp(-0.5 * GridDistanceSquared(winner, n) / (sigma * sigma));
                    if (h < 1e-6) continue;
                    for (int j = 0; j < z.Length; j++) nodes[n][j] += h * (z[j] - nodes[n][j]);
                }
            }
            epoch++;
            AssignBestNodes();
        }

        /// <summary>The full guess at a fractional grid point, bilinearly between the four nodes around it.</summary>
        public float[] Sample(float row, float col)
        {
            double r = Math.Max(0, Math.Min(rows - 1, row)), c = Math.Max(0, Math.Min(cols - 1, col));
            int r0 = (int)Math.Floor(r), c0 = (int)Math.Floor(c);
            int r1 = Math.Min(rows - 1, r0 + 1), c1 = Math.Min(cols - 1, c0 + 1);
            double fr = r - r0, fc = c - c0;
            double[] z = new double[pca.Reduced];
            for (int j = 0; j < z.Length; j++)
                z[j] = (1 - fr) * ((1 - fc) * nodes[r0 * cols + c0][j] + fc * nodes[r0 * cols + c1][j]) + fr * ((1 - fc) * nodes[r1 * cols + c0][j] + fc * nodes[r1 * cols + c1][j]);
            return pca.ToFull(z).Select(v => (float)v).ToArray();
        }

        public int FeatureDim { get { return data == null ? 0 : data.featureDim; } }

        /// <summary>The mean distance from a node to its grid neighbours.</summary>
        public float UMatrix(int row, int col)
        {
            int node = row * cols + col;
            double sum = 0;
            int n = 0;
            for (int other = 0; other < nodes.Length; other++)
            {
                if (other == node || GridDistanceSquared(node, other) > 1.01) continue;
                sum += Math.Sqrt(nodes[node].Select((v, j) => (v - nodes[other][j]) * (v - nodes[other][j])).Sum());
                n++;
            }
            return n == 0 ? 0 : (float)(sum / n);
        }

        public void Query(float[] features) { query = features; }

        /// <summary>The grid points (row, column) of the guesses of the stored rows nearest the query.</summary>
        public int SampleGridPoints(int n, float[] output)
        {
            if (query == null || data == null) return 0;
            int[] order = Enumerable.Range(0, data.Count).OrderBy(i => data.features[i].Select((v, j) => (v - query[j]) * (v - query[j])).Sum()).Take(n).ToArray();
            for (int i = 0; i < order.Length; i++)
            {
                output[2 * i] = bestNode[order[i]] / cols;
                output[2 * i + 1] = bestNode[order[i]] % cols;
            }
            return order.Length;
        }

        public void Save(string filename)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(filename)))
            {
                w.Write("SamplingSpaceSOM");
                w.Write(rows);
                w.Write(cols);
                w.Write(pca.Full);
                w.Write(pca.Reduced);
                foreach (double v in pca.mean) w.Write(v);
                for (int i = 0; i < pca.Full; i++)
                    for (int j = 0; j < pca.Reduced; j++) w.Write(pca.basis[i, j]);
                foreach (double[] node in nodes)
                    foreach (double v in node) w.Write(v);
            }
        }

        public bool Load(string filename)
        {
            if (!File.Exists(filename)) return false;
            using (BinaryReader r = new BinaryReader(File.OpenRead(filename)))
            {
                if (r.ReadString() != "SamplingSpaceSOM" || r.ReadInt32() != rows || r.ReadInt32() != cols) return false;
                int full = r.ReadInt32(), reduced = r.ReadInt32();
                pca = new Pca { mean = new double[full], basis = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(full, reduced) };
                for (int i = 0; i < full; i++) pca.mean[i] = r.ReadDouble();
                for (int i = 0; i < full; i++)
                    for (int j = 0; j < reduced; j++) pca.basis[i, j] = r.ReadDouble();
                nodes = new double[rows * cols][];
                for (int n = 0; n < nodes.Length; n++)
                {
                    nodes[n] = new double[reduced];
                    for (int j = 0; j < reduced; j++) nodes[n][j] = r.ReadDouble();
                }
            }
            return true;
        }
    }
}
