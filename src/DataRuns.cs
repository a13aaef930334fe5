/*
 * Sequences the enabled DataCollectionRun components on the same GameObject and appends progress
 * lines to a log file. startNewSimulation moves to the next run and starts its first round without
 * kept optimizer state. If that round cannot start, it moves on again, until the index passes the
 * last run. startNewSimulationRound hands each later round to the current run.
 */
using UnityEngine;
using System.Linq;

using System.IO;

/**
 * Aggregate collection of data collection runs, directing them.
 * Supports always only one data collection run object on at one time.
 */
public class DataRuns : MonoBehaviour {

    public int currentRunIndex;

    DataCollectionRun[] dataCollectionRuns;

    public string runLogFilename = "dataRunLog.txt";

	// Use this for initialization
	void Start () {
        var runs = GetComponents(typeof(DataCollectionRun));
        // Only runs enabled at Start are kept, in component order.
        dataCollectionRuns = runs.Cast<DataCollectionRun>().Where(g=>g.enabled).ToArray();
	}

    /**
     * Start new simulation for current run index (use recordRunLog function)
     */
    public bool startNewSimulation(PoseMotionOptimizer optimizer, PoseAnimationEditor editor, bool first) {
        // With first set, the current index is used as is, so the first call starts at whatever
        // currentRunIndex holds, 0 by default.
        if(!first) {
            currentRunIndex++;
        }   else {
            recordRunLog(string.Empty);
            recordRunLog("Collection started");
        }
        if(currentRunIndex >= dataCollectionRuns.Length) {
            recordRunLog("Collection finished");
            return false;
        }   else {
            DataCollectionRun collectionRun = dataCollectionRuns[currentRunIndex];
            recordRunLog("Starting simulation: "+collectionRun.sampleFilePrefix+" index: "+currentRunIndex);
            collectionRun.startSimulating(optimizer);
            bool runStartSucceeded = startNewSimulationRound(optimizer, editor, true);
            if(!runStartSucceeded) {
                // Recurses to skip runs whose first round does not start, for example when numRuns
                // is 0.
                return this.startNewSimulation(optimizer, editor, false);
            }
            return true;
        }
    }

    public bool startNewSimulationRound(PoseMotionOptimizer optimizer, PoseAnimationEditor editor, bool neverKeepOptimizerState) {
        // currentRunIndex must be inside the array, which holds while startNewSimulation has
        // returned true.
        DataCollectionRun collectionRun = dataCollectionRuns[currentRunIndex];
        return collectionRun.startNewSimulationRound(optimizer, editor, this, neverKeepOptimizerState);
    }

    public void recordRunLog(string text) {
        Debug.Log("Data Run: "+text);
        // An empty filename keeps logging to the console only.
        if(runLogFilename.Length == 0) {
            return;
        }
        // Create a writer and open the file:
        StreamWriter logFile = new StreamWriter(runLogFilename, true);

        try {
            logFile.WriteLine(text);
        }
        finally {
            logFile.Close();
        }

    }
}
