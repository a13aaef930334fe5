/*
 * Keeps a set of hand-authored character poses and fits a dimension reduction over their
 * motor-angle vectors so the reduced space can be browsed with sliders or a 2D plot. Start
 * initializes the optimizer, collects the motored bones, builds the reducer and, if a setup name
 * is given, loads a pose file before passing the reducer to the optimizer. Each pose lives in four
 * parallel lists indexed by currentIdx: poser local rotations, root-relative bone positions, motor
 * angles read from the physics rig, and local-transform snapshots. The add and delete paths change
 * all four together. OnGUI handles editing, file I/O and reducer switching, and maps reduced
 * coordinates back to full motor angles on the physics rig. OnRenderObject draws the recent
 * samples over the plot.
 */
using UnityEngine;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using RennoVex;
using RennoVex.GUIUtils;
using System.Diagnostics;
using System.Globalization;
using Debug=UnityEngine.Debug;

public class DimensionReductionEditor : MonoBehaviour
{
    /// <summary>
    /// Per-bone snapshot of the poser rig's control transforms, with local position and local
    /// rotation at the same bone index. updateStoredPose and load fill both lists together, so
    /// their lengths match.
    /// </summary>
    private class MyPose
    {
        public List<Vector3> positions;
        public List<Quaternion> rotations;
        public MyPose()
        {
            positions = new List<Vector3>();
            rotations = new List<Quaternion>();
        }
        /// <summary>
        /// Reads only positions, so callers that walk rotations with this count rely on both lists
        /// having the same length.
        /// </summary>
        public int Count
        {
            get
            {
                if (positions == null) return 0;
                return positions.Count;
            }
        }
        
        public void clear()
        {
            positions.Clear();
            rotations.Clear();
        }
    }

	public Transform targetCharacter;
	public Poser poser;
    public DimensionReduction dimred;
    DimensionReductionPCA dimredFeature;
	/// <summary>
	/// Requested PCA dimension count. createDimensionReduction caps it at the pose count unless
	/// uniformDeviation is positive.
	/// </summary>
	public int PCANumReduced=4;
	/// <summary>
	/// When true, each pose also contributes its mirrored angle vector, which doubles the sample
	/// count.
	/// </summary>
	public bool mirroring = true;
	public bool displaySliders = true;
	public bool displayGUI = true;
    /// <summary>
    /// Set on mouse-down inside the plot and cleared on mouse-up. While it is set, every mouse
    /// event moves the reduced weights.
    /// </summary>
    bool overGPLVMVis;
	/// <summary>
	/// Per-pose local rotations of the poser bones, parallel to motorAngles, posePartPositions and
	/// storedPoses.
	/// </summary>
	private List<List<Quaternion>> poses = new List<List<Quaternion>>();
    /// <summary>
    /// Per-pose map from poser bone index to world position minus the root bone's world position.
    /// </summary>
    private List<Dictionary<int,Vector3>> posePartPositions = new List<Dictionary<int, Vector3>>();
	private List<Quaternion> meanPose = new List<Quaternion>();
	private List<Quaternion> refPose = new List<Quaternion>();
	int currentIdx = 0;
    /// <summary>
    /// Number of reduced dimensions. GPLVM always uses 2, and 0 makes updateDimensionReduction
    /// return before fitting.
    /// </summary>
    int nReduced = 0;
    int nReducedFeature;
	/// <summary>
	/// One vector per pose with GetRigNumFreedoms entries. These are the rows the reducers are
	/// fitted on.
	/// </summary>
	List<float[] > motorAngles = new List<float[]>();
	List<RennoVex.Rig.BoneData> motoredBones = new List<RennoVex.Rig.BoneData>();
	/// <summary>
	/// Current point in reduced space, one float per reduced dimension, set by the sliders or by
	/// dragging on the plot, then back-projected.
	/// </summary>
	PinnedArray<float> weights;
	public MotionOptimizer optimizer;
    public Rig physicsRig;
    /// <summary>
    /// Becomes true only when updateDimensionReduction reaches its end. It gates the sliders, the
    /// plot, back-projection and handing the reducer to the optimizer.
    /// </summary>
    bool dimredOk = false;
    /// <summary>
    /// Per-dimension bounds of the reduced space from the last fit. They set slider ranges and
    /// normalize plot coordinates.
    /// </summary>
    private PinnedArray<float> minValues;
    private PinnedArray<float> maxValues;
    /// <summary>
    /// When positive, two synthetic samples per degree of freedom are added: the first pose with
    /// that one angle raised or lowered by this amount.
    /// </summary>
    public float uniformDeviation = 0f;
    /// <summary>
    /// Reduced coordinates for every sample row. Only the GPLVM path fills them, and the plot reads
    /// them two floats at a time.
    /// </summary>
    private PinnedArray<float> reducedData;
    public float kernelWidth=1f;
	public enum DimRed
	{
		PCA,
		GPLVM,
	}
	DimRed dimredType = DimRed.GPLVM;
    FileBrowser m_fileBrowser;
    bool showGPLVMVis = true;
    /// <summary>
    /// Loaded in Start when longer than one character. Outside the editor it is resolved two
    /// directories above the data path.
    /// </summary>
    public string standaloneSetupName = "dimred_full.txt";
    bool recordingVideo = false;
    int videoRecordFrame = 0;
    private List<MyPose> storedPoses=new List<MyPose>();
    /// <summary>
    /// Recent 2D points handed in by AddSample, drawn as a connected red line by OnRenderObject.
    /// </summary>
    CircularBuffer<Vector2> gplvmSamples = new CircularBuffer<Vector2>(20);

    /// <summary>
    /// Returns r with src * r == dst, that is, dst expressed relative to src.
    /// </summary>
    Quaternion fromToRotation(Quaternion src, Quaternion dst)
    {
        return Quaternion.Inverse(src) * dst;
    }
    

    /// <summary>
    /// Order matters here: optimizer.rig is read only after initialize, and the reducer object must
    /// exist before load rebuilds and fits it. With a short or empty setup name nothing is loaded,
    /// and the optimizer gets a reducer only when Simulate is switched on after a fit.
    /// </summary>
    void Start()
    {
		optimizer.initialize();
        physicsRig = optimizer.rig;
        foreach (Rig.BoneData bone in physicsRig.bones)
        {
            if (bone.motor!=null)
            {
                motoredBones.Add(bone);
            }
        }
        createDimensionReduction();
        if (standaloneSetupName.Length > 1)
        {
            if (!Application.isEditor) standaloneSetupName = Application.dataPath+"/../../" + standaloneSetupName;
            load(standaloneSetupName);
            optimizer.setDimensionReduction(dimred, dimredFeature);
        }
    }
    
    /// <summary>
    /// Writes a stored snapshot back onto the poser's control transforms, pairing snapshot entry i
    /// with poser bone i. Indexes outside the list, including -1 or any index on an empty list, do
    /// nothing.
    /// </summary>
    void showStoredPose(int idx)
    {
        if (poser == null) return;
        if (idx < 0 || idx >= storedPoses.Count) return;
        for (int i = 0; i < storedPoses[idx].Count;++i)
        {
            Transform boneTransf = poser.rig.bones[i].controlTransform;
            boneTransf.localPosition = storedPoses[idx].positions[i];
            boneTransf.localRotation = storedPoses[idx].rotations[i];
   		}
    }

    
	/// <summary>
	/// Replaces both reducers with empty instances for the current dimredType and resets nReduced.
	/// Nothing is fitted until updateDimensionReduction runs. For PCA with PCANumReduced 4 and 3
	/// poses, nReduced becomes 3. With uniformDeviation positive it stays 4, since synthetic
	/// samples add rows beyond the pose count.
	/// </summary>
	void createDimensionReduction()
    {
        if (dimredType == DimRed.PCA)
        {            
            dimred = new DimensionReductionPCA();
            if (uniformDeviation > 0)
            {
                nReduced = this.PCANumReduced;
            }
            else
            {
                nReduced = Mathf.Min(this.PCANumReduced, poses.Count);
            }
        }
        else if (dimredType == DimRed.GPLVM)
        {
			dimred = new DimensionReductionGPLVM(64);
            DimensionReductionGPLVM gplvm = (DimensionReductionGPLVM)dimred;
            gplvm.setKernelWidth(kernelWidth);
            nReduced = 2;
        }
        dimredFeature = new DimensionReductionPCA();
        // Provisional value that updateDimensionReduction replaces with the feature reducer's own
        // result.
        nReducedFeature = poses.Count;
    }

    /// <summary>
    /// Builds a row-major sample matrix of nSamples rows by nFull columns and fits the reducer on
    /// it. Example with 3 poses, 10 freedoms, mirroring on and uniformDeviation positive: nSamples
    /// = 3*2 + 10*2 = 26. Rows 0-5 interleave each pose with its mirror. Rows 6-25 hold copies of
    /// pose 0 with angle d shifted up in row 6+2d and down in row 7+2d.
    /// </summary>
    private void updateDimensionReduction()
    {
        dimredOk = false;
        if (nReduced == 0) return;
        int nData = motorAngles.Count;
        int nFull = physicsRig.GetRigNumFreedoms();
		// Reallocating these discards the previous slider positions and bounds whenever nReduced
		// changes or a refit happens.
		weights = new PinnedArray<float>(nReduced);
		minValues = new PinnedArray<float>(nReduced);
		maxValues = new PinnedArray<float>(nReduced);        
        int nSamples = nData;
        if (mirroring) nSamples *= 2;
        if (uniformDeviation > 0) nSamples += nFull * 2;
        reducedData = new PinnedArray<float>(nReduced * nSamples);
        // With fewer than two poses the buffers exist but nothing is fitted, so dimredOk stays
        // false and the sliders and plot stay hidden.
        if (nData < 2) return;
		float[] motorAnglesArr=new float[nFull*nSamples];
        Debug.Log("Updating dimension reduction (nPoses = " + nData + ", nFull = " + nFull);
		for (int i = 0; i < nData;++i)
		{
	        if (mirroring)
	        {
				// Pose i takes row 2i and its mirror takes row 2i+1, so each offset is i * nFull *
				// 2.
				Array.ConstrainedCopy(motorAngles[i], 0, motorAnglesArr, i * nFull * 2, nFull);
				float[] motorAnglesMirrored=new float[nFull];
				physicsRig.getMirroredAngles(motorAngles[i],ref motorAnglesMirrored);
                Array.ConstrainedCopy(motorAnglesMirrored, 0, motorAnglesArr, i * nFull * 2 + nFull, nFull);
	        }
	        else
	        {
                Array.ConstrainedCopy(motorAngles[i], 0, motorAnglesArr, i * nFull, nFull);
	        }
		}
        if (uniformDeviation > 0)
        {
            int offSet = nData;
            if (mirroring) offSet *= 2;
            // Steps in pairs after the real rows. For i = offSet + 2d both rows copy pose 0, then
            // only column d is nudged.
            for (int i = offSet; i < nSamples; i += 2)
            {
                Array.ConstrainedCopy(motorAngles[0], 0, motorAnglesArr, i * nFull, nFull);
                Array.ConstrainedCopy(motorAngles[0], 0, motorAnglesArr, (i + 1) * nFull, nFull);
                int dim = (i - offSet) / 2;
                motorAnglesArr[i * nFull + dim] += uniformDeviation;
                motorAnglesArr[(i + 1) * nFull + dim] -= uniformDeviation;
            }
        }
        string dimredstr = "Updating dimred with samples:\n";
        // Logs every sample value, so the message grows with nSamples * nFull.
        for (int i = 0; i < motorAnglesArr.Length; ++i) dimredstr = dimredstr + motorAnglesArr[i] + ", ";
        Debug.Log(dimredstr);
		PinnedArray<float> motorAnglesPinned=new PinnedArray<float>(motorAnglesArr);
        // The row count passed here must equal nSamples, so the layout built above and the array
        // size must stay in step.
        dimred.update(nFull, nReduced, nSamples, motorAnglesPinned);                                        
        // Bounds are read right after the fit. They define the slider ranges and the plot's
        // normalization.
        dimred.getReducedDimensionBounds(minValues, maxValues);
        Debug.Log("Updated dimension reduction with " + nData + " poses and dimensions nFull=" + nFull + " nReduced=" + nReduced);
        string str="Bounds: ";
        for (int i = 0; i < nReduced; ++i) str = str + "min" + i + ": " + minValues[i] + ", max" + i+": "+maxValues[i]+"--";
		Debug.Log(str);
		if (dimredFeature != null)
		{
        	// The feature reducer is refitted on the same pinned buffer, and its returned
        	// dimension count replaces nReducedFeature.
        	nReducedFeature = dimredFeature.update(nFull, nData, 0.95, motorAnglesPinned);
	        Debug.Log("Created feature dimension reduction: ("+nReducedFeature+"/"+nFull+")");
		}
        // GPLVM only: copies out the reduced coordinates, then logs the first motorAngles.Count
        // rows with the full pose each one maps back to.
        DimensionReductionGPLVM gplvm = dimred as DimensionReductionGPLVM;
        if (gplvm!=null)
        {
            gplvm.getReducedData(reducedData);
            string output="Reduced data:\n";
            for (int i = 0; i < motorAngles.Count;++i)
            {
                float x = reducedData[i * 2];
                float y = reducedData[i * 2 + 1];
                var reducedDataTmp=new PinnedArray<float>(new float[]{x,y});
                var backProjectedPose=new PinnedArray<float>(nFull);
                gplvm.reducedToFull(reducedDataTmp, backProjectedPose);
                output += x + ", " + y+" -> ";
                for (int j = 0; j < nFull; ++j) output += backProjectedPose[j] + ", ";
                output += "\n";
            }
            Debug.Log(output);
        }
        dimredOk = true;
    }

    /// <summary>
    /// Applies the current weights to the physics rig by mapping them back to full motor angles. It
    /// does nothing before a successful fit or while the optimizer is running.
    /// </summary>
    void showBackprojectedPose()
    {
        if (!dimredOk) return;
        if (!optimizer.paused) return;
        int nFull = physicsRig.GetRigNumFreedoms();
        PinnedArray<float> backProjectedPose = new PinnedArray<float>(nFull);
        dimred.reducedToFull(weights, backProjectedPose);
        physicsRig.motorAnglesToPose(backProjectedPose.arr,true);
    }
    /// <summary>
    /// Only the first two entries are read, so sample must have at least two elements.
    /// </summary>
    public void AddSample(ref float[] sample)
    {
        gplvmSamples.Add(new Vector2(sample[0], sample[1]));
    }

    
	/// <summary>
	/// Writes one value per line in the order load reads them: pose count, nReduced, and when poses
	/// exist, bone count, four floats per bone per pose, motor count, angles, stored-bone count,
	/// then seven floats per stored bone. After that come the reducer type and the optional
	/// per-pose position maps.
	/// </summary>
	void save(string fileName)
	{
		FileStream stream = new FileStream(fileName, FileMode.Create);
		StreamWriter writer = new StreamWriter(stream);
		writer.WriteLine(poses.Count);
		writer.WriteLine(nReduced);
		if (poses.Count > 0)
		{
			writer.WriteLine(poses[0].Count);
	        for (int i = 0; i < poses.Count;++i)
	        {
				List<Quaternion> pose = poses[i];
				for (int j = 0; j < poses[0].Count;++j)
				{
					writer.WriteLine(pose[j].x);
					writer.WriteLine(pose[j].y);
					writer.WriteLine(pose[j].z);
					writer.WriteLine(pose[j].w);
				}				
			}
			
			writer.WriteLine(motorAngles[0].Length);
	        for (int i = 0; i < motorAngles.Count;++i)
	        {
				float[] angles = motorAngles[i];
				for (int j = 0; j < motorAngles[0].Length;++j)
				{
					writer.WriteLine(angles[j]);
				}				
			}
            // The first snapshot's bone count is written once and used as the count for every
            // stored pose.
            writer.WriteLine(storedPoses[0].Count);
            for (int i = 0; i < storedPoses.Count; ++i)
            {
                MyPose pose=storedPoses[i];
                for (int j = 0; j < pose.Count; ++j)
                {
                    writer.WriteLine(pose.positions[j].x); writer.WriteLine(pose.positions[j].y); writer.WriteLine(pose.positions[j].z);
                    writer.WriteLine(pose.rotations[j].x); writer.WriteLine(pose.rotations[j].y); writer.WriteLine(pose.rotations[j].z); writer.WriteLine(pose.rotations[j].w);
                }
            }
        }
        // The type is written even with zero poses, so load can always read it right after the
        // pose sections.
        writer.WriteLine((int)dimredType);
        // Each map is written as its entry count followed by key and x, y, z lines. load reads
        // this section only when the stream has not ended.
        if (posePartPositions.Count>0)
        {
            for (int i = 0; i < posePartPositions.Count; ++i)
            {
                Dictionary<int, Vector3> positions= posePartPositions[i];
                writer.WriteLine(positions.Count);
                foreach(var kvp in positions)
                {
                    writer.WriteLine(kvp.Key);
                    writer.WriteLine(kvp.Value.x); writer.WriteLine(kvp.Value.y); writer.WriteLine(kvp.Value.z);
                }
            }
        }
        writer.Close();
		stream.Close();
	}

    /// <summary>
    /// Reads four lines as x, y, z, w using invariant culture, matching writeQuaternion.
    /// </summary>
    Quaternion readQuaternion(StreamReader reader)
    {
        Quaternion q = new Quaternion();
        q.x = float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
        q.y = float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
        q.z = float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
        q.w = float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
        return q;
    }
    void writeQuaternion(StreamWriter writer, Quaternion q)
    {
        writer.WriteLine(q.x.ToString(CultureInfo.InvariantCulture));
        writer.WriteLine(q.y.ToString(CultureInfo.InvariantCulture));
        writer.WriteLine(q.z.ToString(CultureInfo.InvariantCulture));
        writer.WriteLine(q.w.ToString(CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// Reads three lines as x, y, z using invariant culture, matching writeVector3.
    /// </summary>
    Vector3 readVector3(StreamReader reader)
    {
        Vector3 v = new Vector3();
        v.x = float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
        v.y = float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
        v.z = float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
        return v;
    }
    void writeVector3(StreamWriter writer, Vector3 v)
    {
        writer.WriteLine(v.x.ToString(CultureInfo.InvariantCulture));
        writer.WriteLine(v.y.ToString(CultureInfo.InvariantCulture));
        writer.WriteLine(v.z.ToString(CultureInfo.InvariantCulture));
    }
    
	/// <summary>
	/// Writes a single-pose file: header text, freedom count, motor angles, world up in the root's
	/// physics frame, poser root rotation and position, centre of mass relative to the feet, then
	/// each physics bone's offset from the physics root. loadPose reads back only up to the root
	/// position.
	/// </summary>
	void savePose(string fileName)
	{
		FileStream stream = new FileStream(fileName, FileMode.Create);
		StreamWriter writer = new StreamWriter(stream);
        writer.WriteLine("number of motor angles, motor angles, global up-vector in pelvis local coordinates,pelvis global rotation");
        writer.WriteLine(physicsRig.GetRigNumFreedoms());
        float[] angles = new float[physicsRig.GetRigNumFreedoms()];
        physicsRig.poseToMotorAngles(poser.rig,ref angles);
        for (int i = 0; i < angles.Length; ++i)
        {
            writer.WriteLine(angles[i].ToString(CultureInfo.InvariantCulture));
        }
        Transform mecanimRoot = poser.rig.bones[0].controlTransform;
        OdeBody physicsCurRoot = physicsRig.bones[0].rb;
        Quaternion unityToPhysic=physicsCurRoot.unityToPhysicsRotation(mecanimRoot.rotation);
        // Rotating world up by the inverse of the root's physics-space rotation gives up expressed
        // in the root's local axes.
        Vector3 upInRootLocalCoordinates=Quaternion.Inverse(unityToPhysic)*Vector3.up;
        writeVector3(writer, upInRootLocalCoordinates);
        writeQuaternion(writer, poser.rig.bones[0].controlTransform.rotation);
        writeVector3(writer, poser.rig.bones[0].controlTransform.position);
		int leftFootIdx=physicsRig.getBoneDataIdxForMecanimPart(HumanBodyBones.LeftFoot);
		int rightFootIdx=physicsRig.getBoneDataIdxForMecanimPart(HumanBodyBones.RightFoot);
		Vector3 leftFoot=physicsRig.bones[leftFootIdx].rb.position;
		Vector3 rightFoot=physicsRig.bones[rightFootIdx].rb.position;
		Vector3 com = physicsRig.getCOM();
		Vector3 com_disp=physicsRig.getGetCOMRelativeToMeanFeet(leftFoot,rightFoot,com);
		UnityEngine.Debug.Log("Left foot "+leftFoot+", right foot "+rightFoot+", com"+com+",com disp"+com_disp);
		writeVector3(writer, com_disp);
		// Identity, so the per-bone offsets below are plain world-space differences from bone 0.
		Quaternion syncRotation=Quaternion.identity;
        for (int i = 0; i < physicsRig.bones.Count; ++i)
        {
            writeVector3(writer, syncRotation*(physicsRig.bones[i].rb.position-physicsRig.bones[0].rb.position));
        }
		writer.Close();
		stream.Close();
	}

	/// <summary>
	/// A freedom-count mismatch is only logged. The angle array is still sized from the current
	/// rig. Angles are applied to the physics rig and copied to the poser, and the saved root
	/// rotation and position then override the poser root.
	/// </summary>
	void loadPose(string fileName)
	{
		FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
		StreamReader reader = new StreamReader(stream);
        reader.ReadLine();
		int nFull = int.Parse(reader.ReadLine());
        if (nFull != physicsRig.GetRigNumFreedoms()) Debug.LogError("Incompatible rig!");
        float[] angles = new float[physicsRig.GetRigNumFreedoms()];
        for (int i = 0; i < angles.Length; ++i)
		{
            angles[i] = float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
		}
        physicsRig.motorAnglesToPose(angles, true);
        Rig.copyPose(physicsRig, poser.rig, false);
        // The stored up-vector is read only to step past it.
        readVector3(reader);
        poser.rig.bones[0].controlTransform.rotation = readQuaternion(reader);
        poser.rig.bones[0].controlTransform.position = readVector3(reader);
		reader.Close();
		stream.Close();
    }
	/// <summary>
	/// Replaces all four pose lists with the file's contents. At the end it resets the index,
	/// rebuilds the reducer for the stored type and refits. A motor-count mismatch is only logged,
	/// and each angle row is still parsed with the file's count.
	/// </summary>
	public void load(string fileName,int _nReduced=-1)
	{
		FileStream stream = new FileStream(fileName, FileMode.Open);
		StreamReader reader = new StreamReader(stream);
		poses = new List<List<Quaternion>>();
		motorAngles = new List<float[]>();
        storedPoses = new List<MyPose>();
        posePartPositions = new List<Dictionary<int, Vector3>>();
		int nPoses = int.Parse(reader.ReadLine());
		nReduced=int.Parse(reader.ReadLine());
		if (_nReduced>=0) nReduced=_nReduced;
		if (nPoses > 0)
		{
			int poseLen = int.Parse(reader.ReadLine());
			// --- Poses
			for (int i = 0; i < nPoses; ++i)
			{
				poses.Add(new List<Quaternion>());
				for (int j = 0; j < poseLen; ++j)
				{
					Quaternion q;
					q.x = float.Parse(reader.ReadLine());
					q.y = float.Parse(reader.ReadLine());
					q.z = float.Parse(reader.ReadLine());
					q.w = float.Parse(reader.ReadLine());
					poses[i].Add(q);
				}
			}
			// --- Angles
			int nMotors = int.Parse(reader.ReadLine());
			if (nMotors != physicsRig.GetRigNumFreedoms())
			{
				Debug.LogError("Rig not compatible!");
			}
			for (int i = 0; i < nPoses; ++i)
			{
				motorAngles.Add(new float[nMotors]);
				for (int j = 0; j < nMotors; ++j)
				{
					motorAngles[i][j]=float.Parse(reader.ReadLine());
				}

			}
            // The bone count applies to every stored pose; the loop runs once per saved pose
            // (nPoses).
            int nStoredBones = int.Parse(reader.ReadLine());
            // --- store poses
            for (int i = 0; i < nPoses; ++i)
            {
                storedPoses.Add(new MyPose());
                for (int j = 0; j < nStoredBones; ++j)
                {
                    Vector3 v;
                    v.x = float.Parse(reader.ReadLine());
                    v.y = float.Parse(reader.ReadLine());
                    v.z = float.Parse(reader.ReadLine());
                    storedPoses[i].positions.Add(v);
                    Quaternion q;
                    q.x = float.Parse(reader.ReadLine());
                    q.y = float.Parse(reader.ReadLine());
                    q.z = float.Parse(reader.ReadLine());
                    q.w = float.Parse(reader.ReadLine());
                    storedPoses[i].rotations.Add(q);
                }
            }
        }
        dimredType = (DimRed)int.Parse(reader.ReadLine());
        // Files without the trailing position section still load, but posePartPositions stays
        // empty.
        if (!reader.EndOfStream)
        {
            for (int i = 0; i < nPoses; ++i)
            {
                posePartPositions.Add(new Dictionary<int, Vector3>());
                int nPositions = int.Parse(reader.ReadLine());
                for (int j = 0; j < nPositions; ++j)
                {
                    int bone = int.Parse(reader.ReadLine());
                    Vector3 pos;
                    pos.x = float.Parse(reader.ReadLine());
                    pos.y = float.Parse(reader.ReadLine());
                    pos.z = float.Parse(reader.ReadLine());
                    posePartPositions[i].Add(bone, pos);
                }
            }
        }
        else Debug.LogWarning("No position data in file");
		reader.Close();
		stream.Close();
		currentIdx=0;
		createDimensionReduction();
        updateDimensionReduction();
    }

    /// <summary>
    /// Reads the pose-list format: header line, pose count, motor count, then angles per pose. Each
    /// pose is applied to the physics rig and copied to the poser. updateStoredPose then captures
    /// the poser state into the new slots, including re-reading the angles. currentIdx ends on the
    /// last appended pose, and no refit is done.
    /// </summary>
    void appendPosesFromFile(string fileName)
    {
        FileStream stream = new FileStream(fileName, FileMode.Open);
        StreamReader reader = new StreamReader(stream);
        
        reader.ReadLine();
        int nPoses = int.Parse(reader.ReadLine());
        int nMotors=int.Parse(reader.ReadLine());
        if (nMotors != physicsRig.GetRigNumFreedoms())
        {
            Debug.LogError("Incompatible rig!");
        }
        for (int i = 0; i < nPoses; ++i)
        {
            float[] angles = new float[nMotors];
            for (int j = 0; j < nMotors; ++j)
            {
                angles[j] = float.Parse(reader.ReadLine());
            }
            motorAngles.Add(angles);
            physicsRig.motorAnglesToPose(angles, true);
            Rig.copyPose(physicsRig, poser.rig, false);
            poses.Add(new List<Quaternion>());
            posePartPositions.Add(new Dictionary<int, Vector3>());
            storedPoses.Add(new MyPose());
            currentIdx = poses.Count - 1;
            updateStoredPose();
        }
        reader.Close();
        stream.Close();
    }

    void Update()
    {        
        if (recordingVideo)
        {
            // Recording starts at -2 and is clamped to 0, so the first three frames all write
            // frame0000 before numbering moves on to frame0001. D4 pads to four digits.
            string frameName = "Screencaps/frame" + Math.Max(0, videoRecordFrame).ToString("D4") + ".png";
            Application.CaptureScreenshot(frameName);
            ++videoRecordFrame;
        }
    }
    /// <summary>
    /// Captures the poser's current state into slot currentIdx of all four lists: rotations and
    /// root-relative positions, motor angles from the physics rig's conversion, and local
    /// transforms. currentIdx must be valid for every list.
    /// </summary>
    void updateStoredPose()
    {
        List<Quaternion> pose=poses[currentIdx];
        Dictionary<int,Vector3> positions=posePartPositions[currentIdx];
        updatePose(pose, positions);
        float[] angles = motorAngles[currentIdx];
		physicsRig.poseToMotorAngles(poser.rig,ref angles);
        storedPoses[currentIdx].clear();
        MyPose storedPose = storedPoses[currentIdx];
        for (int i = 0; i < poser.rig.bones.Count; ++i)
        {
            Transform boneTransf = poser.rig.bones[i].controlTransform;
            storedPose.positions.Add(boneTransf.localPosition);
            storedPose.rotations.Add(boneTransf.localRotation);
        }
    }
	/// <summary>
	/// Clears both containers and refills them by bone index. For example, a root at (1,0,0) and a
	/// bone at (1,2,0) store (0,2,0).
	/// </summary>
	void updatePose(List<Quaternion> pose, Dictionary<int, Vector3> partRelativePositions)
	{
		pose.Clear();
		partRelativePositions.Clear();
		Vector3 rootPos = poser.rig.bones[0].controlTransform.position;

        for (int j = 0; j < poser.rig.bones.Count; ++j)
        {
            pose.Add(poser.rig.bones[j].controlTransform.localRotation);
			partRelativePositions.Add(j, poser.rig.bones[j].controlTransform.position - rootPos);
        }
	}
	/// <summary>
	/// Unity can call this several times per frame, once per GUI event. Every button here and the
	/// motor driving at the end therefore run per event, not per frame.
	/// </summary>
	void OnGUI ()
	{
        if (!displayGUI) return;
        // The browser is drawn first so it stays responsive. Its callback clears it after handling
        // or cancelling.
        if (m_fileBrowser!=null) m_fileBrowser.OnGUI();
        GUILayout.BeginHorizontal();
		if (GUILayout.Button ("Load"))
        {
            m_fileBrowser = new FileBrowser(
            new Rect(100, 100, 600, 500),
            "Choose Text File",
            (path) =>
            {
                // An empty path means the dialog was cancelled.
                if (path.Length != 0) load(path);
                m_fileBrowser = null;
            });
            m_fileBrowser.SelectionPattern = "*.txt";
		}
		if (GUILayout.Button("Save"))
		{
            m_fileBrowser = new FileBrowser(
            new Rect(100, 100, 500, 500),
            "Choose Text File",
            (path) =>
            {
                if (path.Length != 0) save(path);
                m_fileBrowser = null;
            });
            m_fileBrowser.SelectionPattern = "*.txt";
        }
        if (poser != null)
        {
            if (GUILayout.Button("<"))
            {
                currentIdx = Mathf.Max(0, currentIdx - 1);
                showStoredPose(currentIdx);
            }
            GUILayout.Label(currentIdx.ToString());
            if (GUILayout.Button(">"))
            {
                // With no poses this gives -1, which showStoredPose ignores.
                currentIdx = Mathf.Min(poses.Count - 1, currentIdx + 1);
                showStoredPose(currentIdx);
            }
            if (GUILayout.Button("update pose")) updateStoredPose();            
            // Switching type rebuilds the reducer and refits at once, so nReduced is reset by
            // createDimensionReduction.
            if (GUILayout.Button(dimredType.ToString()))
            {
                if (dimredType == DimRed.GPLVM) dimredType = DimRed.PCA;
                else if (dimredType == DimRed.PCA) dimredType = DimRed.GPLVM;
                Debug.Log("Changed dimension reduction to " + dimredType.ToString());
                createDimensionReduction(); updateDimensionReduction();
            }            
            // Also fires whenever the list is empty, so a pose is always present while a poser
            // exists. The new last slot captures the poser, then currentIdx is restored. For
            // example, with 5 poses and currentIdx 2, slot 5 is filled and the index stays 2.
            if (GUILayout.Button("add") || poses.Count == 0)
            {
                poses.Add(new List<Quaternion>());
                motorAngles.Add(new float[physicsRig.GetRigNumFreedoms()]);
                posePartPositions.Add(new Dictionary<int, Vector3>());
                storedPoses.Add(new MyPose());
                int previousIdx = currentIdx;
                currentIdx = poses.Count - 1;
                updateStoredPose();
                currentIdx = previousIdx;
            }
            if (GUILayout.Button("del") && poses.Count > 0)
            {
                poses.RemoveAt(currentIdx); motorAngles.RemoveAt(currentIdx); storedPoses.RemoveAt(currentIdx); posePartPositions.RemoveAt(currentIdx);
                // Clamps into range after removal. Deleting index 4 of 5 gives 3, and deleting the
                // only pose gives 0 before the add branch re-adds one on a later pass.
                currentIdx = Mathf.Max(0, Mathf.Min(poses.Count - 1, currentIdx));
                showStoredPose(currentIdx);
            }
            if (GUILayout.Button("Mirror"))
            {
                Rig.mirrorMotoredBones(poser.rig, physicsRig);
            }
            if (GUILayout.Button("copy L->R"))
            {
                Rig.makeSymmetric(poser.rig, physicsRig);
            }
            if (GUILayout.Button("update"))
            {
                updateDimensionReduction();
            }
            if (GUILayout.Button("add from sim"))
            {
                poses.Add(new List<Quaternion>());
                motorAngles.Add(new float[physicsRig.GetRigNumFreedoms()]);
                posePartPositions.Add(new Dictionary<int, Vector3>());
                storedPoses.Add(new MyPose());
                currentIdx = poses.Count - 1;
                for (int i = 0; i < poser.rig.bones.Count; ++i)
                {
                    // Offset between the two characters' roots, so the physics pose is shifted
                    // onto the poser's location before capture.
                    Vector3 simRootPosIniPose = physicsRig.targetCharacter.transform.position - poser.targetCharacter.transform.position;
                    poser.rig.bones[i].controlTransform.position = physicsRig.bones[i].controlTransform.position - simRootPosIniPose;
                    poser.rig.bones[i].controlTransform.rotation = physicsRig.bones[i].controlTransform.rotation;
                }
                updateStoredPose();
            }
        }
        if (optimizer != null)
        {
            if (GUILayout.Button("Reset"))
            {
                optimizer.Restart(1);                
            }
            if (GUILayout.Button("To Pose"))
            {
                // Inverse of "add from sim": each physics body is placed at the poser bone's world
                // position plus the root offset, with the poser's rotation.
                Vector3 simRootPosIniPose = physicsRig.targetCharacter.transform.position - poser.targetCharacter.transform.position;
                for (int i = 0, N = poser.rig.bones.Count; i < N; ++i)
                {
                    physicsRig.bones[i].rb.updatePhysicsFromControlledRotationAndPosition(poser.rig.bones[i].controlTransform.position + simRootPosIniPose, poser.rig.bones[i].controlTransform.rotation);
                }
            }
            // The toggle shows "running", so its value is negated into and out of paused.
            bool newPaused = !GUILayout.Toggle(!optimizer.paused, "Simulate");            
            if (newPaused != optimizer.paused)
            {
                optimizer.paused = newPaused;
                // The reducer is only handed over when resuming with a successful fit.
                if (!optimizer.paused && dimredOk)
                {
                    Debug.Log("Setting optimizer");
                    optimizer.setDimensionReduction(dimred, dimredFeature);
                }
            }
            // Physics can be toggled only while paused, and training only while running.
            // GUI.enabled is set back to true in between and after.
            GUI.enabled = optimizer.paused;
            optimizer.physicsPaused = !GUILayout.Toggle(!optimizer.physicsPaused, "Physics Enabled");
            GUI.enabled = true;
            GUI.enabled = !optimizer.paused;
            if (optimizer.ml!=null)
            {
                bool training = GUILayout.Toggle(optimizer.isMLTraining, "Training");
                if (training != optimizer.isMLTraining)
                {
                    // Worker threads are awaited before the training flag changes. Turning
                    // training off then gathers the data.
                    optimizer.waitForThreadsDone();
                    optimizer.isMLTraining = training;
                    if (!optimizer.isMLTraining)
                    {
                        optimizer.GatherTrainingData(true);
                    }
                }
            }
            GUI.enabled = true;
            bool newRecording = GUILayout.Toggle(recordingVideo, "Record video");
            if (!recordingVideo && newRecording) {
                videoRecordFrame = -2;
                if (!System.IO.Directory.Exists("Screencaps")) System.IO.Directory.CreateDirectory("Screencaps");
            }
            recordingVideo = newRecording;
        }

        GUILayout.EndHorizontal();
        GUILayout.BeginVertical();
        if (dimredOk && displaySliders)
        {
            // GUILayout returns a float, and the cast truncates. GPLVM pins the range to 2..2,
            // while PCA allows 0 to the pose count. A change refits, which reallocates weights.
            int minReduced = (dimredType == DimRed.GPLVM) ? 2 : 0;
            int maxReduced = (dimredType == DimRed.GPLVM) ? 2 : poses.Count;
            int oldNreduced = nReduced;
			nReduced=(int)GUILayout.HorizontalSlider(nReduced, minReduced, maxReduced);
            if (oldNreduced != nReduced) updateDimensionReduction();
            for (int i = 0; i < nReduced; ++i)
            {
                // Each slider takes its dimension's fitted bounds. Back-projection runs for every
                // dimension on every pass, changed or not.
                float value = GUILayout.HorizontalSlider(weights[i], minValues[i], maxValues[i]);

                weights[i] = value;
                showBackprojectedPose();
            }            
		}
        GUILayout.EndVertical();
        GUILayout.BeginVertical();
        if (dimredType == DimRed.GPLVM && dimredOk)
        {
            showGPLVMVis = GUILayout.Toggle(showGPLVMVis, "Visualize GPLVM");
            if (showGPLVMVis)
            {
                float size = 300;
                float ptSize = 50;
                float margin = 10f;
                // A 320x320 box at the bottom-left corner, with the 300x300 plot inset by the
                // margin.
                Rect wregion = new Rect(0, Screen.height - size - 2f * margin, size + 2f * margin, size + 2f * margin);
                GUILayout.BeginArea(wregion);
                GUILayout.Box(string.Empty, GUILayout.Width(wregion.width), GUILayout.Height(wregion.height));

                Rect region = new Rect(margin,margin,size,size);
                float minx=minValues[0], miny=minValues[1],maxx=maxValues[0],maxy=maxValues[1];
                Event eventCurrent = Event.current;

                if (eventCurrent != null && eventCurrent.isMouse)
                {
                    if (eventCurrent.type == EventType.MouseDown)
                    {
                        overGPLVMVis = region.Contains(eventCurrent.mousePosition);
                    }
                    else if (eventCurrent.type == EventType.MouseUp)
                    {
                        overGPLVMVis = false;
                    }
                    if (overGPLVMVis)
                    {
                        // Maps the mouse linearly into the bounds. With the region spanning x
                        // 10..310, a mouse at x 160 gives 0.5, so weights[0] = minx + 0.5 * (maxx
                        // - minx). GUI y grows downward, so larger weights[1] sits lower.
                        float weightx = Mathf.Clamp01((eventCurrent.mousePosition.x - region.xMin) / (region.xMax - region.xMin));
                        float weighty = Mathf.Clamp01((eventCurrent.mousePosition.y - region.yMin) / (region.yMax - region.yMin));
                        weights[0] = minx + weightx * (maxx - minx);
                        weights[1] = miny + weighty * (maxy - miny);
                        showBackprojectedPose();
                    }
                }
                GUIStyle labelStyle = GUI.skin.GetStyle("Label");
                labelStyle.alignment = TextAnchor.MiddleCenter;
                // Labels each sample row at its normalized position. The array holds every row,
                // including mirrored and synthetic ones, and i/2 is the row index because nReduced
                // is 2 here.
                for (int i = 0; i < reducedData.arr.Length; i += 2)
                {
                    float x = (reducedData[i] - minx) / (maxx - minx);
                    float y = (reducedData[i + 1] - miny) / (maxy - miny);
                    float leftpos = x * size - 0.5f * ptSize;
                    float bottompos = y * size - 0.5f * ptSize;
                    GUI.Label(new Rect(margin+leftpos, margin+bottompos, ptSize, ptSize), (i / 2).ToString());
                }
                // The X marks the current weights using the same normalization as the labels.
                float posx = (weights[0] - minx) / (maxx - minx);
                float posy = (weights[1] - miny) / (maxy - miny);                
                float leftpos1 = posx * size - 0.5f * ptSize;
                float bottompos1 = posy * size - 0.5f * ptSize;

                GUI.Label(new Rect(margin+leftpos1, margin+bottompos1, ptSize, ptSize), "X");

                GUILayout.EndArea();
            }
		}
        GUILayout.EndVertical();
        // While paused, each GUI pass drives every motored physics bone toward the poser bone with
        // the same index, using a 1/30 step. This pairing needs equal bone counts, and a mismatch
        // is only logged.
        if (optimizer.paused && poser != null)
        {
            if (poser.rig.bones.Count!= physicsRig.bones.Count)
            {
                Debug.LogError("Posing and physics rigs don't have the same number of bones!");
            }
            for (int i=0;i<poser.rig.bones.Count;++i)
			{
                if (physicsRig.bones[i].motor!=null) physicsRig.driveMotoredBoneToTargetRig(1f / 30f, i, poser.rig);
			}
        }
        
    }
    /// <summary>
    /// World position of the poser's first bone.
    /// </summary>
    Vector3 poserRigRootPos
    {
        get { return poser.rig.bones[0].controlTransform.position; }
    }

    Quaternion poserRigRootRotation
    {
        get { return poser.rig.bones[0].controlTransform.rotation; }
    }
    /// <summary>
    /// Reads or moves the physics body of the physics rig's first bone.
    /// </summary>
    Vector3 physicsRigPhysicalRootPos
    {
        get { return physicsRig.bones[0].rb.position; }
        set { physicsRig.bones[0].rb.position = value; }
    }
    Quaternion physicsRigPhysicalRootRotation
    {
        get { return physicsRig.bones[0].rb.rotation; }
        set { physicsRig.bones[0].rb.rotation = value; }
    }
    /// <summary>
    /// Draws the recent samples as a red line strip over the plot, for the main camera only. Points
    /// are normalized by the fitted bounds, placed in the plot's screen rectangle, then converted
    /// to 0..1 orthographic coordinates.
    /// </summary>
    void OnRenderObject()
    {
        if (!dimredOk || !showGPLVMVis) return;
        if (gplvmSamples.Count == 0) return;
        if (Camera.current != Camera.main) return;
        GraphUtils.setLineMaterialPass(0, true);
		GL.PushMatrix ();
		GL.LoadOrtho ();
        GL.Begin(GL.LINES);
        GL.Color(Color.red);
        
        float size = 300;
        float margin = 10f;
        // Its top edge is Screen.height - size - margin, the same inner 300x300 rectangle the GUI
        // plot uses.
        Rect region = new Rect(margin, Screen.height - size - 2f * margin+margin, size, size);
        Vector2 mins=new Vector2(minValues[0],minValues[1]), maxs = new Vector2(maxValues[0], maxValues[1]);
        for (int i = 0; i < gplvmSamples.Count-1; ++i)                              
        {            
            Vector2 from=gplvmSamples[i];
            Vector2 to=gplvmSamples[i+1];
            float xFromNorm = (from.x-mins.x)/(maxs.x-mins.x);
            float yFromNorm = (from.y - mins.y) / (maxs.y - mins.y);
            float xToNorm = (to.x - mins.x) / (maxs.x - mins.x);
            float yToNorm = (to.y - mins.y) / (maxs.y - mins.y);
            from.x = region.xMin + xFromNorm * region.width;
            from.y = region.yMin + yFromNorm * region.height;
            to.x = region.xMin + xToNorm * region.width;
            to.y = region.yMin + yToNorm * region.height;
            // Dividing by the camera's pixel size gives 0..1 coordinates. y is flipped at the
            // vertex because GUI space grows downward and GL ortho space grows upward.
            from.x = from.x / Camera.current.pixelWidth; from.y = from.y / Camera.current.pixelHeight;
            to.x = to.x / Camera.current.pixelWidth; to.y = to.y / Camera.current.pixelHeight;
            GL.Vertex(new Vector3(from.x ,1f-from.y ));
            GL.Vertex(new Vector3(to.x, 1f-to.y));
        }
        
        GL.End();
		GL.PopMatrix ();
    }
}
