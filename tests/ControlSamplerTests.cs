/*
 * Drives NestedControlSMC on a two-dimensional point mass steered toward Target, checking that
 * planning lowers the cost and that resampling favours cheap particles. Iteration replays the
 * per-step protocol by hand: startIteration; then for each step startPlanningStep, parents via
 * getPreviousSampleIdx, getControl and updateResults for every particle, and endPlanningStep; then
 * endIteration. A sampler from NewSampler is needed, since its init fixes the particle and step
 * counts that Iteration's loops assume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class ControlSamplerTests
{
    const int Particles = 30, Steps = 10;
    const float Dt = 0.1f, MaxSpeed = 2f;
    static readonly float[] Target = { 1.5f, -1f };

    /// <summary>A point mass whose control is its velocity; the cost is its squared distance to the target.</summary>
    static float[] Move(float[] state, float[] control)
    {
        return new[] { state[0] + control[0] * Dt, state[1] + control[1] * Dt };
    }

    static double Cost(float[] state)
    {
        // Dividing by 0.01 scales the squared distance by 100: at the origin, 1.5² + 1² = 3.25
        // gives 325. The assertions multiply by 0.01 to get the plain squared distance back.
        return ((state[0] - Target[0]) * (state[0] - Target[0]) + (state[1] - Target[1]) * (state[1] - Target[1])) / 0.01;
    }

    static PinnedArray<float> Filled(float v) { return new PinnedArray<float>(new[] { v, v }); }

    static NestedControlSMC NewSampler()
    {
        NestedControlSMC opt = new NestedControlSMC();
        opt.init(Particles, Steps, 2, 2, Filled(-MaxSpeed), Filled(MaxSpeed), Filled(0), Filled(1), Filled(0.5f), Filled(1), 0.25f, Filled(0.5f));
        opt.setSamplingParams(Filled(1), Filled(0.5f), Filled(1), 0.25f, null);
        opt.setParams(0.9999, 0.5, 1, 0, 0, true, 0.001f);
        return opt;
    }

    /// <summary>One iteration as MotionOptimizer3 runs it; records each step's parents and costs.</summary>
    static void Iteration(NestedControlSMC opt, float[] start, bool advance, ref bool outOfBounds, List<(int[] parents, double[] costs)> resampling)
    {
        opt.startIteration(advance, new PinnedArray<float>(start));
        // Every particle starts on the same array, which is harmless because Move always returns a
        // new array.
        float[][] states = Enumerable.Repeat(start, Particles).ToArray();
        double[] costs = new double[Particles];
        PinnedArray<float> control = new PinnedArray<float>(2);
        for (int i = 0; i < Steps; i++)
        {
            opt.startPlanningStep(i);
            int[] parents = Enumerable.Range(0, Particles).Select(opt.getPreviousSampleIdx).ToArray();
            // Step 0 is skipped because all its parents come from the single start state. The
            // costs recorded are running totals up to the previous step, indexed the same way as
            // the parents.
            if (resampling != null && i > 0) resampling.Add((parents, (double[])costs.Clone()));
            float[][] previous = states;
            double[] previousCosts = (double[])costs.Clone();
            states = new float[Particles][];
            for (int j = 0; j < Particles; j++)
            {
                float[] from = previous[parents[j]];
                PinnedArray<float> priorMean = Filled(0), priorStd = Filled(2);
                opt.getControl(j, control, priorMean, priorStd);
                outOfBounds |= control.arr.Any(v => v < -MaxSpeed || v > MaxSpeed);
                states[j] = Move(from, control.arr);
                double c = Cost(states[j]);
                // costs accumulates along each particle's ancestry, while updateResults gets only
                // this step's cost c.
                costs[j] = previousCosts[parents[j]] + c;
                opt.updateResults(j, control, new PinnedArray<float>(states[j]), c, priorMean, priorStd);
            }
            opt.endPlanningStep(i);
        }
        opt.endIteration();
    }

    [Fact]
    public void TheBestCostFallsAndTheBestControlHeadsForTheTargetWithinItsBounds()
    {
        NestedControlSMC opt = NewSampler();
        float[] state = { 0, 0 };
        bool outOfBounds = false;
        Iteration(opt, state, false, ref outOfBounds, null);
        double first = opt.getSquaredCost();
        for (int k = 0; k < 15; k++) Iteration(opt, state, false, ref outOfBounds, null);
        // Sixteen iterations from the same unadvanced state must cut the best squared cost by at
        // least 20%.
        Assert.True(opt.getSquaredCost() < first * 0.8, first + " -> " + opt.getSquaredCost());
        Assert.False(outOfBounds);

        PinnedArray<float> best = new PinnedArray<float>(2);
        opt.getBestControl(0, best);
        // The target lies toward +x and -y, so the best first control should point that way.
        Assert.True(best[0] > 0.5f && best[1] < -0.3f, best[0] + ", " + best[1]);

        // Applied step by step, as on the character, the mass reaches the target.
        for (int frame = 0; frame < 20; frame++)
        {
            Iteration(opt, state, true, ref outOfBounds, null);
            opt.getBestControl(0, best);
            state = Move(state, best.arr);
        }
        // Each frame moves at most MaxSpeed * Dt = 0.2 per axis, so 20 frames can cover the 1.5
        // and 1 needed.
        Assert.True(Cost(state) * 0.01 < 0.1, "distance^2 " + Cost(state) * 0.01);
    }

    [Fact]
    public void ResampledParentsAreAmongTheCheaperSamples()
    {
        NestedControlSMC opt = NewSampler();
        bool outOfBounds = false;
        var resampling = new List<(int[] parents, double[] costs)>();
        Iteration(opt, new float[] { 0, 0 }, false, ref outOfBounds, resampling);
        // A step counts as resampled only if some particle's parent is not itself.
        var resampled = resampling.Where(r => r.parents.Where((p, j) => p != j).Any()).ToList();
        Assert.NotEmpty(resampled);
        foreach (var (parents, costs) in resampled)
        {
            // ElementAt(15) takes the upper median of the 30 costs.
            double median = costs.OrderBy(c => c).ElementAt(Particles / 2);
            int cheap = parents.Skip(2).Count(p => costs[p] <= median);
            // The first two particles are left out, so at least 28 * 3 / 4 = 21 of the remaining
            // 28 parents must cost no more than the median.
            Assert.True(cheap >= (Particles - 2) * 3 / 4, "cheap parents " + cheap);
        }
    }
}
