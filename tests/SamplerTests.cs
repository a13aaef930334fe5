/*
 * Exercises RandomForestSampler on a six-dimensional bump with one peak, and
 * MultiObjectiveSequentialOptimizer on a function with two outputs. Samples pass through
 * PinnedArray buffers and Marshal.Copy. Round mirrors one optimizer frame: it sets parameters,
 * draws and scores samples, prunes, and hands the kept set to landscapeUpdated. The tests chain
 * rounds to show that the best value rises while every drawn sample stays within the bounds of -1
 * to 1.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

public class SamplerTests
{
    const int Dim = 6;
    static readonly float[] Peak = { 0.3f, -0.2f, 0.5f, 0.1f, -0.4f, 0.2f };

    /// <summary>One peak inside the bounds [-1, 1]^Dim.</summary>
    static double Objective(float[] x)
    {
        double sq = 0;
        for (int i = 0; i < Dim; i++) sq += (x[i] - Peak[i]) * (x[i] - Peak[i]);
        // The value is 1 at Peak and falls with squared distance. A squared distance of 0.5 gives
        // e^-1, about 0.37.
        return Math.Exp(-sq / 0.5);
    }

    static RandomForestSampler NewSampler()
    {
        RandomForestSampler opt = new RandomForestSampler();
        opt.setSize(10, 2000);
        PinnedArray<float> min = new PinnedArray<float>(Dim), max = new PinnedArray<float>(Dim);
        for (int i = 0; i < Dim; i++) { min[i] = -1; max[i] = 1; }
        // There are Dim inputs and one output, all inputs bounded to the range -1 to 1.
        opt.init(Dim, 1, min, max);
        return opt;
    }

    /// <summary>One frame as MotionOptimizer runs it: random and adaptive samples, then greedy ones, then pruning.</summary>
    static void Round(RandomForestSampler opt, int nSamples, ref bool outside)
    {
        // The first round, before any positive best value exists, passes the full nSamples in the
        // fourth parameter. Later rounds pass a tenth of it, 4 for 40 samples.
        opt.setParams(0.5f, 1f, 0.01f, opt.getBestObjectiveFuncValue() > 0 ? nSamples / 10 : nSamples, 0f, 0.005f);
        float[] x = new float[Dim];
        PinnedArray<float> inputs = new PinnedArray<float>(Dim), outputs = new PinnedArray<float>(1);
        for (int s = 0; s < nSamples; s++)
        {
            // Once a best value exists, samples after 80% of the round (s over 32 for 40) use
            // greedy parameters.
            if (opt.getBestObjectiveFuncValue() > 0 && s > nSamples * 80 / 100) opt.setParams(0.5f, 1f, 0f, 0, 100f, 0.05f);
            Marshal.Copy(opt.getSample().ToIntPtr(), x, 0, Dim);
            // Any coordinate outside the range -1 to 1 sets the flag, which stays set across
            // rounds.
            foreach (float v in x) outside |= v < -1 || v > 1;
            Array.Copy(x, inputs.arr, Dim);
            double f = Objective(x);
            outputs[0] = (float)f;
            opt.putSample(inputs, outputs, f);
        }
        // Pruning to half the round keeps 20 of 40 samples. The test checks that count once the
        // rounds are done.
        opt.prune(nSamples / 2);
        SampleArray kept = opt.getAllSamples();
        float[] buffer = new float[Dim + 1];
        for (int i = 0; i < kept.getCount(); i++)
        {
            OptimizerSample sample = kept.getSample(i);
            Marshal.Copy(sample.getInputs().ToIntPtr(), buffer, 0, Dim + 1);
            Marshal.Copy(buffer, 0, sample.getInputs().ToIntPtr(), Dim + 1);
        }
        opt.landscapeUpdated(kept);
    }

    [Fact]
    public void TheBestValueRisesOverRoundsAndEverySampleStaysInTheBounds()
    {
        RandomForestSampler opt = NewSampler();
        bool outside = false;
        Round(opt, 40, ref outside);
        double first = opt.getBestObjectiveFuncValue();
        for (int r = 0; r < 15; r++) Round(opt, 40, ref outside);
        Assert.False(outside);
        Assert.True(opt.getBestObjectiveFuncValue() > first);
        Assert.True(opt.getBestObjectiveFuncValue() > 0.9, "best " + opt.getBestObjectiveFuncValue());
        // After the last prune, 20 samples remain.
        Assert.Equal(20, opt.getAllSamples().getCount());
    }

    [Fact]
    public void LocalOptimizeMovesASampleTowardThePeak()
    {
        RandomForestSampler opt = NewSampler();
        opt.setParams(0.5f, 1f, 0.01f, 300, 0f, 0.005f);
        float[] x = new float[Dim];
        for (int s = 0; s < 300; s++)
        {
            Marshal.Copy(opt.getSample().ToIntPtr(), x, 0, Dim);
            // x is overwritten on every iteration, so each sample is handed a clone of it.
            opt.putSample(new PinnedArray<float>((float[])x.Clone()), new PinnedArray<float>(1), Objective(x));
        }
        float[] start = { -0.2f, 0.3f, 0.0f, -0.3f, 0.2f, -0.3f };
        PinnedArray<float> from = new PinnedArray<float>(start), to = new PinnedArray<float>(Dim);
        int neighbours = opt.localOptimize(from, to, 0.1f, 0.0001f);
        Assert.True(neighbours > 1);
        // The start has a squared distance of 1.52 from the peak, so its objective is e^-3.04,
        // about 0.048. The result must beat about 0.072.
        Assert.True(Objective(to.arr) > Objective(start) * 1.5);
    }

    [Fact]
    public void TheSequentialOptimizerMovesItsOutputsTowardTheTargets()
    {
        const int nIn = 3, nOut = 2;
        MultiObjectiveSequentialOptimizer opt = new MultiObjectiveSequentialOptimizer(1000);
        opt.init(nIn, nOut, new PinnedArray<float>(new[] { -2f, -2f, -2f }), new PinnedArray<float>(new[] { 2f, 2f, 2f }));
        opt.setObjectives(new PinnedArray<float>(new[] { 1f, -0.5f }), new PinnedArray<float>(new[] { 0.1f, 0.1f }));
        opt.setMode(MultiObjectiveSequentialOptimizer.modes.mSumOfSquaredErrors);
        opt.setSamplingRelStdevsScalar(0.05f);
        opt.setNumSolvedObjectives(2);
        double first = 0;
        for (int it = 0; it < 12; it++)
        {
            // Iteration 0 passes 30 where later iterations pass 2.
            opt.startNewIteration(10, it == 0 ? 30 : 2, 15, 0, null);
            // The block holds n rows of nIn + nOut floats. Each row's inputs come first and its
            // outputs follow. The outputs are filled in place and copied back before
            // finalizeIteration.
            IntPtr block = opt.getSamplesToEvaluate(out int n).ToIntPtr();
            float[] values = new float[n * (nIn + nOut)];
            Marshal.Copy(block, values, 0, values.Length);
            for (int i = 0; i < n; i++)
            {
                int o = i * (nIn + nOut);
                // Two outputs of the inputs, which the optimizer only sees through their values.
                values[o + nIn] = values[o] + 0.5f * values[o + 1];
                values[o + nIn + 1] = values[o + 1] - values[o + 2] * values[o + 2];
            }
            Marshal.Copy(values, 0, block, values.Length);
            opt.finalizeIteration();
            if (it == 0) first = opt.getResultFitness();
        }
        Assert.True(opt.getResultFitness() > first);
        // The targets can be met exactly. For example, inputs (1.25, -0.5, 0) give outputs 1 and
        // -0.5.
        Assert.True(opt.getResultFitness() > 0.8, "fitness " + opt.getResultFitness());
        float[] outputs = new float[nOut];
        Marshal.Copy(opt.getResultOutputs().ToIntPtr(), outputs, 0, nOut);
        Assert.Equal(1f, outputs[0], 0);
        // The fitness reported for the result index must equal the overall result fitness.
        Assert.Equal(opt.getResultFitness(), opt.getSampleResultFitness(opt.getResultIndex()));
    }
}
