/*
 * Plays the clips one after another, advancing the animator 0.05 s per Update. Each frame is
 * converted to motor angles through an ODE-backed rig built on this character and appended to one
 * flat buffer. After the last clip ends, the buffer is written to the output file.
 */
using System.IO;
using System;
using UnityEngine;

/// <summary>
/// For each frame given by an animation clip, outputs motor angles the animation would correspond to.
/// Can also read the motor angles from a file and output them next to those. This would produce
/// a pose set containing both.
/// </summary>
public class PoseSetFromAnimations : MonoBehaviour {

	private RennoVex.Rig rig = new RennoVex.Rig();

	public AnimationClip[] clips = new AnimationClip[1];

    // If non-empty, also output poses from file extraPoseSet.
	public string extraPoseSet = string.Empty;
	public string outputFileName = string.Empty;

	private Animator animator;
	private int clipIdx;
	private int poselen;
	private int frameIdx;
	private Vector3 startPos;

	/// <summary>
	/// Flat pose buffer with stride poselen; its 100000 floats hold 2000 poses at 50 freedoms.
	/// </summary>
	PinnedArray<float> poses = new PinnedArray<float>(100000);

	/// <summary>
	/// ODE is initialized before the rig builds its physics objects. Clips play as animator states
	/// named state_0, state_1 and so on.
	/// </summary>
	private void Start() {
		animator = GetComponent<Animator>();
		startPos = transform.position;

		AnimationUtilities.setMultiStateAnimation(animator, clips, false);
		animator.Play("state_0");

		UnityOde.initOde(1);
		UnityOde.odeRandSetSeed((uint)System.DateTime.Now.Ticks);
		UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
		UnityOde.odeSetContactSoftCFM(0.0f);
		UnityOde.odeWorldSetGravity(0.0f, -9.81f, 0.0f);
		rig.createPhysicsObjects = true;
		rig.targetCharacter = transform;
		rig.useBoxesForFeet = false;
		rig.buildMecanimBipedRig(false);
		rig.setKinematic(false);
		poselen = rig.GetRigNumFreedoms();

		frameIdx = 0;
		if (extraPoseSet.Length > 0) {
			loadPosesFromTxt(extraPoseSet);
		}
	}

	/// <summary>
	/// Expects one value per line: the pose count and angle count, then, when poses exist, a
	/// rotation count, that many quaternions per pose as x, y, z, w, a freedom count, and the
	/// angles. The rotations are read past and only the angles are stored, at stride poselen.
	/// frameIdx moves past them so new frames follow. A freedom mismatch is logged.
	/// </summary>
	private void loadPosesFromTxt(string fileName) {
		FileStream fs = new FileStream(fileName, FileMode.Open);
		StreamReader sr = new StreamReader(fs);

		int numPoses = int.Parse(sr.ReadLine());
		int numAngles = int.Parse(sr.ReadLine());
		if (numPoses > 0) {
			int numRot = int.Parse(sr.ReadLine());
			for (int i = 0; i < numPoses; ++i) {
				for (int j = 0; j < numRot; ++j) {
					Quaternion quat;
					quat.x = float.Parse(sr.ReadLine());
					quat.y = float.Parse(sr.ReadLine());
					quat.z = float.Parse(sr.ReadLine());
					quat.w = float.Parse(sr.ReadLine());
				}
			}
			int rigNumFreedoms = int.Parse(sr.ReadLine());
			if (rigNumFreedoms != rig.GetRigNumFreedoms()) {
				Debug.LogError("Rig not compatible!");
			}
			for (int i = 0; i < numPoses; ++i) {
				for (int j = 0; j < rigNumFreedoms; ++j) {
					poses[i*poselen + j] = float.Parse(sr.ReadLine());
				}
			}
			frameIdx = numPoses;
		}
		sr.Close();
	}

	/// <summary>
	/// Each call records one frame. When normalizedTime reaches 1, the next clip starts from the
	/// start position. After the last clip the buffer is written once: a header line, the pose
	/// count, the angle count, then every angle, pose by pose.
	/// </summary>
	private void Update() {
		if (clipIdx >= clips.Length)
			return;
			
		animator.Update(0.05F);
		float[] motorAngles = new float[poselen];
		rig.updatePhysicsFromUnityTransforms();
		rig.poseToMotorAngles(rig, ref motorAngles);

		Array.ConstrainedCopy(motorAngles, 0, poses.arr, frameIdx * poselen, poselen);

		frameIdx++;
		Debug.Log("Pose " + frameIdx);
		float ntime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
		if (ntime >= 1) {
			clipIdx++;
			if (clipIdx >= clips.Length) {
				if (outputFileName != string.Empty) {
					FileStream fs = new FileStream(outputFileName, FileMode.Create);
					StreamWriter sw = new StreamWriter(fs);
					sw.WriteLine("number of poses, number of motor angles, then motor angles for each pose");
					sw.WriteLine(frameIdx);
					sw.WriteLine(poselen);
					for (int i = 0; i < poselen*frameIdx; ++i) {
						sw.WriteLine(poses[i]);
					}
					sw.Close();
					fs.Close();

					Debug.Log("Wrote output file " + outputFileName + " with " + frameIdx + " poses");
				}
			} else {
				transform.position = startPos;
				animator.Play("state_" + clipIdx);
			}
		}

	}

	/// <summary>
	/// Releases ODE, pairing with initOde in Start.
	/// </summary>
	private void OnApplicationQuit() {
		UnityOde.uninitOde();
	}
}
