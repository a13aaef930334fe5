/*
 * Replays saved optimizer dumps for inspection: the GUI slider picks a clip offset, and
 * FixedUpdate reloads "dumps/<prefix><offset>.dump" whenever the offset or chosen guess changes,
 * restarting and stepping the optimizer once. A chosen machine-learning guess is then forced as
 * the best sample, or a mouse pick on the SOMVisualizer samples that grid cell. Each later fixed
 * step plays the best result forward. Start must initialize the optimizer before any loading.
 */
using UnityEngine;

public class ViewSavedDump : MonoBehaviour {

    ReferenceMotionOptimizer motionOptimizer;
    LearnedGuesses learnedGuesses;
    bool somSampled = false;
    public float sliderValue;

    public int clipOffsetFrames = -1;
    public int viewMLGuessIndex = -1;
    /// <summary>
    /// Starting at -10 differs from the -1 defaults, so the first active FixedUpdate always loads a
    /// dump.
    /// </summary>
    int lastClipOffsetFrames = -10;
    int lastViewMLGuessIndex = -10;

    int framesToSkip = 10;

    public string saveToFilePrefix = string.Empty;

    // Use this for initialization
    void Start ()
    {
        motionOptimizer = GetComponent<ReferenceMotionOptimizer>();
        motionOptimizer.initialize();
        learnedGuesses = GetComponent<LearnedGuesses>();
    }

    void FixedUpdate ()
    {
        // Skips the first ten fixed updates before any dump is loaded.
        if (framesToSkip > 0) {
            framesToSkip--;
            return;
        }

        if (lastClipOffsetFrames != clipOffsetFrames || lastViewMLGuessIndex != viewMLGuessIndex) {
            // A new clip clears the guess and SOM selection made for the previous dump.
            if (lastClipOffsetFrames != clipOffsetFrames) {
                viewMLGuessIndex = -1;
                somSampled = false;
            }
            motionOptimizer.loadStateFromFile("dumps/"+saveToFilePrefix + clipOffsetFrames + ".dump");
            motionOptimizer.iterativeOptimizeStart();
            motionOptimizer.iterativeOptimizeStep();
            // Forced only outside SOM sampling and for an index in [0, nMachineLearningGuesses).
            if (!learnedGuesses.somSampling() && viewMLGuessIndex >= 0 && 
                viewMLGuessIndex < GetComponent<LearnedGuesses>().nMachineLearningGuesses) {
                motionOptimizer.forceSampleAsBest(viewMLGuessIndex);
            }
            lastClipOffsetFrames = clipOffsetFrames;
            lastViewMLGuessIndex = viewMLGuessIndex;
        }
        if (Input.GetMouseButton(0)) {
            SOMVisualizer v = GetComponent<SOMVisualizer>();
            if (v != null) {
                float r = 0, c = 0;
                if (v.pickedRowCol(ref r, ref c)) {
                    // Reloading first makes the SOM sample start from the dump, not from earlier
                    // playback.
                    motionOptimizer.loadStateFromFile("dumps/"+saveToFilePrefix + clipOffsetFrames + ".dump");
                    motionOptimizer.iterativeOptimizeStart();
                    motionOptimizer.iterativeOptimizeStep();
                    motionOptimizer.somSampleTest(r, c);
                    somSampled = true;
                }
            }
        }

        // Without a selection the loaded state is left as is, not played.
        if (viewMLGuessIndex >= 0 || somSampled) {
            motionOptimizer.playBestResultStep();
        }
	}

    public void OnGUI() {
        if (!learnedGuesses.somSampling()) {
            if (viewMLGuessIndex > 0 && GUI.Button(new Rect(10, 20, 100, 50), "Prev guess")) {
                viewMLGuessIndex--;
            }
            if (viewMLGuessIndex < GetComponent<LearnedGuesses>().nMachineLearningGuesses - 1 && 
                GUI.Button(new Rect(110, 20, 100, 50), "Next guess")) {
                viewMLGuessIndex++;
            }
        }

        sliderValue = GUI.HorizontalSlider(new Rect(10, 10, 800, 30), sliderValue, 1.5f, 200f);
        // The cast truncates, so a slider value of 37.9 loads dump 37.
        clipOffsetFrames = (int)sliderValue;
    }
}
