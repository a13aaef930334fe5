/*
 * Describes one data-collection run and advances its rounds. startSimulating hands the sample
 * prefix and run count to the optimizer. Each startNewSimulationRound loads the next file from a
 * cyclic list when one is set. It can also step a named field on goals of a named type through
 * evenly spaced values by reflection. It rebuilds optimizer.simulationContext and restarts the
 * editor's simulation, keeping optimizer state only inside a sweep cycle.
 */
using UnityEngine;
using System.Linq;
using System.Reflection;

public class DataCollectionRun : MonoBehaviour {

    public string[] simulationRoundFilenames;

    public string sampleFilePrefix = "samples_";

    /// <summary>
    /// Starts at -1 so the first increment selects file 0; currentMotionGoalPropertyStep works the
    /// same way.
    /// </summary>
    int currentSimulationRelativeRound = -1;

    public int numRuns = 50;

    public string modifiedMotionGoalClass = string.Empty;
    public string modifiedMotionGoalField = string.Empty;
    public float motionGoalPropertyLowerLimit;
    public float motionGoalPropertyUpperLimit;
    public int motionGoalPropertySteps;
    int currentMotionGoalPropertyStep = -1;

    public bool keepOptimizerStateOnGoalChange = true;

    public void startSimulating(PoseMotionOptimizer optimizer) {
        optimizer.sampleFilePrefix = sampleFilePrefix;
        optimizer.runsLeft = numRuns;
    }
    public bool startNewSimulationRound(PoseMotionOptimizer optimizer, PoseAnimationEditor editor,
        DataRuns dataRuns, bool neverKeepOptimizerState) 
    {
        bool keepState = false;
        if(this.simulationRoundFilenames.Length > 0) {
            // Runs before the sweep, so the context it writes is the one the sweep step prefixes.
            loadNextSimulationRound(optimizer, editor);
        }
        // The sweep is active only when a class name is set and at least one step is configured.
        if(modifiedMotionGoalClass.Length > 0 && motionGoalPropertySteps > 0) {
            currentMotionGoalPropertyStep++;
            // Wrapping back to the first step always drops optimizer state; steps inside a cycle
            // follow keepOptimizerStateOnGoalChange.
            if(currentMotionGoalPropertyStep >= motionGoalPropertySteps) {
                currentMotionGoalPropertyStep = 0;
                keepState = false;
            }   else {
                keepState = this.keepOptimizerStateOnGoalChange;
            }
            // Step s maps to lower+s/(steps-1)*(upper-lower). For example, limits 0..1 with 5
            // steps give 0, 0.25, 0.5, 0.75, 1.
            float goalPropertyValue = motionGoalPropertyLowerLimit+((float)currentMotionGoalPropertyStep)/((float)motionGoalPropertySteps-1)*(motionGoalPropertyUpperLimit-motionGoalPropertyLowerLimit);
            bool goalFound = false;
            foreach(MotionGoal goal in optimizer.goals) {
                System.Type type = goal.GetType();
                // Matched by the type's simple name, and every matching goal gets the new value.
                if(!type.Name.Equals(modifiedMotionGoalClass)) {
                    Debug.Log("Not change motion goal: "+type.Name);
                    continue;
                }
                // The field is looked up by name on the goal's runtime type and set to the float
                // step value.
                FieldInfo field = type.GetField(modifiedMotionGoalField);
                field.SetValue(goal, goalPropertyValue);
                dataRuns.recordRunLog("Set field "+field.Name+" to "+goalPropertyValue+
                                      "(Min: "+motionGoalPropertyLowerLimit+" max: "+motionGoalPropertyUpperLimit+")");
                goalFound = true;
            }
            if(!goalFound) {
                Debug.LogError("Could not find motion goal to change: "+modifiedMotionGoalClass);
            }
            // Adds "field=value_" to the front of the context written by the file load.
            optimizer.simulationContext = modifiedMotionGoalField+"="+goalPropertyValue+"_"+optimizer.simulationContext;
        }
        // A caller's request overrides any keep decision made above.
        if(neverKeepOptimizerState) {
            keepState = false;
        }
        // Tests the configured numRuns, not the optimizer's remaining count; a run with numRuns 0
        // never starts a round.
        if(numRuns > 0) {
            dataRuns.recordRunLog("- Round, runs left: "+optimizer.runsLeft+" keep state: "+keepState);
            editor.restartSimulation(keepState);
            return true;
        }   else {
            dataRuns.recordRunLog("- No round");
            return false;
        }
    }


    /// <summary>
    /// Cycles through simulationRoundFilenames and loads the selected file into the editor. It
    /// returns false on the call that wraps back to the first file.
    /// </summary>
    private bool loadNextSimulationRound(PoseMotionOptimizer optimizer, PoseAnimationEditor editor) {
        bool continues = true;
        currentSimulationRelativeRound++;
        if(currentSimulationRelativeRound >= simulationRoundFilenames.Length) {
            currentSimulationRelativeRound = 0;
            optimizer.simulationContext += "1";
            continues = false;
        }

        optimizer.simulationContext += "0";
        string simulationRoundFilename = simulationRoundFilenames[currentSimulationRelativeRound];
        editor.loadToSimulation(simulationRoundFilename);
        Debug.Log("Load to simulation from file: "+simulationRoundFilename);

        // Replaces the whole context with filename, separator, runsLeft and separator, then "1"
        // while the pass continues or "0" on wrap.
        optimizer.simulationContext = simulationRoundFilename+optimizer.recordSeparator+optimizer.runsLeft+optimizer.recordSeparator;
        optimizer.simulationContext += continues?"1":"0";

        return continues;
    }

}
