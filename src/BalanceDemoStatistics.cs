/*
 * Runs repeated balance trials of a physics character driven by a MotionOptimizer and writes their
 * statistics to CSV files. Start hooks onBetweenOptimizerFrames into the optimizer and fills a
 * list of Simulation objects, each of which applies one parameter setting. The callback waits for
 * a good starting pose and saves it, then steps through the simulations. Each simulation runs
 * numIterations iterations that restart from that pose, throw a ball at the character and record
 * one fitness and fps sample per callback. A failed iteration can pause the optimizer while
 * LateUpdate waits for a screenshot file, and Update keeps the running fps figure that the
 * callback samples.
 */
using UnityEngine;
using System.Collections;
using RennoVex;
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;

/// <summary>
/// Expects targetCharacter to have a MotionOptimizer on its root object. All trial state here is
/// advanced from three places: that optimizer's betweenFrames callback, LateUpdate and Update.
/// </summary>
public class BalanceDemoStatistics : MonoBehaviour
{
    /// <summary>
    /// One ODE save slot serves two purposes: the starting pose is saved into it once, and every
    /// iteration passes it to optimizer.Restart.
    /// </summary>
    const int balancePoseSaveSlot = 5;

    public GameObject targetCharacter;
    MotionOptimizer optimizer;

    /// <summary>
    /// Public mirrors of currentSimulation and the current iteration count, refreshed at the end of
    /// each callback that gets past the early guards.
    /// </summary>
    public int simulationDisplay;
    public int iterationDisplay;

    /// <summary>
    /// An iteration counts as balanced when its last fitness is at least this value; the early-exit
    /// test uses a strict greater-than against it.
    /// </summary>
    public double successfulFitnessThreshold = 0.75;
    public int numIterations = 100;
    /// <summary>
    /// Counted in optimizer callbacks, not Unity frames: a sample is recorded per callback until an
    /// iteration's frameCount reaches this.
    /// </summary>
    public float iterationDuration = 50f;
    /// <summary>
    /// Has to be below iterationDuration to matter, since frameCount never grows past
    /// iterationDuration.
    /// </summary>
    public int earlyExitFrame = 500;
    public bool dumpIterations = true;

    /// <summary>
    /// The ball is thrown when frameCount equals this, so it must be below iterationDuration or no
    /// ball is thrown at all.
    /// </summary>
    public int framesBeforeBallThrow = 30;

    /// <summary>
    /// True from the moment CaptureImage pauses the optimizer until LateUpdate sees the screenshot
    /// file on disk.
    /// </summary>
    private bool capturingImage = false;
    private bool captureFinished = true;

    /// <summary>
    /// Fitness the optimizer must show before the pose is saved and the first simulation starts.
    /// </summary>
    public double initialFitnessThreshold = 0.75;
    public bool captureImageOnFail = true;

    List<Simulation> simulations = new List<Simulation>();
    /// <summary>
    /// A value of -1 means it is still waiting for a starting pose. After that it is an index into
    /// simulations, and once it equals simulations.Count every simulation is finished.
    /// </summary>
    int currentSimulation = -1;

    /// <summary>
    /// Relative path ending in a separator, so file names are appended to it directly.
    /// </summary>
    private string logDirectory;

    /// <summary>
    /// Frames counted since the last fps update; this is separate from
    /// Simulation.Iteration.frameCount.
    /// </summary>
    int frameCount = 0;
    double previousTime = 0.0;
    double dt = 0.0;
    double updateRate = 4.0f;  // 4 updates per sec.
    public double fps = 0.0;

    // Use this for initialization
	void Start ()
    {
        if (targetCharacter == null)
        {
            Debug.LogError("Target character not set for BalanceDemo");
        }

        // GetComponent is called on the root of the character's hierarchy. Assigning betweenFrames
        // makes the optimizer call this component's trial logic.
        optimizer = targetCharacter.transform.root.GetComponent<MotionOptimizer>();
        optimizer.betweenFrames = onBetweenOptimizerFrames;

        // Seeds the fps timer so the first Update measures from here rather than from zero.
        this.previousTime = Time.realtimeSinceStartup;


        // Dots separate the time fields, which keeps colons out of the folder name, since Windows
        // paths reject them.
        System.DateTime startTime = System.DateTime.Now;
        // The timestamp goes down to the second, which gives each run its own folder.
        logDirectory = "statistics_" + startTime.ToString("yyyy-MM-ddTHH.mm.ss") + Path.DirectorySeparatorChar;

        // The run does not stop here. It keeps writing into the existing folder, and
        // SetupSimulations' WriteAllText replaces the summary file there.
        if (Directory.Exists(logDirectory))
        {
            Debug.LogError("Statistics directory already exists!");
        }
        else
        {
            Directory.CreateDirectory(logDirectory);
        }

        // This must come after the directory is set, because SetupSimulations writes the CSV
        // header into it.
        SetupSimulations();
	}

    /// <summary>
    /// Adds a 4×4 grid: nSamples 10, 25, 50, 100 against maxTimeS 0.5, 1, 2, 4, giving 16
    /// simulations. Each delegate records the two values in that order as the row's parameter
    /// columns. Start calls SetupSimulations, not this method.
    /// </summary>
    void SetupPlanningHorizonSimulations()
    {
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.maxTimeS = 0.5f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.maxTimeS = 1f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.maxTimeS = 2f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.maxTimeS = 4f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.maxTimeS = 0.5f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.maxTimeS = 1f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.maxTimeS = 2f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.maxTimeS = 4f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.maxTimeS = 0.5f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.maxTimeS = 1f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.maxTimeS = 2f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.maxTimeS = 4f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 100;
            opt.maxTimeS = 0.5f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 100;
            opt.maxTimeS = 1f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 100;
            opt.maxTimeS = 2f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 100;
            opt.maxTimeS = 4f;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.maxTimeS);
        }));
    }

    /// <summary>
    /// Adds a 3×5 grid: nSamples 10, 25, 50 against prunedSamplesPercentage 1, 10, 25, 50, 100,
    /// giving 15 simulations. All of them share one optimizer, so fields a delegate does not set
    /// keep whatever an earlier simulation left.
    /// </summary>
    void SetupPruningSimulations()
    {
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.prunedSamplesPercentage = 1;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.prunedSamplesPercentage = 10;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.prunedSamplesPercentage = 25;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.prunedSamplesPercentage = 50;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.prunedSamplesPercentage = 100;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.prunedSamplesPercentage = 1;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.prunedSamplesPercentage = 10;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.prunedSamplesPercentage = 25;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.prunedSamplesPercentage = 50;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.prunedSamplesPercentage = 100;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.prunedSamplesPercentage = 1;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.prunedSamplesPercentage = 10;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.prunedSamplesPercentage = 25;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.prunedSamplesPercentage = 50;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.prunedSamplesPercentage = 100;
            sim.parameters.Add(opt.nSamples);
            sim.parameters.Add(opt.prunedSamplesPercentage);
        }));
    }

    /// <summary>
    /// Adds 15 simulations crossing nSamples 10, 25, 50 with greedySamplePercentage 0 to 100 in
    /// steps of 25. Unlike the other grids, the percentage is recorded before nSamples, so the CSV
    /// column order differs.
    /// </summary>
    void SetupGreedinessSimulations()
    {
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.greedySamplePercentage = 0;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.greedySamplePercentage = 25;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.greedySamplePercentage = 50;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.greedySamplePercentage = 75;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            opt.greedySamplePercentage = 100;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.greedySamplePercentage = 0;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.greedySamplePercentage = 25;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.greedySamplePercentage = 50;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.greedySamplePercentage = 75;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            opt.greedySamplePercentage = 100;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.greedySamplePercentage = 0;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.greedySamplePercentage = 25;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.greedySamplePercentage = 50;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.greedySamplePercentage = 75;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            opt.greedySamplePercentage = 100;
            sim.parameters.Add(opt.greedySamplePercentage);
            sim.parameters.Add(opt.nSamples);
        }));
    }

    /// <summary>
    /// Queues five simulations that vary only nSamples (5, 10, 25, 50, 100) and writes the summary
    /// header. Summary rows use each simulation's index in the list as its number, so entries added
    /// before these would shift the numbering.
    /// </summary>
    void SetupSimulations()
    {
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 5;
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 10;
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 25;
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 50;
            sim.parameters.Add(opt.nSamples);
        }));
        simulations.Add(new Simulation(optimizer, (Simulation sim, MotionOptimizer opt) =>
        {
            opt.nSamples = 100;
            sim.parameters.Add(opt.nSamples);
        }));

        // Seven fixed columns come first. "Params.." heads however many values the delegate
        // recorded, which is one value per row here.
        string[] tokens = {
            "Date", "Time", "Sim #", "Success %", "Avg f", "Avg fps", "Avg fixed fps", "Params.."
        };
        System.IO.File.WriteAllText(logDirectory + "statistics_log.csv", string.Join(",", tokens) + "\n");
    }

    /// <summary>
    /// Runs as the optimizer's betweenFrames callback and acts as the state machine for the whole
    /// run. Each call does exactly one of four things for the current simulation: starts it, rolls
    /// over to a new iteration, dumps the simulation's results, or records one sample. The current
    /// iteration must exist and hold samples before its frameCount reaches iterationDuration.
    /// </summary>
    void onBetweenOptimizerFrames()
    {
        // While CaptureImage has paused the optimizer, nothing advances. LateUpdate resumes the
        // run.
        if (optimizer.paused)
        {
            return;
        }

        // After the last simulation is dumped, currentSimulation equals Count and every later call
        // stops here.
        if (currentSimulation >= simulations.Count)
        {
            return;
        }

        // Setup phase: the callback keeps returning until the optimizer's displayed fitness
        // reaches initialFitnessThreshold.
        if (currentSimulation == -1)
        {
            if (optimizer.resultFitnessDisplay >= initialFitnessThreshold)
            {
                // Saves the physics state of context 0 and the control parameters. Every iteration
                // later restarts from this pose.
                UnityOde.setCurrentOdeContext(0);
                UnityOde.saveOdeState(balancePoseSaveSlot);
                optimizer.saveControlParams();
                currentSimulation = 0;
                Debug.Log("Found good enough balance pose, starting simulation..");
            }
            else
            {
                return;
            }
        }

        Simulation currentSim = simulations[currentSimulation];

        // First call for this simulation: StartSimulation applies its parameters once, and because
        // no iteration exists yet, StartNewIteration only restarts and opens iteration 1.
        if (currentSim.iterations.Count == 0)
        {
            currentSim.StartSimulation();
            StartNewIteration(currentSim);
        }
        else if ((currentSim.iterations.Count < numIterations && currentSim.current.frameCount >= iterationDuration) ||
                (currentSim.iterations.Count < numIterations && currentSim.current.fitnesses.Count > 0 && currentSim.current.frameCount > earlyExitFrame && currentSim.current.fitnesses[currentSim.current.fitnesses.Count - 1] > successfulFitnessThreshold))
        {
            // This branch fires when fewer than numIterations iterations exist and either the
            // running one has iterationDuration frames, or it is past earlyExitFrame with its
            // latest fitness above the threshold. The count includes the running iteration, so
            // with 100 iterations it fires until the 100th has begun. With the defaults (50 and
            // 500) the early clause cannot hold.
            StartNewIteration(currentSim);
        }
        else if (currentSim.iterations.Count >= numIterations && currentSim.current.frameCount >= iterationDuration)
        {
            // The numIterations-th iteration has all its frames. Unlike StartNewIteration, this
            // path neither gathers training data nor captures an image.
            Debug.Log("Dumping info for simulation " + currentSimulation);
            // The last iteration is finished here, and its ball goes before the next simulation.
            DestroyAllBalls();
            // Finishing sets the last iteration's balanced flag and averages before the summary
            // properties read them.
            currentSim.FinishIteration(successfulFitnessThreshold);

            string dateString = System.DateTime.Now.ToShortDateString();
            string timeString = System.DateTime.Now.ToShortTimeString();

            // successPercent is a fraction, not a percentage. For example, 87 balanced out of 100
            // is written as 0.87000.
            var tokens = new List<string>() {
                dateString, timeString, currentSimulation.ToString(), string.Format("{0:f5}",currentSim.successPercent), string.Format("{0:f5}",currentSim.avgFitness), string.Format("{0:f5}",currentSim.avgFps), string.Format("{0:f5}",currentSim.avgFixedFps)
            };

            // Parameter values follow in the order the simulation's delegate added them.
            tokens.AddRange(currentSim.parameters.ConvertAll<string>((object o) => o.ToString()));

            string logContent = string.Join(",", tokens.ToArray()) + "\n";

            System.IO.File.AppendAllText(logDirectory + "statistics_log.csv", logContent);

            if (dumpIterations)
            {
                // One CSV line per iteration, with one fitness value per recorded frame, normally
                // iterationDuration values.
                string[] iterationsCsv = new string[currentSim.iterations.Count];

                for (int i = 0; i < currentSim.iterations.Count; i++)
                {
                    Simulation.Iteration iteration = currentSim.iterations[i];
                    string[] tokens2 = new string[iteration.fitnesses.Count];
                    for (int j = 0; j < iteration.fitnesses.Count; j++)
                    {
                        tokens2[j] = iteration.fitnesses[j].ToString();
                    }

                    iterationsCsv[i] = string.Join(",", tokens2);
                }

                // For example, simulation 3 writes statistics-3.csv in the run folder, replacing
                // any file of that name.
                var filename = string.Format(logDirectory + "statistics-{0}.csv", currentSimulation);

                System.IO.File.WriteAllLines(filename, iterationsCsv);
            }

            // The next callback finds the new simulation with no iterations and starts it. Past
            // the end, the guard at the top stops everything.
            currentSimulation++;
            if (currentSimulation >= simulations.Count)
            {
                Debug.Log("DONE");
            }
        }
        else if (currentSim.current.frameCount < iterationDuration)
        {
            // Sampling branch: one fitness and one fps value per callback. It increments
            // frameCount alongside, so fitnesses.Count equals frameCount, which
            // Simulation.avgFitness relies on.
            currentSim.current.fitnesses.Add(optimizer.resultFitnessDisplay);
            currentSim.current.fpss.Add(fps);

            if (currentSim.current.frameCount == framesBeforeBallThrow)
            {
                // The ball spawns once per iteration, at frame framesBeforeBallThrow (30 by
                // default).
                CreateRandomSphere(targetCharacter.transform.position);
            }

            currentSim.current.frameCount++;
        }

        simulationDisplay = currentSimulation;
        iterationDisplay = currentSim.iterations.Count;
    }

    /// <summary>
    /// Closes the running iteration, if there is one, and opens the next from the saved pose. The
    /// iteration count only grows when an iteration is actually opened, so a capture does not
    /// consume one of the numIterations slots until LateUpdate opens the next.
    /// </summary>
    void StartNewIteration (Simulation simulation)
    {
        // While a screenshot is pending, the rollover is skipped. LateUpdate performs it instead.
        if (capturingImage)
        {
            return;
        }

        if (simulation.iterations.Count > 0)
        {
            // Balls are removed before the iteration is closed and the optimizer restarted, so
            // none carries into the next iteration.
            DestroyAllBalls();

            Simulation.Iteration iteration = simulation.FinishIteration(successfulFitnessThreshold);

            if (optimizer.isMLTraining)
            {
            	bool balanced = iteration.balanced;
            	// The optimizer receives the outcome of the iteration that just ended, as judged
            	// against successfulFitnessThreshold.
            	optimizer.GatherTrainingData(balanced);
            }

            if (captureImageOnFail && !iteration.balanced)
            {
                // Returns without restarting. CaptureImage pauses the optimizer, and LateUpdate
                // restarts and opens the next iteration once the file exists.
                CaptureImage();
                return;       
            }
        }

        // Restart happens before the record is created, so the new iteration's startRealTime
        // excludes the restart work from its avgFixedFps.
        optimizer.Restart(balancePoseSaveSlot);
        simulation.StartNewIteration();
    }

    /// <summary>
    /// Pauses the optimizer and requests a screenshot named after the simulation index and the
    /// failed iteration's 1-based number. For example, the 3rd iteration of simulation 2 gives
    /// statistics_screenshot-2-3.png.
    /// </summary>
    void CaptureImage()
    {
        capturingImage = true;
        captureFinished = false;
        optimizer.paused = true;

        int simId = currentSimulation;
        int iter = simulations[currentSimulation].iterations.Count;

        string filename = string.Format(logDirectory + "statistics_screenshot-{0}-{1}.png", simId, iter);
        
        // If the file already exists, no capture is requested. LateUpdate then finds that file on
        // its next run and resumes at once.
        if (File.Exists(filename))
        {
            Debug.LogError("Screenshot file already exists.");
        }
        else
        {
            Debug.Log("Starting to capture screenshot '" + filename + "'");
            // The screenshot is written later, not by this call, so completion is detected by
            // polling for the file in LateUpdate.
            Application.CaptureScreenshot(filename);
        }
    }

    /// <summary>
    /// Polls each frame for the pending screenshot. It rebuilds the same file name as CaptureImage,
    /// which holds because no iteration is added while the optimizer is paused.
    /// </summary>
    void LateUpdate()
    {
        if (capturingImage)
        {
            int simId = currentSimulation;
            int iter = simulations[currentSimulation].iterations.Count;

            string filename = string.Format(logDirectory + "statistics_screenshot-{0}-{1}.png", simId, iter);

            if (File.Exists(filename))
            {
                Debug.Log("Finished capturing screenshot '" + filename + "'");
                capturingImage = false;
                captureFinished = true;
                optimizer.paused = false;
                // Does the restart and iteration start that StartNewIteration skipped when it
                // diverted to the capture.
                optimizer.Restart(balancePoseSaveSlot);
                
                Simulation currentSim = simulations[currentSimulation];
                currentSim.StartNewIteration();
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        // Calculate fps
        double timeNow = Time.realtimeSinceStartup;
        // Real time is used, so the measurement ignores Time.timeScale and pauses of simulated
        // time.
        double deltaTime = timeNow - this.previousTime;
        this.previousTime = Time.realtimeSinceStartup;
        
        // Measure average fps
        this.frameCount++;
        this.dt += deltaTime;
        // The fps value is refreshed about four times a second. For example, 16 frames over 0.26 s
        // gives fps ≈ 61.5, and dt keeps the 0.01 s surplus for the next window.
        if (this.dt > 1.0 / this.updateRate)
        {
            this.fps = (double)frameCount / this.dt; 
            this.frameCount = 0;
            this.dt -= 1.0 / this.updateRate;
        }
    }

    /// <summary>
    /// The throw direction is a random heading around the vertical. The ball starts 3 units out and
    /// 2 up from the character, moving at 5 units per second back toward it. At angle 0 the offset
    /// is (3, 2, 0) with velocity (-5, 0, 0); at 180 they are (-3, 2, 0) and (5, 0, 0).
    /// </summary>
    private void CreateRandomSphere(Vector3 target)
    {
        float randAngle = UnityEngine.Random.Range(0.0f, 360.0f);

        Quaternion randRot = Quaternion.AngleAxis(randAngle, Vector3.up);

        Vector3 position = targetCharacter.transform.position + randRot * new Vector3(3f, 2f, 0f);
        Vector3 velocity = randRot * new Vector3(-5f, 0f, 0f);
        // Both bounds are 0.3, so the radius is always 0.3.
        float radius = UnityEngine.Random.Range(0.3f, 0.3f);

        CreateSphere(position, velocity, radius);
    }

    /// <summary>
    /// Throws from the camera's side. The direction is flattened to the ground plane, so the ball
    /// starts 3 units toward the camera and 2 up, and flies horizontally at 5 units per second.
    /// </summary>
    private void CreateSphereFromCamera(Vector3 target)
    {
        Vector3 dirToCamera = Camera.main.transform.position - target;
        dirToCamera.y = 0.0f;
        // If the camera is straight above the target, the flattened vector is zero and Normalize
        // leaves it zero. The ball then spawns 2 up with no velocity.
        dirToCamera.Normalize();

        Vector3 position = targetCharacter.transform.position + dirToCamera * 3 + Vector3.up * 2f;
        Vector3 velocity = -5f * dirToCamera;
        float radius = 0.3f;

        CreateSphere(position, velocity, radius);
    }

    /// <summary>
    /// Fixed throw: the ball starts 2 units along -x and 2 up from the character, moving along +x
    /// at 5 units per second, with radius 0.2.
    /// </summary>
    private void CreateSphere()
    {
        Vector3 sphereLoc = targetCharacter.transform.position;
        sphereLoc.x = sphereLoc.x - 2;
        sphereLoc.y = sphereLoc.y + 2;

        Vector3 dir = new Vector3(5, 0, 0);

        CreateSphere(sphereLoc, dir, 0.2f);
    }

    /// <summary>
    /// Builds a ball as an OdeBody with a sphere geometry of density 400. It places the ball, syncs
    /// its transform, and sets its velocity through the body id. The "Ball" tag is what
    /// DestroyAllBalls searches for.
    /// </summary>
    private void CreateSphere(Vector3 position, Vector3 velocity, float radius)
    {
        // The change is bracketed by selecting the ALLTHREADS context and restoring context 0
        // afterwards, the same way DestroyAllBalls does.
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);

        GameObject sphere = new GameObject();
        sphere.tag = "Ball";
        OdeBody sphereBody = sphere.AddComponent<OdeBody>();
        OdeGeomSphere sphereGeom = sphere.AddComponent<OdeGeomSphere>();
        sphereGeom.radius = radius;
        sphereGeom.SetDensity(400);
        sphereBody.position = position;

        sphereBody.updateTransfromFromPhysics();

        UnityOde.odeBodySetLinearVel(sphereBody.BodyId, velocity.x, velocity.y, velocity.z);

        UnityOde.saveOdeState();
        UnityOde.setCurrentOdeContext(0);
    }

    private bool CollidesWithGround(params int[] bodyIds)
    {
        // The cast picks the IEnumerable overload. Passing the int[] unchanged would bind to this
        // params overload again.
        return CollidesWithGround((IEnumerable<int>)bodyIds);
    }

    /// <summary>
    /// Returns true when any current contact pairs ground body 0 with one of the given ids. For
    /// example, with ids {7, 9}, a contact (0, 7) counts but (7, 9) does not. An id of 0 in the
    /// list never counts as a target.
    /// </summary>
    private bool CollidesWithGround(IEnumerable<int> bodyIds)
    {
        int contactCount = UnityOde.odeGetContactCount();
        for (int i = 0; i < contactCount; i++)
        {
            int b1;
            int b2;
            Vector3 pos = Vector3.zero;
            Vector3 normal = Vector3.zero;
            Vector3 vel = Vector3.zero;
            UnityOde.odeGetContactInfo(i, out b1, out b2, out pos, out normal, out vel);

            int groundId = 0;

            bool hitsGround = b1 == groundId || b2 == groundId;
            bool hitsTarget = bodyIds.Any(b => b != groundId && (b == b1 || b == b2));

            if (hitsGround && hitsTarget)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true when some contact involves the given body on one side and a bone of
    /// optimizer.rig on either side.
    /// </summary>
    private bool CollidesWithCharacter(OdeBody body)
    {
        int contactCount = UnityOde.odeGetContactCount();
        for (int i = 0; i < contactCount; i++)
        {
            int b1;
            int b2;
            Vector3 pos = Vector3.zero;
            Vector3 normal = Vector3.zero;
            Vector3 vel = Vector3.zero;
            UnityOde.odeGetContactInfo(i, out b1, out b2, out pos, out normal, out vel);

            if (b1 == body.BodyId || b2 == body.BodyId)
            {
                foreach (var b in optimizer.rig.bones)
                {
                    if (b1 == b.rb.BodyId || b2 == b.rb.BodyId)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Removes every object tagged "Ball" within the same ALLTHREADS bracket as CreateSphere.
    /// DestroyImmediate makes the removal take effect before the state save and the restart that
    /// follow, which deferred Destroy would not.
    /// </summary>
    private void DestroyAllBalls()
    {
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        var balls = GameObject.FindGameObjectsWithTag("Ball");
        foreach (var ball in balls)
        {
            GameObject.DestroyImmediate(ball);
        }
        UnityOde.saveOdeState();
        UnityOde.setCurrentOdeContext(0);
    }

    /// <summary>
    /// Holds one parameter setting and the iterations run under it. The delegate applies the
    /// setting to the shared optimizer and records it for the CSV, and the properties summarise the
    /// finished iterations.
    /// </summary>
    class Simulation
    {
        /// <summary>
        /// Implementations both set optimizer fields and append the values to sim.parameters.
        /// </summary>
        public delegate void SetOptimizerParameters(Simulation sim, MotionOptimizer opt);
        /// <summary>
        /// The last entry is the running iteration, exposed as current.
        /// </summary>
        public List<Iteration> iterations = new List<Iteration>();
        public List<System.Object> parameters = new List<object>();

        SetOptimizerParameters paramDelegate = null;
        MotionOptimizer optimizer;

        /// <summary>
        /// The delegate is stored here and runs only when StartSimulation is called.
        /// </summary>
        public Simulation(MotionOptimizer optimizer, SetOptimizerParameters func)
        {
            this.optimizer = optimizer;
            this.paramDelegate = func;
        }

        public float successPercent
        {
            get
            {
                // This is a fraction between 0 and 1, computed as balanced iterations over all
                // iterations. With no iterations it is 0/0 in float, which gives NaN.
                return iterations.Count(i => i.balanced) / (float)iterations.Count;
            }
        }

        public double avgFitness
        {
            get
            {
                if (iterations.Count == 0)
                {
                    return 0.0;
                }

                // The divisor uses the first iteration's frameCount, so the result equals the
                // plain mean only when every iteration recorded the same number of samples. For
                // example, 100 iterations of 50 frames give 5000 values.
                int nTotalFitnessValues = iterations.Count * iterations[0].frameCount;
                double sumOfFitnessValues = iterations.Sum(i => i.fitnesses.Sum());
                return sumOfFitnessValues / nTotalFitnessValues;
            }
        }

        public double avgFps
        {
            get
            {
                if (iterations.Count == 0)
                {
                    return 0.0;
                }

                // This is the mean of per-iteration means of the sampled fps, so each iteration
                // weighs the same.
                return iterations.Average(i => i.avgFps);
            }
        }

        public double avgFixedFps
        {
            get
            {
                if (iterations.Count == 0)
                {
                    return 0.0;
                }

                // Each iteration's value is its callback count per real second. This averages
                // them.
                return iterations.Average(i => i.avgFixedFps);
            }
        }

        /// <summary>
        /// Counts this simulation's own iterations. It is separate from the component's
        /// numIterations field, which sets the target.
        /// </summary>
        public int numIterations
        {
            get
            {
                return iterations.Count;
            }
        }

        public Iteration current
        {
            get
            {
                // Returns null when no iteration exists yet. Callers reach it only after the first
                // iteration has been opened.
                return iterations.LastOrDefault();
            }
        }

        /// <summary>
        /// Runs the delegate once per simulation. A second call would append the parameters to the
        /// CSV columns again.
        /// </summary>
        public void StartSimulation()
        {
            if (paramDelegate != null)
            {
                paramDelegate(this, optimizer);
            }
        }

        public Iteration StartNewIteration()
        {
            Debug.Log("Starting new iteration");

            Iteration iteration = new Iteration();
            iteration.startTime = System.DateTime.Now;
            iteration.startRealTime = Time.realtimeSinceStartup;
            iteration.frameCount = 0;

            iterations.Add(iteration);

            return iteration;
        }

        /// <summary>
        /// Needs a current iteration with at least one fitness sample; otherwise indexing and
        /// Average throw. It marks the iteration balanced if the last fitness is at or above
        /// fitnessThreshold.
        /// </summary>
        public Iteration FinishIteration(double fitnessThreshold)
        {
            Debug.Log("Finishing frame: " + (current.fitnesses.Count - 1));

            double lastFitness = current.fitnesses[current.fitnesses.Count - 1];
            if (lastFitness >= fitnessThreshold)
            {
                current.balanced = true;
            }

            current.avgFitness = current.fitnesses.Average();
            current.avgFps = current.fpss.Average();
            // Frames divided by real seconds since the iteration opened. For example, 50 frames
            // over 2.5 s gives 20.
            current.avgFixedFps = current.frameCount / (Time.realtimeSinceStartup - current.startRealTime);

            Debug.Log("Finishing current iteration: " + (current.balanced ? "SUCCESS" : "FAILED") + " (last fitness: " + lastFitness + ") (avg fitness: " + current.avgFitness);

            return current;
        }

        /// <summary>
        /// Per-iteration record. The sample lists are filled by the callback, and the averages and
        /// balanced flag are set by FinishIteration.
        /// </summary>
        public class Iteration
        {
            public List<double> fitnesses = new List<double>();
            public List<double> fpss = new List<double>();
            public double avgFitness;
            public double avgFps;
            public double avgFixedFps;
            public bool balanced = false;
            public DateTime startTime;
            public float startRealTime;
            public int frameCount;
            
        }
    }
}
