/*
 * Scores upright balance as the best single-frame result over a predicted run. Each frame combines
 * the root tilt, found by rotating the local up vector from poseFile with the root rotation, with
 * both legs' deviation from vertical into one angle, which is fed to a RunningMean of windowSize.
 * The smoothed angle and the hip height are then scored with soft thresholds. Init supplies the
 * bone indices and Awake loads the up vector, so poseFile must be set before Awake.
 */
using UnityEngine;
using RennoVex;
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

public class MotionGoalBalance2 : MotionGoal
{
    private const int windowSize = 3;
    public float goodEnoughAngleDev = 10f;
    public float badAngleDev = 40f;
    public float minPelvisY = 0.6f;
    public double meanAngleDevDisplay;
    public double pelvisYDisplay;
    public float currentAngleDisplay;

    public string poseFile;
    int hipBody;
    int thigh1, thigh2, shin1, shin2;
    Vector3 localUp;
    List<List<Vector3>> paths = new List<List<Vector3>> ();
    List<Color> pathColors = new List<Color> ();
    RunningMean meanDev = new RunningMean (windowSize);
    RunningMean meanSqVel = new RunningMean (windowSize);
    public override void Init(Rig rig){
        hipBody = rig.getBoneDataIdxForMecanimPart (HumanBodyBones.Hips);
        shin1 = rig.getBoneDataIdxForMecanimPart (HumanBodyBones.LeftLowerLeg);
        thigh1 = rig.getBoneDataIdxForMecanimPart (HumanBodyBones.LeftUpperLeg);
        shin2 = rig.getBoneDataIdxForMecanimPart (HumanBodyBones.RightLowerLeg);
        thigh2 = rig.getBoneDataIdxForMecanimPart (HumanBodyBones.RightUpperLeg);
    }

    void Awake()
    {
        nTargets = 0;
        loadTargetAnglesAndUpVector (poseFile);
    }

    /// <summary>
    /// Squares the angle in degrees between the vertical and the axis from the lower bone's
    /// position to the higher bone's; a shin-to-thigh axis leaning 20 degrees gives 400.
    /// </summary>
    float getSqAngleDev(ResultFrame frame, int higherPart, int lowerPart){
        var boneAxis = frame.positions[higherPart] - frame.positions[lowerPart];
        boneAxis.Normalize ();
        float angle = Vector3.Angle (boneAxis, new Vector3 (0, 1, 0));
        return angle * angle;
    }

    public override void updateOutputs(Rig rig, ResultFrame[] frames, int nFrames)
    {
        List<Vector3> hipPath = null;
        if (visualize) {
            hipPath = new List<Vector3> ();
        }
        double maxFitness = 0;
        meanDev.reset ();
        meanSqVel.reset ();
        // frames[0] is read before the loop, so at least one frame is needed; this frame-0 tilt is
        // used only for currentAngleDisplay.
        Vector3 tiltedUp = frames [0].rotations [0] * localUp;
        float angle = Vector3.Angle (tiltedUp, new Vector3 (0, 1, 0));//in range [0,180]: assume mapping to radians [0, Pi] is linear
        float currentAngle = angle;//In order to not modify fitness when modifying meanDev
        for (int f = 0; f < nFrames; f++) {
            ResultFrame frame = frames [f];
            var hipPos = frame.positions [hipBody];
            if (hipPath != null) {
                hipPath.Add (hipPos);
            }
            tiltedUp = frame.rotations [0] * localUp;
            angle = Vector3.Angle (tiltedUp, new Vector3 (0, 1, 0));
            // The three squared angles are combined and divided by 3: a tilt of 10 with leg
            // deviations of 20 and 20 gives sqrt(900) / 3 = 10.
            meanDev.putSample ((float)Math.Sqrt (angle * angle + getSqAngleDev (frame, thigh1, shin1) + getSqAngleDev (frame, thigh2, shin2)) / 3.0f);
            var vel = frame.velocities [hipBody];
            meanSqVel.putSample (vel.x * vel.x + vel.z * vel.z);
            double fit = Utils.dualSoftThresholdLt (meanDev.output, goodEnoughAngleDev, badAngleDev);
            // Hip height is tested against a band of minPelvisY ± 0.05, which is 0.55 to 0.65 with
            // the default.
            fit *= Utils.dualSoftThresholdGt (hipPos.y, minPelvisY-0.05, minPelvisY+0.05);
            // Frames before windowSize are not scored, so only samples taken once the window has
            // filled count; with three or fewer frames fitness stays 0.
            if(f>=windowSize){
                if (fit > maxFitness) {
                    maxFitness = fit;
                    if(errorDisplayMode == ErrorDisplayMode.CURRENT_BEST){
                        meanAngleDevDisplay = meanDev.output;
                        pelvisYDisplay = hipPos.y;
                    }
                }
                maxFitness = Math.Max (maxFitness, fit);
            }
        }
        if(errorDisplayMode==ErrorDisplayMode.CURRENT_BEST)
            currentAngleDisplay = currentAngle;
        fitness = maxFitness;

        if (hipPath != null) {
            paths.Add (hipPath);
            pathColors.Add (visualizationColor);
        }
    }

    public override void updateTargets(Rig rig){

    }

    void OnRenderObject()
    {
        if (!visualize || paths.Count == 0)
            return;

        if (UnityEngine.Camera.current.name != "SimulationCamera")
            return;

        GraphUtils.setLineMaterialPass (0, visualizationZTest);
        GL.Begin (GL.LINES);
        for (int i = 0; i < paths.Count; ++i) {
            GL.Color (pathColors[i]);
            var path = paths [i];
            for (int j = 0; j < path.Count - 1; ++j) {
                GL.Vertex (path [j]);
                GL.Vertex (path [j + 1]);
            }
        }
        GL.End ();
        paths.Clear ();
        pathColors.Clear ();
    }

    /// <summary>
    /// The file holds a header line, a count n, n angle lines that are read and discarded, then the
    /// x, y and z of localUp, all in invariant-culture format; localUp is not normalized here.
    /// </summary>
    void loadTargetAnglesAndUpVector(string fileName){
        FileStream fs = new FileStream (fileName, FileMode.Open, FileAccess.Read);
        StreamReader sr = new StreamReader (fs);
        sr.ReadLine(); //skip comment
        int n = int.Parse(sr.ReadLine());
        float[] tmpTargetAngles = new float[n];
        for (int i=0; i<n; ++i) {
            tmpTargetAngles[i] = float.Parse(sr.ReadLine(), CultureInfo.InvariantCulture);
        }
        this.localUp.x = float.Parse(sr.ReadLine(), CultureInfo.InvariantCulture);
        this.localUp.y = float.Parse(sr.ReadLine(), CultureInfo.InvariantCulture);
        this.localUp.z = float.Parse(sr.ReadLine(), CultureInfo.InvariantCulture);
    }
}
