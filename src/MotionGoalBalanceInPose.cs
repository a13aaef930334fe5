/*
 * Scores a character for holding a target pose read from poseFile while staying upright and
 * balanced, with a smaller term for being upright and high. Each frame yields a root-tilt angle, a
 * squared joint-angle deviation from the pose, pelvis height tests and a check that no forbidden
 * bone touches body id 0. Maxima, products and means reduce these per-frame values to three
 * weighted fitness terms. The output vector is rebuilt from the frame closest to the pose. Init
 * must run first, since loading the pose needs the rig.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;
using RennoVex;

public class MotionGoalBalanceInPose : MotionGoal
{
    private const int windowSize = 3;
    List<List<Vector3> > paths = new List<List<Vector3>>();
    List<Color> pathColors = new List<Color>();

    public string poseFile;
    public double fullBodyWeight = 1;
    public double upperBodyOnlyWeight = 0.1f;
    public double getUpWeight = 0.01f;
    public float poseAngleStd = 20;
    public float upAngleStd = 5f;
    public Vector2 getUpAngleThresholds = new Vector2(30f, 40f);
    public float comStd = 0.1f;
    public double angleError;
    public double upAngleError;
    public double comDevDisplay;
    public float pelvisYTarget = 0.5f;
    public float pelvisYTargetSd = 0.2f;
    public Vector2 getUpPelvisTarget = new Vector2(0.7f, 0.8f);
    public Vector2 balancePelvisTarget = new Vector2(0.3f, 0.4f);
    public float meanPelvisYDisplay;
    public double pelvisYErrDisplay;
    public double upperBodyFitnessDisplay;
    public double fullBodyFitnessDisplay;
    public double getUpFitnessDisplay;
    [HideInInspector]
    public float[] targetAngles;
    [HideInInspector]
    public float[] angles;
    [HideInInspector]
    public Vector3 localUp;
    int minFrames = 10, goodEnoughFrames = 15;

    Rig rig;

    /// <summary>
    /// Bones that may not touch body id 0; any such contact sets that frame's contact fitness to 0.
    /// </summary>
    HashSet<HumanBodyBones> notAllowed = new HashSet<HumanBodyBones>{
        HumanBodyBones.Hips,
        HumanBodyBones.LeftHand,
        HumanBodyBones.RightHand,
        HumanBodyBones.Chest,
        HumanBodyBones.LeftLowerLeg,
        HumanBodyBones.RightLowerLeg,
        HumanBodyBones.LeftUpperLeg,
        HumanBodyBones.RightUpperLeg,
        HumanBodyBones.LeftLowerArm,
        HumanBodyBones.RightLowerArm,
        HumanBodyBones.LeftUpperArm,
        HumanBodyBones.RightUpperArm
    };

    public override void Init(Rig rig)
    {
        this.rig = rig;
        // One slot per rig freedom for the joint deviations plus one for the tilt angle, matching
        // the values pushed in updateOutputs.
        outputVariables = new float[rig.GetRigNumFreedoms () + 1];
        try{
            loadTargetAnglesAndUpVector(poseFile);
        }
        catch(Exception e) 
        {
            // Logs and rethrows, so a missing or malformed pose file stops Init.
            Debug.LogError("MotionGoalBalanceInPose pose loading failed!");
            throw e;
        }
    }

    static Vector3 centerOfMass(ResultFrame frame){
        float sum = 0f;
        Vector3 com = Vector3.zero;

        for (int i = 0; i < frame.nNodes; ++i) {
            sum += frame.masses[i];
            com += frame.masses[i] * frame.positions[i];
        }
        com *= 1f / sum;
        return com;
    }

    static float comVariance(IEnumerable<ResultFrame> frames){
        float x0 = frames.Average (f => centerOfMass (f).x);
        float y0 = frames.Average (f => centerOfMass (f).y);
        float z0 = frames.Average (f => centerOfMass (f).z);
        return frames.Average (f => {
            Vector3 comDiff = centerOfMass (f)-new Vector3(x0, y0, z0);
            return Vector3.Dot(comDiff, comDiff);
        });
    }

    private double computeGroundContactFitness(ResultFrame f){
        for (int ci = 0; ci < f.contacts.Length; ++ci) {
            ResultFrame.Contact c = f.contacts [ci];
            // Only contacts involving body id 0 are checked, and either side may hold the
            // forbidden bone; the first match returns 0, otherwise the frame scores 1.
            if (c.bodyId1 == 0 || c.bodyId2 == 0) {
                if (rig.odeBodyIdToBoneData.ContainsKey (c.bodyId1)) {
                    Rig.BoneData bone = rig.odeBodyIdToBoneData [c.bodyId1];
                    if (notAllowed.Contains (bone.mecanimBone)) {
                        return 0.0;
                    }
                }
                if (rig.odeBodyIdToBoneData.ContainsKey (c.bodyId2)) {
                    Rig.BoneData bone = rig.odeBodyIdToBoneData [c.bodyId2];
                    if (notAllowed.Contains (bone.mecanimBone)) {
                        return 0.0;
                    }
                }
            }
        }
        return 1.0;
    }

    public override void updateOutputs(Rig rig, ResultFrame[] frames, int nFrames)
    {
        initOutputPushing ();
        if (nFrames == 0) {
            for (int i = 0; i < nTargets; ++i)
                outputVariables [i] = 30000f;
            errorDisplay = 0f;
            return;
        }

        List<Vector3> path = null;
        if (visualize) {
            path = new List<Vector3>();
        }

        float tiltDev = 0f;
        float mindev = float.MaxValue;
        float meanPelvisY = 0f;
        float sqPelvisYError = 0f;
        double maxUpperBodyFit = 0;
        double maxFullBodyFit = 0;
        double maxGetUpFit = 0;
        double maxBalanceCondition = 1;
        for (int f = 0; f < nFrames; f++) {
            ResultFrame frame = frames [f];
            // Root tilt in degrees, found by rotating the normalized localUp with the root
            // rotation.
            var tiltedUp = frame.rotations [0] * localUp;
            float angle = Vector3.Angle (tiltedUp, new Vector3 (0, 1, 0));//in range [0,180]: assume mapping to radians [0, Pi] is linear
            tiltDev += angle * angle;
            // The get-up tilt test uses the 30 to 40 degree band from getUpAngleThresholds.
            double tiltedBodyFit = Utils.dualSoftThresholdLt (angle, getUpAngleThresholds.x, getUpAngleThresholds.y);

            float devFromPose = 0f;
            for (int i = 0; i < targetAngles.Length; i++) {
                float tmp = targetAngles [i] - frame.motorAngles [i];
                devFromPose += tmp * tmp;
            }
            // A new closest frame restarts the pushed outputs, so they hold that frame's per-joint
            // deviations in poseAngleStd units and its tilt in upAngleStd units; since mindev
            // starts at float.MaxValue, the first frame with a finite deviation qualifies.
            if (devFromPose < mindev) {
                initOutputPushing ();
                for (int i = 0; i < targetAngles.Length; i++) {
                    float tmp = (targetAngles [i] - frame.motorAngles [i]) / poseAngleStd;
                    pushOutputFloat (tmp);
                }
                pushOutputFloat (angle / upAngleStd);
            }
            mindev = Math.Min (mindev, devFromPose);

            meanPelvisY += frame.positions [0].y;
            float yTmp = frame.positions [0].y - pelvisYTarget;
            // Only pelvis heights below pelvisYTarget count as error: 0.4 against 0.5 adds 0.01,
            // while 0.7 adds 0.
            yTmp = Mathf.Min (0, yTmp);
            sqPelvisYError += yTmp * yTmp;

            double getUpBodyHeightCondition = Utils.dualSoftThresholdGt (frame.positions [0].y, getUpPelvisTarget.x, getUpPelvisTarget.y);
            double balBodyHeightCondition = Utils.dualSoftThresholdGt (frame.positions [0].y, balancePelvisTarget.x, balancePelvisTarget.y);
            // Multiplied over all frames, so it stays near 1 only if every frame clears the 0.3 to
            // 0.4 balance height band.
            maxBalanceCondition *= balBodyHeightCondition;
            double groundContactFitness = computeGroundContactFitness(frame);
            maxUpperBodyFit = Math.Max (groundContactFitness, maxUpperBodyFit);
            maxGetUpFit = Math.Max (maxGetUpFit, tiltedBodyFit * getUpBodyHeightCondition * groundContactFitness);
            // Gaussian on the summed squared pose deviation: 400 with poseAngleStd 20 gives
            // exp(-0.5), about 0.61.
            maxFullBodyFit = Math.Max (maxFullBodyFit, groundContactFitness*balBodyHeightCondition * Math.Exp(-0.5f*(devFromPose/(poseAngleStd*poseAngleStd))));

        }
        meanPelvisY /= nFrames;

        rig.getCurrentSteppedPoseFromCharacter(ref angles);
        float comVar = comVariance (frames.Take (nFrames));
        // Turns the best frame's summed squared deviation into a mean per joint, which angleError
        // shows as its square root.
        mindev /= targetAngles.Length;
        tiltDev /= nFrames;
        sqPelvisYError /= nFrames;
        // Tilt enters as the mean squared angle, so a value of 25 with upAngleStd 5 gives a factor
        // of exp(-0.5).
        double upperBodyFit = maxBalanceCondition * Math.Exp(-0.5f*(tiltDev/(upAngleStd*upAngleStd)));
        double fullBodyFit = maxFullBodyFit * Math.Exp(-0.5f*(comVar/(comStd*comStd)+tiltDev/(upAngleStd*upAngleStd)));

        if (errorDisplayMode == ErrorDisplayMode.CURRENT_BEST) {
            comDevDisplay = Math.Sqrt (comVar);
            angleError = Math.Sqrt (mindev);
            upAngleError = Math.Sqrt (tiltDev);
            meanPelvisYDisplay = meanPelvisY;
            pelvisYErrDisplay = Math.Sqrt (sqPelvisYError);
            upperBodyFitnessDisplay = upperBodyFit;
            fullBodyFitnessDisplay = fullBodyFit;
            getUpFitnessDisplay = maxGetUpFit;
        }

        // Runs shorter than the 10 to 15 frame band scale down the upper-body and full-body terms,
        // while the get-up term is added without that weight.
        double frameCountWeight = Utils.dualSoftThresholdGt (nFrames, minFrames, goodEnoughFrames);
        fitness = frameCountWeight * (upperBodyOnlyWeight * upperBodyFit + fullBodyWeight * fullBodyFit) + getUpWeight * maxGetUpFit;

        if (visualize) {
            paths.Add (path);
            pathColors.Add (visualizationColor);
        }
        testPushedOutputsCount ();
    }
    void loadTargetAnglesAndUpVector(string fileName){
        FileStream fs = new FileStream (fileName, FileMode.Open, FileAccess.Read);
        StreamReader sr = new StreamReader (fs);
        sr.ReadLine(); //skip comment
        int n = int.Parse(sr.ReadLine());
        // A mismatch only logs an error, and loading continues with the n read from the file.
        if (rig.GetRigNumFreedoms () != n)
            Debug.LogError ("Incompatible rig!");
        this.angles = new float[n];
        this.targetAngles = new float[n];
        for (int i=0; i<n; ++i) {
            this.targetAngles[i] = float.Parse(sr.ReadLine(), CultureInfo.InvariantCulture);
        }
        this.localUp.x = float.Parse(sr.ReadLine(), CultureInfo.InvariantCulture);
        this.localUp.y = float.Parse(sr.ReadLine(), CultureInfo.InvariantCulture);
        this.localUp.z = float.Parse(sr.ReadLine(), CultureInfo.InvariantCulture);
        localUp.Normalize ();
    }
}
