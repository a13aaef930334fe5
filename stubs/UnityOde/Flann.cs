// Part of the replacement of the native machine-learning plug-in: nearest neighbours hand on to
// Debian's FLANN (package libflann1.9, libflann.so.1.9) through its C API. The index keeps a
// pointer to its data set, so the rows live in native memory owned here; distances are squared L2.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityOdePlugin
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct FLANNParameters
    {
        public int algorithm;
        public int checks;
        public float eps;
        public int sorted;
        public int max_neighbors;
        public int cores;
        public int trees;
        public int leaf_max_size;
        public int branching;
        public int iterations;
        public int centers_init;
        public float cb_index;
        public float target_precision;
        public float build_weight;
        public float memory_weight;
        public float sample_fraction;
        public uint table_number_;
        public uint key_size_;
        public uint multi_probe_level_;
        public int log_level;
        public long random_seed;
    }

    internal static class FlannNative
    {
        const string Lib = "libflann.so.1.9";

        [DllImport(Lib)] public static extern IntPtr flann_build_index(IntPtr dataset, int rows, int cols, out float speedup, ref FLANNParameters parameters);
        [DllImport(Lib)] public static extern int flann_find_nearest_neighbors_index(IntPtr index, float[] testset, int trows, [Out] int[] indices, [Out] float[] dists, int nn, ref FLANNParameters parameters);
        [DllImport(Lib)] public static extern int flann_free_index(IntPtr index, ref FLANNParameters parameters);
    }

    /// <summary>Rows of fixed length and an exact FLANN index over them, rebuilt when the rows change.</summary>
    internal sealed class FlannIndex : IDisposable
    {
        public readonly int dim;
        readonly List<float[]> rows = new List<float[]>();
        IntPtr index, data;
        FLANNParameters parameters;

        public FlannIndex(int dim)
        {
            this.dim = dim;
            parameters = new FLANNParameters
            {
                algorithm = 4, // FLANN_INDEX_KDTREE_SINGLE
                checks = -1,   // unlimited: exact search
                sorted = 1,
                max_neighbors = -1,
                cores = 1,
                trees = 1,
                leaf_max_size = 10,
                branching = 32,
                iterations = 5,
                cb_index = 0.2f,
                target_precision = 0.9f,
                build_weight = 0.01f,
                sample_fraction = 0.1f,
                log_level = 0,
                random_seed = 1,
            };
        }

        public int Count { get { return rows.Count; } }
        public float[] Row(int i) { return rows[i]; }

        public void Add(float[] row)
        {
            rows.Add(row);
            Invalidate();
        }

        public void Set(int i, float[] row)
        {
            rows[i] = row;
            Invalidate();
        }

        void Invalidate()
        {
            if (index != IntPtr.Zero) FlannNative.flann_free_index(index, ref parameters);
            if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);
            index = data = IntPtr.Zero;
        }

        void Build()
        {
            data = Marshal.AllocHGlobal(Math.Max(1, rows.Count * dim) * sizeof(float));
            for (int i = 0; i < rows.Count; i++) Marshal.Copy(rows[i], 0, data + i * dim * sizeof(float), dim);
            float speedup;
            index = FlannNative.flann_build_index(data, rows.Count, dim, out speedup, ref parameters);
        }

        /// <summary>The k nearest rows of each query (row-major, queries x dim): their indices and squared distances, nearest first.</summary>
        public void Knn(float[] queries, int nQueries, int k, int[] indices, float[] squaredDistances)
        {
            if (rows.Count == 0 || k <= 0) return;
            if (index == IntPtr.Zero) Build();
            FlannNative.flann_find_nearest_neighbors_index(index, queries, nQueries, indices, squaredDistances, k, ref parameters);
        }

        public void Dispose()
        {
            Invalidate();
        }
    }
}
