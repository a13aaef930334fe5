/*
 * Buffers pose training data and pushes it into a MachineLearning database. Each AddTrainingSample
 * call stores a sample and a feature vector at the same list position. The sample holds the input
 * values with the fitness appended as the last value. Learn appends as many rows as fit under a
 * 100000-entry limit. For each remaining row it uses FindKNN to find the nearest stored sample,
 * and overwrites that entry only when the new row's fitness is higher. The nested list types pack
 * their rows into row-major pinned arrays for the native calls, and FindKNN turns the flat results
 * back into Sample views.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;    //for Marshal

namespace MachineLearningWrapper
{
    /// <summary>
    /// a generic container to couple input and output parameters together.
    /// </summary>
    class TrainingSet
    {
        /// <summary>
        /// Contains n-dimensional positional samples (+fitness value stored as last coordinate)
        /// </summary>
        public class Sample
        {
            /// <summary>
            /// Wraps the whole array, so its last element is read as the fitness and all earlier
            /// elements as input.
            /// </summary>
            public Sample(float[] sample) :
                this(sample, 0, sample.Length)
            { }

            /// <summary>
            /// Both segments view the caller's array without copying: the sample spans nSampleDim
            /// values from baseIdx, and the input view is the same span minus its last value.
            /// nSampleDim must be at least 1, or the input segment gets a negative count and the
            /// ArraySegment constructor throws.
            /// </summary>
            public Sample(float[] samples, int baseIdx, int nSampleDim)
            {
                m_sample = new ArraySegment<float>(samples, baseIdx, nSampleDim);
                m_input = new ArraySegment<float>(samples, baseIdx, nSampleDim - 1);
            }

            public int nSampleDim
            {
                get { return m_sample.Count; }
            }
            public int nInputDim
            {
                get { return m_input.Count; }
            }

            /// <summary>
            /// Database position of this sample; stays -1 unless FindKNN sets it from the neighbour
            /// index array.
            /// </summary>
            public int index
            {
                get { return m_index; }
                set { m_index = value; }
            }

            /// <summary>
            /// Reads the segment's last value, the fitness AddTrainingSample appended; for a
            /// 4-value sample at offset 8 this reads Array[11].
            /// </summary>
            public float fitness
            {
                get { return m_sample.Array[m_sample.Offset + m_sample.Count - 1]; }
            }

            /// <summary>
            /// Copies count values from the segment start, so a count of nInputDim leaves out the
            /// fitness column; the destination needs room for count values from offset.
            /// </summary>
            public void copyTo(ref float[] array, int offset, int count)
            {
                Array.Copy(m_sample.Array, m_sample.Offset, array, offset, count);
            }

            private ArraySegment<float> m_sample;
            private ArraySegment<float> m_input;
            private int m_index = -1;
        }

        /// <summary>
        /// Contains n-dimensional feature samples for similarity comparisons
        /// </summary>
        public class Feature
        {
            public Feature(float[] feature) :
                this(feature, 0, feature.Length)
            { }

            /// <summary>
            /// Views nFeatureDim values of features starting at baseIdx without copying them.
            /// </summary>
            public Feature(float[] features, int baseIdx, int nFeatureDim)
            {
                m_feature = new ArraySegment<float>(features, baseIdx, nFeatureDim);
            }

            public int nFeatureDim
            {
                get { return m_feature.Count; }
            }

            /// <summary>
            /// Always copies the full feature width; the caller supplies the offset of its row.
            /// </summary>
            public void copyTo(ref float[] array, int offset)
            {
                Array.Copy(m_feature.Array, m_feature.Offset, array, offset, m_feature.Count);
            }

            private ArraySegment<float> m_feature;
        }

        /// <summary>
        /// A list of Sample rows; the sized constructor only reserves nSampleDim * nSamples list
        /// slots.
        /// </summary>
        public class Samples : List<Sample>
        {
            public Samples() : base() { }

            public Samples(int nSampleDim, int nSamples) : base(nSampleDim * nSamples) { }

            /// <summary>
            /// Taken from the first element, so all rows are expected to share one width; -1 when
            /// the list is empty.
            /// </summary>
            public int nSampleDim
            {
                get
                {
                    if (Count > 0)
                        return this[0].nSampleDim;
                    return -1;
                }
            }

            public int nInputDim
            {
                get
                {
                    if (Count > 0)
                        return this[0].nInputDim;
                    return -1;
                }
            }

            public PinnedArray<float> ToPinnedArray()
            {
                return Samples.ToPinnedArray(this, Count, nSampleDim);
            }

            /// <summary>
            /// Packs each sample using only its first nDim values, e.g. nInputDim to drop the
            /// fitness column.
            /// </summary>
            public PinnedArray<float> ToPinnedArray(int nDim)
            {
                return Samples.ToPinnedArray(this, Count, nDim);
            }

            /// <summary>
            /// Lays rows out row-major: sample i occupies positions i*nSampleDim up to
            /// (i+1)*nSampleDim. The sequence must yield no more than nSamples items, each with at
            /// least nSampleDim values; fewer items leave the trailing rows unwritten.
            /// </summary>
            public static PinnedArray<float> ToPinnedArray(IEnumerable<Sample> samples, int nSamples, int nSampleDim)
            {
                PinnedArray<float> array = new PinnedArray<float>(nSamples * nSampleDim);
                int i = 0;
                foreach (Sample sample in samples)
                {
                    sample.copyTo(ref array.arr, i * nSampleDim, nSampleDim);
                    ++i;
                }
                return array;
            }
        }

        public class Features : List<Feature>
        {
            public Features() : base() { }

            public Features(int nFeatureDim, int nFeatures) : base(nFeatureDim * nFeatures) { }

            public int nFeatureDim
            {
                get
                {
                    if (Count > 0)
                        return this[0].nFeatureDim;
                    return -1;
                }
            }

            public PinnedArray<float> ToPinnedArray()
            {
                return Features.ToPinnedArray(this, Count, nFeatureDim);
            }

            /// <summary>
            /// Same row-major packing as Samples, with feature i starting at i*nFeatureDim. Each
            /// feature copies its full width, so rows only line up when every feature has exactly
            /// nFeatureDim values.
            /// </summary>
            public static PinnedArray<float> ToPinnedArray(IEnumerable<Feature> features, int nFeatures, int nFeatureDim)
            {
                PinnedArray<float> array = new PinnedArray<float>(nFeatures * nFeatureDim);
                int i = 0;
                foreach (Feature feature in features)
                {
                    feature.copyTo(ref array.arr, i * nFeatureDim);
                    ++i;
                }
                return array;
            }
        }

        public class Indices : List<int>
        {
            public Indices() : base() { }
            public Indices(int nIndices) : base(nIndices) { }

            public int nDim { get { return 1; } }

            public PinnedArray<int> ToPinnedArray()
            {
                return Indices.ToPinnedArray(this, Count);
            }

            /// <summary>
            /// The array length equals the number of items the sequence yields, not nIndices.
            /// </summary>
            public static PinnedArray<int> ToPinnedArray(IEnumerable<int> indices, int nIndices)
            {
                PinnedArray<int> array = new PinnedArray<int>(indices.ToArray());
                return array;
            }
        }

        public TrainingSet()
        {
        }

        /// <summary>
        /// Counts pending samples only, not entries already in the database.
        /// </summary>
        public int nCount { get { return m_samples.Count; } }

        /// <summary>
        /// Copies input into a new array one longer with the fitness at the end: a 3-value input
        /// gives a 4-value sample whose nInputDim is 3. The feature array is wrapped, not copied,
        /// so later writes by the caller show up here. Sample and feature go in at the same index,
        /// which Learn relies on to pair them.
        /// </summary>
        public void AddTrainingSample(ref float[] input, ref float[] feature, float fitness)
        {
            // Concatenate fitness to last element of array of input parameters,
            // because fitness is not actually used in matching
            float[] sample = new float[input.Length + 1];
            Array.Copy(input, sample, input.Length);
            sample[input.Length] = fitness;

            m_samples.Add(new Sample(sample));
            m_features.Add(new Feature(feature));
        }

        /// <summary>
        /// Clears the stored samples
        /// </summary>
        public void Forget()
        {
            // Drops pending samples and features; the database is not touched.
            m_samples.Clear();
            m_features.Clear();
        }

        /// <summary>
        /// Learn new samples.
        /// </summary>
        /// <param name="ml">learner/database</param>
        public void Learn(MachineLearning ml)
        {
            // Samples and features are paired by index; on a count mismatch nothing is learned and
            // the pending lists are kept.
            if (m_samples.Count != m_features.Count)
            {
                UnityEngine.Debug.LogError("Number of samples and features doesn't match!");
                return;
            }

            int nNewSamples = nCount;

            UnityEngine.Debug.Log("Training with " + nNewSamples + " poses");

            // Database size before this batch, used to work out how much of the batch still fits
            // under the limit.
            int oldNumProcessed = ml.getDatabaseSize();
            int MAX_DB_SIZE = 100000;

            if (nNewSamples > MAX_DB_SIZE)
            {
                UnityEngine.Debug.LogWarning("Trying to learn more samples than database supports. Something might break");
            }

            // Rows beyond the limit become replacement candidates. Example: 99990 stored and 30
            // pending gives clamp(20, 0, 30) = 20 to replace and 30 - 20 = 10 to append. With 500
            // stored, the overflow is negative, clamps to 0, and all 30 are appended.
            int nSamplesToReplace = UnityEngine.Mathf.Clamp(oldNumProcessed + nNewSamples - MAX_DB_SIZE, 0, nNewSamples);
            nNewSamples = UnityEngine.Mathf.Clamp(nNewSamples - nSamplesToReplace, 0, nNewSamples);

            UnityEngine.Debug.Log("New samples: " + nNewSamples + ", replacing: " + nSamplesToReplace);

            // The first nNewSamples pending rows are appended; no index array is passed here,
            // while the replacement call below passes the database indices to overwrite.
            if (nNewSamples > 0)
            {
                // Learn new items from simulation
                PinnedArray<float> newSamples = Samples.ToPinnedArray(m_samples.Take(nNewSamples), nNewSamples, m_samples.nSampleDim);
                PinnedArray<float> newFeatures = Features.ToPinnedArray(m_features.Take(nNewSamples), nNewSamples, m_features.nFeatureDim);

                bool result = ml.learn(nNewSamples, m_samples.nSampleDim, (SWIGTYPE_p_float)newSamples, nNewSamples, m_features.nFeatureDim, (SWIGTYPE_p_float)newFeatures, (SWIGTYPE_p_int)null);
                if (result)
                    UnityEngine.Debug.Log("Successfully learned " + nNewSamples + " new samples");
                else
                    UnityEngine.Debug.LogError("Failed to learn new samples. See flann.log for details.");
            }

            // The pending rows after the appended ones are matched against stored samples instead
            // of being appended.
            if (nSamplesToReplace > 0)
            {
                // Find k best matches for current database
                var replacementFeatures = m_features.Skip(nNewSamples).Take(nSamplesToReplace);
                // With k = 1 each leftover feature yields one neighbour, so neighbour i belongs to
                // pending row nNewSamples + i.
                int k = 1;
                Samples matchedSamples = FindKNN(ml, k, m_samples.nSampleDim, replacementFeatures, nSamplesToReplace);

                if (matchedSamples.Count != k * nSamplesToReplace)
                {
                    UnityEngine.Debug.LogError("Wrong number of neighbours found! (" + matchedSamples.Count + " vs " + (k * nSamplesToReplace) + ")");
                }

                //for each unique matchedSample, find the one best fitting replacement
                Dictionary<int, Tuple<Sample, Feature>> replacements = new Dictionary<int, Tuple<Sample, Feature>>();

                // i / k maps neighbour i back to its query, offset by nNewSamples into the pending
                // lists. The query is lazy and is evaluated again by the logging loop and by
                // GroupBy.
                var matchingPairs = matchedSamples.Select((Sample s, int i) =>
                    new
                    {
                        NewSample = m_samples[nNewSamples + i / k],
                        NewFeature = m_features[nNewSamples + i / k],
                        Sample = s,
                    });

                string ss = "kNN pairs:\n";

                foreach (var pair in matchingPairs)
                {
                    ss += "New sample (" + pair.NewSample.fitness + ") -> Sample #" + pair.Sample.index + " (" + pair.Sample.fitness + ")\n";
                }

                UnityEngine.Debug.Log(ss);

                //group by sample
                var groupPairs = matchingPairs.GroupBy(pair => pair.Sample.index);


                // Each group holds every pending row whose nearest neighbour is the same stored
                // sample, and at most one row per group is kept.
                foreach (var pairset in groupPairs)
                {
                    //check if sample already has a replacement
                    var filteredSet = pairset.Where(pair => !replacements.ContainsKey(pair.Sample.index));
                    //order the candidates by best fitness
                    //choose the first that has better fitness than the matched sample
                    var curPair = filteredSet.OrderByDescending(pair => pair.NewSample.fitness).FirstOrDefault(pair => pair.NewSample.fitness > pair.Sample.fitness);
                    // No replacement happens when no candidate beats the stored fitness: stored
                    // 0.8 against candidates 0.7 and 0.5 is kept, while candidates 0.9 and 0.85
                    // give the 0.9 row.
                    if (curPair != null)
                    {
                        replacements.Add(curPair.Sample.index, Tuple.Create(curPair.NewSample, curPair.NewFeature));
                    }
                }

                int realReplaceCount = replacements.Count;
                ss = "Replacing " + realReplaceCount + " samples:\n";
                foreach (var rep in replacements)
                {
                    ss += rep.Key + ", ";
                }

                UnityEngine.Debug.Log(ss);

                // All three arrays enumerate the same unmodified dictionary, so row j of samples,
                // features and indices describes the same replacement.
                PinnedArray<float> newSamples = Samples.ToPinnedArray(replacements.Select(r => r.Value.Item1), realReplaceCount, m_samples.nSampleDim);
                PinnedArray<float> newFeatures = Features.ToPinnedArray(replacements.Select(r => r.Value.Item2), realReplaceCount, m_features.nFeatureDim);
                PinnedArray<int> replacementIndices = Indices.ToPinnedArray(replacements.Select(r => r.Key), realReplaceCount);

                
                // realReplaceCount can be below nSamplesToReplace, or zero, when candidates lost
                // on fitness or shared a neighbour.
                bool result = ml.learn(realReplaceCount, m_samples.nSampleDim, (SWIGTYPE_p_float)newSamples, realReplaceCount, m_features.nFeatureDim, (SWIGTYPE_p_float)newFeatures, (SWIGTYPE_p_int)replacementIndices);

                if (result)
                    UnityEngine.Debug.Log("Successfully replaced " + realReplaceCount + " samples");
                else
                    UnityEngine.Debug.LogError("Error in replacing old samples in database. See flann.log for details.");
            }
            // Pending data is cleared whether or not either learn call succeeded.
            m_samples.Clear();
            m_features.Clear();
        }

        /// <summary>
        /// find k nearest neighbours for features from database
        /// </summary>
        public Samples FindKNN(MachineLearning ml, int k, int nSampleDim, params Feature[] features)
        {
            // Uses the array length as the query count.
            return FindKNN(ml, k, nSampleDim, features, features.Length);
        }

        public Samples FindKNN(MachineLearning ml, int k, int nSampleDim, IEnumerable<Feature> features, int nFeatures)
        {
            int nEntries = nFeatures;
            // The feature width comes from the first query; an empty sequence makes ElementAt
            // throw ArgumentOutOfRangeException.
            int nFeatureDim = features.ElementAt(0).nFeatureDim;

            PinnedArray<float> queryFeatures = Features.ToPinnedArray(features, nEntries, nFeatureDim);
            // Output buffers have room for k neighbour rows and k indices per query, which ml.knn
            // fills.
            PinnedArray<float> neighbours = new PinnedArray<float>(nEntries * k * nSampleDim);
            PinnedArray<int> indices = new PinnedArray<int>(nEntries * k);

            ml.knn(
                k,                                                  //int nNeighbours  
                nEntries,                                           //int nQueryRows
                nFeatureDim,                                        //int nQueryColumns
                nSampleDim,                                         //int nSampleDim
                (SWIGTYPE_p_float)queryFeatures,                                //float* featuresPtr, //features for which to search the neighbours
                (SWIGTYPE_p_float)neighbours,                                   //float* samplesPtr, //samples as result
                (SWIGTYPE_p_int)indices);                                       //int* indicesPtr); //indices of the samples

            Samples result = new Samples(nSampleDim, nEntries * k);
            for (int i = 0; i != nEntries; ++i)
            {
                for (int j = 0; j != k; ++j)
                {
                    // Neighbour j of query i sits at row i*k + j; e.g. k = 2, i = 1, j = 0 gives
                    // row 2, starting at value 2*nSampleDim.
                    int baseIdx = (i * k) + j;

                    // Each Sample is a view into the shared neighbours buffer, not a copy.
                    Sample sample = new Sample(neighbours.arr, baseIdx * nSampleDim, nSampleDim);
                    sample.index = indices[baseIdx];

                    result.Add(sample);
                }
            }
            return result;
        }

        //-----------------------------------------------------

        Samples m_samples = new Samples();
        Features m_features = new Features();
    }

}
