// Part of the replacement of the native control-optimization plug-in: a small working sequential
// Monte Carlo sampler of control trajectories behind NestedControlSMC, written from its proxy and
// MotionOptimizer3's use of it. Each iteration plans nSteps ahead with nParticles trajectories:
// particle 0 replays the previous best trajectory, particle 1 the Gaussian back-propagation
// estimate (when on), a share of the others mutate the previous best, and the rest draw from the
// product of the control priors (around the mean, around the particle's previous control, around
// its linear extrapolation, the caller's per-step prior and the back-propagated Gaussian), spread
// by the relative mutation stdev. After each planning step the particles are resampled by cost
// when too few carry the weight.
using System;
using System.Linq;

namespace UnityOdePlugin
{
    internal sealed class ControlSampler
    {
        int nParticles, nSteps, nState, nControl;
        float[] min, max, mean, priorStd, diffStd, diffDiffStd, stateKernelStd;
        float mutationScale;
        double uniformBias = 0.9999, resampleThreshold = 0.5, volumeExponent;
        float kernelScale = 1, smoothAmount, gbpRegularization = 0.001f;
        bool useGbp;

        float[][][] control, state;
        double[][] cost;
        int[][] parent;
        int[] lineage; // what each particle's trajectory follows: 0 previous best, 1 back-propagated, 2 mutated best, 3 priors
        float[][] best, gbp, gbpStd;
        float[] lastApplied, initialState;
        double bestCost;
        int bestLast;
        int step;
        readonly Rng rng = new Rng();

        public void Init(int particles, int steps, int stateDims, int controlDims, float[] minValues, float[] maxValues, float[] controlMean, float[] controlPriorStd, float[] controlDiffPriorStd, float[] controlDiffDiffPriorStd, float controlMutationStdScale, float[] kernelStd)
        {
            nParticles = Math.Max(1, particles);
            nSteps = Math.Max(1, steps);
            nState = stateDims;
            nControl = controlDims;
            min = minValues;
            max = maxValues;
            mean = controlMean;
            SetSamplingParams(controlPriorStd, controlDiffPriorStd, controlDiffDiffPriorStd, controlMutationStdScale, kernelStd);
            control = Jagged(nSteps, nParticles, nControl);
            state = Jagged(nSteps, nParticles, nState);
            cost = Enumerable.Range(0, nSteps).Select(i => new double[nParticles]).ToArray();
            parent = Enumerable.Range(0, nSteps).Select(i => new int[nParticles]).ToArray();
            lineage = new int[nParticles];
            best = null;
            gbp = null;
            lastApplied = (float[])mean.Clone();
            bestCost = double.MaxValue;
        }

        static float[][][] Jagged(int a, int b, int c)
        {
            return Enumerable.Range(0, a).Select(i => Enumerable.Range(0, b).Select(j => new float[c]).ToArray()).ToArray();
        }

        public void SetSamplingParams(float[] controlPriorStd, float[] controlDiffPriorStd, float[] controlDiffDiffPriorStd, float controlMutationStdScale, float[] kernelStd)
        {
            priorStd = controlPriorStd;
            diffStd = controlDiffPriorStd;
            diffDiffStd = controlDiffDiffPriorStd;
            mutationScale = controlMutationStdScale;
            if (kernelStd != null) stateKernelStd = kernelStd;
        }

        public void SetParams(double uniformBias, double resampleThreshold, float backPropagationKernelScale, float bestSmoothAmount, double volumeExponent, bool useGaussianBackPropagation, float regularization)
        {
            this.uniformBias = uniformBias;
            this.resampleThreshold = resampleThreshold;
            kernelScale = backPropagationKernelScale;
            smoothAmount = bestSmoothAmount;
            this.volumeExponent = volumeExponent;
            useGbp = useGaussianBackPropagation;
            gbpRegularization = regularization;
        }

        /// <summary>A new planning iteration from the state given; advancing time shifts the remembered trajectories by one step.</summary>
        public void StartIteration(bool advanceTime, float[] currentState)
        {
            initialState = currentState;
            if (advanceTime && best != null)
            {
                lastApplied = best[0];
                best = Shift(best);
                if (gbp != null) gbp = Shift(gbp);
                if (gbpStd != null) gbpStd = Shift(gbpStd);
            }
            for (int j = 0; j < nParticles; j++)
            {
                if (j == 0 && best != null) lineage[j] = 0;
                else if (j == 1 && gbp != null && useGbp) lineage[j] = 1;
                else if (best != null && j < nParticles / 2) lineage[j] = 2;
                else lineage[j] = 3;
            }
        }

        static float[][] Shift(float[][] trajectory)
        {
            return Enumerable.Range(0, trajectory.Length).Select(i => (float[])trajectory[Math.Min(i + 1, trajectory.Length - 1)].Clone()).ToArray();
        }

        public void StartPlanningStep(int stepIdx)
        {
            step = Math.Max(0, Math.Min(nSteps - 1, stepIdx));
            if (step == 0)
                for (int j = 0; j < nParticles; j++) parent[0][j] = j;
        }

        /// <summary>The particle (at the previous step) whose trajectory this one continues.</summary>
        public int PreviousSampleIdx(int sampleIdx)
        {
            return parent[step][sampleIdx];
        }

        float[] PreviousControl(int sampleIdx, int back)
        {
            int s = step, j = sampleIdx;
            for (int k = 0; k < back; k++)
            {
                if (s == 0) return lastApplied;
                j = parent[s][j];
                s--;
            }
            return control[s][j];
        }

        double Gaussian()
        {
            lock (rng) return rng.Gaussian();
        }

        public float[] GetControl(int sampleIdx, float[] stepPriorMean, float[] stepPriorStd)
        {
            float[] c = new float[nControl];
            int mode = lineage[sampleIdx];
            float[] previous = PreviousControl(sampleIdx, 1), beforePrevious = step > 0 ? PreviousControl(sampleIdx, 2) : lastApplied;
            for (int d = 0; d < nControl; d++)
            {
                double v;
                if (mode == 0) v = best[step][d];
                else if (mode == 1) v = gbp[step][d];
                else if (mode == 2) v = best[step][d] + Gaussian() * mutationScale * priorStd[d];
                else
                {
                    // The product of the Gaussian priors on this control.
                    double precision = 0, weighted = 0;
                    Add(ref precision, ref weighted, mean[d], priorStd[d]);
                    Add(ref precision, ref weighted, previous[d], diffStd[d]);
                    Add(ref precision, ref weighted, 2 * previous[d] - beforePrevious[d], diffDiffStd[d]);
                    if (stepPriorMean != null && stepPriorStd != null) Add(ref precision, ref weighted, stepPriorMean[d], stepPriorStd[d]);
                    if (useGbp && gbp != null) Add(ref precision, ref weighted, gbp[step][d], gbpStd[step][d]);
                    v = weighted / precision + Gaussian() * mutationScale / Math.Sqrt(precision);
                }
                c[d] = (float)Math.Max(min[d], Math.Min(max[d], v));
            }
            return c;
        }

        static void Add(ref double precision, ref double weighted, double m, double std)
        {
            double p = 1.0 / Math.Max(1e-12, std * std);
            precision += p;
            weighted += p * m;
        }

        /// <summary>The control used (as the caller may have changed it), the state it led to, and its squared cost.</summary>
        public void UpdateResults(int sampleIdx, float[] finalControl, float[] newState, double squaredCost)
        {
            Array.Copy(finalControl, control[step][sampleIdx], nControl);
            Array.Copy(newState, state[step][sampleIdx], nState);
            double before = step == 0 ? 0 : cost[step - 1][parent[step][sampleIdx]];
            cost[step][sampleIdx] = before + squaredCost;
        }

        /// <summary>Chooses each particle's parent for the next step: resampling by exp(-cost / 2) when the effective sample size falls below the threshold. Particle 0 keeps its line.</summary>
        public void EndPlanningStep(int stepIdx)
        {
            int s = Math.Max(0, Math.Min(nSteps - 1, stepIdx));
            if (s + 1 >= nSteps) return;
            double minCost = cost[s].Min();
            double[] w = cost[s].Select(c => Math.Exp(-0.5 * (c - minCost))).ToArray();
            double sum = w.Sum();
            for (int j = 0; j < nParticles; j++) w[j] = uniformBias * w[j] / sum + (1 - uniformBias) / nParticles;
            double ess = 1.0 / w.Sum(v => v * v);
            int[] next = parent[s + 1];
            if (ess >= resampleThreshold * nParticles)
            {
                for (int j = 0; j < nParticles; j++) next[j] = j;
                return;
            }
            double u;
            lock (rng) u = rng.Uniform() / nParticles;
            double cumulative = w[0];
            int k = 0;
            for (int j = 0; j < nParticles; j++)
            {
                double target = u + (double)j / nParticles;
                while (cumulative < target && k < nParticles - 1) cumulative += w[++k];
                next[j] = k;
            }
            next[0] = 0;
            for (int j = 1; j < nParticles; j++)
                if (lineage[j] < 2) next[j] = j;
        }

        int[] Lineage(int last)
        {
            int[] path = new int[nSteps];
            path[nSteps - 1] = last;
            for (int s = nSteps - 1; s > 0; s--) path[s - 1] = parent[s][path[s]];
            return path;
        }

        /// <summary>Keeps the cheapest full trajectory (smoothed by bestSmoothAmount) and, when on, the back-propagated estimate.</summary>
        public void EndIteration()
        {
            double[] final = cost[nSteps - 1];
            bestLast = Array.IndexOf(final, final.Min());
            bestCost = final[bestLast];
            int[] path = Lineage(bestLast);
            float[][] trajectory = Enumerable.Range(0, nSteps).Select(s => (float[])control[s][path[s]].Clone()).ToArray();
            if (smoothAmount > 0 && nSteps > 2)
            {
                float[][] smoothed = trajectory.Select(c => (float[])c.Clone()).ToArray();
                for (int s = 1; s < nSteps - 1; s++)
                    for (int d = 0; d < nControl; d++)
                        smoothed[s][d] = (1 - smoothAmount) * trajectory[s][d] + smoothAmount * 0.5f * (trajectory[s - 1][d] + trajectory[s + 1][d]);
                trajectory = smoothed;
            }
            best = trajectory;
            if (useGbp && stateKernelStd != null) GaussianBackPropagation();
        }

        /// <summary>
        /// A trajectory estimate from all particles: at each step, the mean of the controls weighted
        /// by how cheap each particle's whole line ended (exp(-cost / 2)) and by how near its state
        /// is to the best line's state (a Gaussian of stateKernelStd times the kernel scale).
        /// </summary>
        public void GaussianBackPropagation()
        {
            if (stateKernelStd == null || best == null) return;
            double[] final = cost[nSteps - 1];
            double minCost = final.Min();
            int[][] lines = Enumerable.Range(0, nParticles).Select(Lineage).ToArray();
            int[] bestPath = lines[bestLast];
            gbp = new float[nSteps][];
            gbpStd = new float[nSteps][];
            for (int s = 0; s < nSteps; s++)
            {
                double[] sum = new double[nControl], sumSq = new double[nControl];
                double total = gbpRegularization;
                for (int j = 0; j < nParticles; j++)
                {
                    int p = lines[j][s];
                    double sq = 0;
                    for (int d = 0; d < nState; d++)
                    {
                        double z = (state[s][p][d] - state[s][bestPath[s]][d]) / Math.Max(1e-9, stateKernelStd[d] * kernelScale);
                        sq += z * z;
                    }
                    double w = Math.Exp(-0.5 * (final[j] - minCost) - 0.5 * sq);
                    for (int d = 0; d < nControl; d++)
                    {
                        sum[d] += w * control[s][p][d];
                        sumSq[d] += w * control[s][p][d] * control[s][p][d];
                    }
                    total += w;
                }
                gbp[s] = Enumerable.Range(0, nControl).Select(d => (float)((sum[d] + gbpRegularization * best[s][d]) / total)).ToArray();
                // The spread of the weighted controls, never narrower than a mutation.
                gbpStd[s] = Enumerable.Range(0, nControl).Select(d => (float)Math.Sqrt(Math.Max(0, sumSq[d] / total - gbp[s][d] * gbp[s][d]) + Math.Pow(mutationScale * priorStd[d], 2))).ToArray();
            }
        }

        public float[] BestControl(int timeStep)
        {
            if (best == null) return (float[])mean.Clone();
            return best[Math.Max(0, Math.Min(nSteps - 1, timeStep))];
        }

        public int BestSampleLastIdx { get { return bestLast; } }
        public double SquaredCost { get { return bestCost == double.MaxValue ? 0 : bestCost; } }
        public int StateDims { get { return nState; } }
        public int ControlDims { get { return nControl; } }
        public int Particles { get { return nParticles; } }
        public int Steps { get { return nSteps; } }
    }
}
