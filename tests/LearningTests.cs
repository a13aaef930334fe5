/*
 * Unit tests for the learning code: PCA and GPLVM dimension reduction, FLANN nearest-neighbour
 * search, the sampling priors and the SOM sampling space. All data is built in code, with seeded
 * Random for repeatable results. Features and data rows are passed as flat PinnedArray buffers
 * laid out row after row. Expected values are worked out by hand from the chosen points, such as
 * squared distances and the linear functions the priors must learn. Save and load are checked by
 * writing to temporary files and querying the loaded copies.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class LearningTests
{
    [Fact]
    public void PcaOfPosesOnAPlaneReducesToTwoAndGivesThemBack()
    {
        // Thirty 5-dimensional poses are built as origin + s * a + t * b, with s and t in [-2, 2),
        // so all of them lie on a two-dimensional plane.
        const int nFull = 5, n = 30;
        Random random = new Random(2);
        float[] a = { 1, 2, 0, -1, 0.5f }, b = { 0, 1, 3, 1, -2 }, origin = { 10, -5, 3, 0, 1 };
        PinnedArray<float> poses = new PinnedArray<float>(n * nFull);
        for (int i = 0; i < n; i++)
        {
            float s = (float)random.NextDouble() * 4 - 2, t = (float)random.NextDouble() * 4 - 2;
            for (int j = 0; j < nFull; j++) poses[i * nFull + j] = origin[j] + s * a[j] + t * b[j];
        }
        DimensionReductionPCA pca = new DimensionReductionPCA();
        // Because the poses span only a plane, update reports 2 reduced dimensions.
        Assert.Equal(2, pca.update(nFull, n, 0.999, poses));
        Assert.Equal(2, pca.getNumReducedDimensions());

        // Row 7 of the flat array starts at 7 * 5 = 35.
        PinnedArray<float> pose = new PinnedArray<float>(poses.arr.Skip(7 * nFull).Take(nFull).ToArray());
        PinnedArray<float> reduced = new PinnedArray<float>(2), back = new PinnedArray<float>(nFull);
        pca.fullToReduced(pose, reduced);
        pca.reducedToFull(reduced, back);
        // Reducing and then expanding a pose that lies on the plane gives it back to 3 decimals.
        Assert.All(Enumerable.Range(0, nFull), j => Assert.Equal(pose[j], back[j], 3));

        PinnedArray<float> min = new PinnedArray<float>(2), max = new PinnedArray<float>(2);
        pca.getReducedDimensionBounds(min, max);
        Assert.InRange(reduced[0], min[0], max[0]);
        Assert.InRange(reduced[1], min[1], max[1]);

        // The GPLVM stand-in keeps the same two-dimensional latent space.
        DimensionReductionGPLVM gplvm = new DimensionReductionGPLVM(64);
        gplvm.update(nFull, 2, n, poses);
        PinnedArray<float> latent = new PinnedArray<float>(2 * n);
        gplvm.getReducedData(latent);
        // Skip(14).Take(2) picks the latent row of pose 7 (2 floats per row), the same pose as
        // above, so expanding it must give that pose back.
        gplvm.reducedToFull(new PinnedArray<float>(latent.arr.Skip(14).Take(2).ToArray()), back);
        Assert.All(Enumerable.Range(0, nFull), j => Assert.Equal(pose[j], back[j], 3));
    }

    [Fact]
    public void FlannFindsTheNearestEntryAndItsSquaredDistanceAlsoAfterSaveAndLoad()
    {
        MachineLearningFLANN ml = new MachineLearningFLANN();
        // The features are four 2D rows, (0,0), (1,0), (0,1) and (5,5), each with one data value,
        // 10 to 13 in the same order.
        float[] features = { 0, 0, 1, 0, 0, 1, 5, 5 };
        float[] samples = { 10, 11, 12, 13 };
        Assert.True(ml.learn(4, 1, new PinnedArray<float>(samples), 4, 2, new PinnedArray<float>(features), null));
        PinnedArray<float> outData = new PinnedArray<float>(2);
        PinnedArray<int> indices = new PinnedArray<int>(2);
        // The query (0.9, 0.2) has squared distance 0.01 + 0.04 = 0.05 to (1,0) and 0.81 + 0.04 =
        // 0.85 to (0,0), so the two nearest are rows 1 and 0 with data 11 and 10.
        Assert.True(ml.knn(2, 1, 2, 1, new PinnedArray<float>(new[] { 0.9f, 0.2f }), outData, indices));
        Assert.Equal(new[] { 11f, 10f }, outData.arr);
        Assert.Equal(new[] { 1, 0 }, indices.arr);

        // Replacing a row by its index, as the training set does when it is full.
        Assert.True(ml.learn(1, 1, new PinnedArray<float>(new[] { 20f }), 1, 2, new PinnedArray<float>(new[] { 1f, 0.1f }), new PinnedArray<int>(new[] { 3 })));
        Assert.True(ml.knn(1, 1, 2, 1, new PinnedArray<float>(new[] { 0.9f, 0.2f }), outData, indices));
        Assert.Equal(20f, outData[0]);

        string file = Path.GetTempFileName();
        Assert.True(ml.save(file));
        MachineLearningFLANN loaded = new MachineLearningFLANN();
        Assert.True(loaded.load(file));
        // Replacing a row keeps the database at 4 rows.
        Assert.Equal(4, loaded.getDatabaseSize());
        Assert.Equal(2, loaded.getFeatureDim());
        Assert.Equal(1, loaded.getDataDim());
        // (0.1, 0.9) is nearest to (0, 1), so the loaded copy returns that row's 12.
        Assert.True(loaded.knn(1, 1, 2, 1, new PinnedArray<float>(new[] { 0.1f, 0.9f }), outData, indices));
        Assert.Equal(12f, outData[0]);
        Assert.False(new MachineLearningFLANN().load(file + ".missing"));

        PoseProbabilityFLANN poses = new PoseProbabilityFLANN();
        poses.learn(4, 2, new PinnedArray<float>(features));
        // (1.1, 0.2) is 0.01 + 0.04 = 0.05 from (1, 0) in squared terms, and 0.05 is the value the
        // test expects.
        Assert.Equal(0.05f, poses.distanceToNearest(new PinnedArray<float>(new[] { 1.1f, 0.2f })), 4);
    }

    /// <summary>Rows as LearnedGuesses stores them: features, then [fitness, guess...], from a smooth function.</summary>
    static LearnedRawData SmoothFunctionData(int n)
    {
        LearnedRawData data = new LearnedRawData();
        Random random = new Random(4);
        for (int i = 0; i < n; i++)
        {
            float x = (float)random.NextDouble() * 2 - 1, y = (float)random.NextDouble() * 2 - 1;
            data.learn(1, 2, new PinnedArray<float>(new[] { x, y }), 3, new PinnedArray<float>(new[] { 1f, 2 * x + y, x - 3 * y }));
        }
        return data;
    }

    [Fact]
    public void EachPriorGuessesNearTheFunctionForANewInputAndTheDataRoundTrips()
    {
        LearnedRawData data = SmoothFunctionData(200);
        string file = Path.GetTempFileName();
        Assert.True(data.saveToFile(file));
        LearnedRawData loaded = new LearnedRawData();
        Assert.True(loaded.loadFromFile(file));
        Assert.True(loaded.loadFromFile(file));
        // The file holds 200 rows and is loaded twice into the same object, and 400 rows are
        // expected afterwards, so loading adds to the rows already held.
        Assert.Equal(400, loaded.getSamplesAmount());

        SamplingPrior[] priors =
        {
            new SamplingPriorFLANN(),
            new SamplingPriorLWR(10f, false, 0.001f, 60, 2),
            new SamplingPriorMOR(2, 8, 0.001f, 0.0001f, 5, true, false),
            new SamplingPriorMORFactorized(2, 8, 0.001f, 0.0001f, 5, true),
        };
        // At this query the function gives 2 * 0.3 - 0.2 = 0.4 and 0.3 + 0.6 = 0.9.
        float qx = 0.3f, qy = -0.2f;
        foreach (SamplingPrior prior in priors)
        {
            Assert.True(prior.learn(data));
            prior.query(new PinnedArray<float>(new[] { qx, qy }));
            PinnedArray<float> output = new PinnedArray<float>(3 * 5);
            // Each sample takes 3 floats, so slots 1 and 2 of a sample hold the two guessed
            // values, and the mean of 5 samples must fall within 0.15 of the function.
            int n = prior.sample(5, output);
            Assert.Equal(5, n);
            float meanA = Enumerable.Range(0, n).Average(i => output[i * 3 + 1]), meanB = Enumerable.Range(0, n).Average(i => output[i * 3 + 2]);
            Assert.True(Math.Abs(meanA - (2 * qx + qy)) < 0.15f, prior.GetType() + " " + meanA);
            Assert.True(Math.Abs(meanB - (qx - 3 * qy)) < 0.15f, prior.GetType() + " " + meanB);
        }

        SamplingPriorLWR lwr = (SamplingPriorLWR)priors[1];
        PinnedArray<float> product = new PinnedArray<float>(2);
        // The mean passed, (0.4, 0.9), equals the function at the last query, so the first product
        // value is expected within 0.2 of 0.4.
        lwr.sampleFromProductDistribution(new PinnedArray<float>(new[] { 0.4f, 0.9f }), new PinnedArray<float>(new[] { 1000f, 1000f }), product);
        Assert.True(Math.Abs(product[0] - (2 * qx + qy)) < 0.2f);
        // Learning from an empty data set throws ArgumentException.
        Assert.Throws<ArgumentException>(() => new SamplingPriorFLANN().learn(new LearnedRawData()));
    }

    [Fact]
    public void TheSomMapsNearGuessesToNearCells()
    {
        LearnedRawData data = new LearnedRawData();
        for (int i = 0; i < 100; i++)
        {
            float t = i / 99f;
            // The 100 rows run t from 0 to 1 with the guess (10t, 5 - 10t), so nearby t have
            // nearby guesses.
            data.learn(1, 1, new PinnedArray<float>(new[] { t }), 3, new PinnedArray<float>(new[] { 1f, 10 * t, 5 - 10 * t }));
        }
        foreach (SOMGridType grid in new[] { SOMGridType.SOMGridTypeSheet, SOMGridType.HEXAGONAL })
        {
            // An 8 by 8 map is trained for each grid type.
            SamplingSpaceSOM som = new SamplingSpaceSOM(2, grid, 8, 8, 20, 50f, 4f, 40f);
            Assert.True(som.learn(data));
            float[] cell(float t)
            {
                som.query(new PinnedArray<float>(new[] { t }));
                PinnedArray<float> rc = new PinnedArray<float>(2);
                Assert.Equal(1, som.sample(1, rc));
                return rc.arr;
            }
            float distance(float[] a, float[] b) => (float)Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));
            // Inputs 0.10 and 0.13 must map to cells closer together than those of 0.10 and 0.9.
            float[] c0 = cell(0.10f), c1 = cell(0.13f), c2 = cell(0.9f);
            Assert.True(distance(c0, c1) < distance(c0, c2), grid + ": " + string.Join(",", c0.Concat(c1).Concat(c2)));

            PinnedArray<float> guess = new PinnedArray<float>(2);
            som.sample(c2[0], c2[1], guess);
            // Sampling at the cell found for t = 0.9 must give a first value within 2.5 of 10 *
            // 0.9 = 9.
            Assert.True(Math.Abs(guess[0] - 9) < 2.5f, grid + " guess " + guess[0]);
            Assert.True(som.uMatrix(3, 3) >= 0);
        }
    }
}
