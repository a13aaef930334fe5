/*
 * Captures a character pose from a rig as per-bone local rotations, motor angles and physics body
 * poses, then differences two poses into linear, angular and motor velocities. Those velocities
 * let a pose be extrapolated forward in time and written into the physics bodies, the control
 * transforms or a result frame. Body data comes in two sets: one taken after boneless transforms
 * are reset, and one with them as they were. Velocities come from the second set, and
 * extrapolation starts from the first. getMirrored swaps left and right bone data by name, and the
 * static hinge helpers convert between one joint angle in radians and a rotation.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using RennoVex;

/// <summary>
/// Per-bone rotation, position and optional anchor point, held as plain public fields.
/// </summary>
public class PoseBoneState {
	public Quaternion rotation;
	public Vector3 position;
	public Vector3? anchor;
}

public class Pose {
	/// <summary>
	/// Copies every list and dictionary into fresh containers, so later edits to the caller's
	/// collections do not reach this pose. The velocity lists and boneStates stay null until they
	/// are set elsewhere.
	/// </summary>
	public Pose(List<Quaternion> localRotations, List<float> motorAngles, Dictionary<int, Vector3> jointBodyPositions, Dictionary<int, Quaternion> jointBodyRotations, Dictionary<int, Vector3> jointBodyPositionsWithBoneless, Dictionary<int, Quaternion> jointBodyRotationsWithBoneless, int relativeToBoneIndex, float relativeBoneY) {
		this.relativeToBoneIndex = relativeToBoneIndex;
		this.relativeBoneY = relativeBoneY;
		this.localRotations = new List<Quaternion> ();
		foreach (Quaternion rot in localRotations) {
			this.localRotations.Add (new Quaternion (rot.x, rot.y, rot.z, rot.w));
		}
		this.jointBodyPositions = new Dictionary<int, Vector3> ();
		foreach (var item in jointBodyPositions) {
			this.jointBodyPositions.Add (item.Key, item.Value);
		}
		this.jointBodyRotations = new Dictionary<int, Quaternion> ();
		foreach (var item in jointBodyRotations) {
			this.jointBodyRotations.Add (item.Key, item.Value);
		}

		this.jointBodyPositionsWithBoneless = new Dictionary<int, Vector3> ();
		foreach (var item in jointBodyPositionsWithBoneless) {
			this.jointBodyPositionsWithBoneless.Add (item.Key, item.Value);
		}
		this.jointBodyRotationsWithBoneless = new Dictionary<int, Quaternion> ();
		foreach (var item in jointBodyRotationsWithBoneless) {
			this.jointBodyRotationsWithBoneless.Add (item.Key, item.Value);
		}
		this.motorAngles = new List<float> (motorAngles);
	}

	/// <summary>
	/// Bone whose control-transform height getFromRig records as relativeBoneY.
	/// </summary>
	public static int DEFAULT_RELATIVE_TO_BONE_INDEX = 0;

	public List<Quaternion> localRotations;
	public List<float> motorAngles;

	public Dictionary<int, Vector3> jointBodyPositions; //idx is bone index
	public Dictionary<int, Quaternion> jointBodyRotations;

	/// <summary>
	/// In poses from getFromRig these hold body poses with boneless transforms as found, while
	/// jointBodyPositions and jointBodyRotations hold them after resetBonelessTransforms.
	/// </summary>
	public Dictionary<int, Vector3> jointBodyPositionsWithBoneless;
	public Dictionary<int, Quaternion> jointBodyRotationsWithBoneless;

	public int relativeToBoneIndex;
	public float relativeBoneY;

	/// <summary>
	/// Filled by getVelocitiesFromDifferenceTo and read by setToRigAfterTime and
	/// getMotorAnglesAfterTime, so those two must run after it.
	/// </summary>
	public List<Vector3> bodyVelocities; 
	public List<Vector3> bodyAngularVelocities; 
	public List<float> motorSpeeds;

	public PoseBoneState[] boneStates;

	/// <summary>
	/// Indexed by a bone's hingeAxis (0 = x, 1 = y, 2 = z). Each normal is the next axis in x, y, z
	/// order, so it is perpendicular to its hinge axis.
	/// </summary>
	private static Vector3[] hingeAxes = new Vector3[] {new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1)};
	private static Vector3[] hingeAxisNormals = new Vector3[] {new Vector3(0, 1, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 0)};

	/// <summary>
	/// Takes body poses twice: first with boneless transforms as they are, then after resetting
	/// them. Local rotations and motor angles are read in the reset state. The saved boneless
	/// transforms are restored before the pose is built.
	/// </summary>
	public static Pose getFromRig(Rig rig, Rig physicsRig, Vector3 translation) {
		Dictionary<Transform, Rig.BonelessTransformData> initialBonelessTransforms = rig.getBonelessTransformStates();
		Dictionary<int, Vector3> jointBodyPositions = new Dictionary<int, Vector3> ();
		Dictionary<int, Quaternion> jointBodyRotations = new Dictionary<int, Quaternion> ();
		getBodyTranslations (jointBodyPositions, jointBodyRotations, rig, physicsRig, translation);
		rig.resetBonelessTransforms ();
		Dictionary<int, Vector3> jointBodyPositionsNoBoneless = new Dictionary<int, Vector3> ();
		Dictionary<int, Quaternion> jointBodyRotationsNoBoneless = new Dictionary<int, Quaternion> ();
		getBodyTranslations (jointBodyPositionsNoBoneless, jointBodyRotationsNoBoneless, rig, physicsRig, translation);
		Debug.Log ("Root no boneless: " + jointBodyPositionsNoBoneless [0]);

		List<Quaternion> localRotations = new List<Quaternion> ();
		for (int i=0;i<rig.bones.Count;i++) {
			Rig.BoneData bone = rig.bones [i];
			Transform t = bone.controlTransform;
			localRotations.Add (t.localRotation);
		}
		// The array is sized from the physics rig's freedom count, and poseToMotorAngles fills it
		// from the control rig's current pose.
		float[] motorAngles = new float[physicsRig.GetRigNumFreedoms()];
		physicsRig.poseToMotorAngles (rig, ref motorAngles);
		List<float> motorAnglesList = new List<float> (motorAngles);

		rig.setBonelessTransforms (initialBonelessTransforms);

		// Read after the restore, so the height reflects the boneless transforms as they were on
		// entry.
		Vector3 rootPos = rig.bones [DEFAULT_RELATIVE_TO_BONE_INDEX].controlTransform.position;

		return new Pose (localRotations, motorAnglesList, jointBodyPositionsNoBoneless, jointBodyRotationsNoBoneless, jointBodyPositions, jointBodyRotations, DEFAULT_RELATIVE_TO_BONE_INDEX, rootPos.y);
	}

	/// <summary>
	/// For each bone index, maps the control transform's world pose to its physics body pose
	/// through the matching physics bone, then shifts the position by translation; the rotation is
	/// not shifted. Uses Add, so the dictionaries must not already hold those indices, and
	/// physicsRig needs at least as many bones as rig.
	/// </summary>
	private static void getBodyTranslations(Dictionary<int,Vector3> jointBodyPositions,Dictionary<int, Quaternion> jointBodyRotations,  Rig rig, Rig physicsRig, Vector3 translation) {
		for (int i=0;i<rig.bones.Count;i++) {
			Rig.BoneData bone = rig.bones [i];
			Rig.BoneData physicsBone = physicsRig.bones [i];
			Transform t = bone.controlTransform;
			physicsBone.rb.controlledToPhysics (t.position, t.rotation, out Vector3 pos, out Quaternion physicsRot);
			Debug.Log ("Pos: " + t.position + " Phys " + i + ": " + pos);
			Vector3 jointBodyPos = (pos + translation);
			jointBodyPositions.Add (i, jointBodyPos);
			jointBodyRotations.Add (i, physicsRot);
		}
	}

	/// <summary>
	/// Takes the finite difference of this pose minus otherPose, divided by time, so otherPose is
	/// the earlier pose for forward velocities. Positions (1, 0, 0) and (0, 0, 0) over 0.5 s give
	/// (2, 0, 0). Uses the boneless body sets. Time must be non-zero, or the velocities become
	/// infinite or NaN.
	/// </summary>
	public void getVelocitiesFromDifferenceTo(Pose otherPose, float time,Rig physicsRig) {
		bodyVelocities = new List<Vector3> ();
		bodyAngularVelocities = new List<Vector3> ();
		motorSpeeds = new List<float> ();

		for (int i=0;i<physicsRig.bones.Count;i++) {
			Vector3 bodyPos = jointBodyPositionsWithBoneless [i];

			Quaternion bodyRot = jointBodyRotationsWithBoneless [i];

			Vector3 otherBodyPos = otherPose.jointBodyPositionsWithBoneless [i];
			Vector3 posDiff = bodyPos - otherBodyPos;
			Vector3 vel = posDiff / time;

			bodyVelocities.Add (vel);

			Quaternion otherBodyRot = otherPose.jointBodyRotationsWithBoneless [i];
			// This is the rotation that carries the other body's orientation onto this one. It is
			// expressed in world space because it multiplies on the left.
			Quaternion rotDiff = bodyRot * Quaternion.Inverse (otherBodyRot);
			// ToAngleAxis yields degrees, hence the Deg2Rad conversion below; a 90 degree change
			// over 0.5 s gives about 3.14 rad/s. An angle over 180 degrees is taken the short way.
			rotDiff.ToAngleAxis (out float degAngle, out Vector3 axis);
			if (degAngle > 180) degAngle -= 360;
			axis.Normalize ();
			float radPerSecAng = Mathf.Deg2Rad * degAngle / time;

			Vector3 angVel = radPerSecAng * axis;
			bodyAngularVelocities.Add (angVel);
		}


		// Motor speeds are per freedom, so otherPose needs at least as many motor angles as this
		// one.
		for (int i = 0; i < motorAngles.Count; i++) {
			float speed = motorAngles [i] - otherPose.motorAngles [i];
			speed /= time;
			motorSpeeds.Add (speed);
		}
	}

	/// <summary>
	/// Advances the physics rig by time first, but only when time is positive. It then copies the
	/// rig's global state, motor angles and each bone into resultFrame. Advancing needs velocities
	/// from getVelocitiesFromDifferenceTo; with time zero the rig's current state is read as is.
	/// </summary>
	public void readResultFrameAndSetOdeAfterTime(float time, Rig physicsRig, MotionGoal.ResultFrame resultFrame, bool setUnityTransforms=false) {
		if (time > 0.0f) {
			setToRigAfterTime (time, physicsRig,setUnityTransforms);
		}
		resultFrame.readGlobalState (physicsRig);
		physicsRig.poseToMotorAngles (physicsRig, ref resultFrame.motorAngles);
		for (int b = physicsRig.bones.Count, i = 0; i < b; i++) {
			Rig.BoneData physicsBone = physicsRig.bones [i];
			resultFrame.readFrom (physicsBone, i, true);

		}

	}

	/// <summary>
	/// Extrapolates each body linearly from jointBodyPositions and jointBodyRotations. The position
	/// moves by velocity times time, and the rotation turns by angular speed times time about its
	/// axis, applied on the world side. Example: angular velocity (0, π, 0) over 0.5 s becomes a 90
	/// degree turn about y. setUnityTransforms writes the result to the control transforms; setOde
	/// writes the pose and the unchanged velocities into the physics bodies.
	/// </summary>
	public void setToRigAfterTime(float time, Rig physicsRig, bool setUnityTransforms = false,bool setOde = true) {
		for (int b = physicsRig.bones.Count, i = 0; i < b; i++) {
			Rig.BoneData physicsBone = physicsRig.bones [i];
			Vector3 bodyPos = jointBodyPositions [i] + time * bodyVelocities [i];
			Vector3 angVel = this.bodyAngularVelocities [i];
			// A zero angular velocity gives a zero axis, and a body that is not turning keeps its
			// rotation.
			float angm = angVel.magnitude;
			Vector3 np = angVel.normalized;
			angm *= Mathf.Rad2Deg;
			Quaternion angRot = Quaternion.AngleAxis (time * angm, np);
			Quaternion bodyRot = angRot * jointBodyRotations [i];

			if (setUnityTransforms) {
				physicsBone.rb.physicsToControlledTransform (bodyPos, bodyRot, out Vector3 pos, out Quaternion rot);
				physicsBone.controlTransform.position = pos;
				physicsBone.controlTransform.rotation = rot;
			}

			if (setOde) {
				
				physicsBone.rb.position = bodyPos;
				physicsBone.rb.rotation = bodyRot;
				physicsBone.rb.velocity = bodyVelocities [i];
				physicsBone.rb.angularVelocity = bodyAngularVelocities [i];
			
			}
		}
	}

	/// <summary>
	/// Extrapolates each motor angle linearly by its speed. The motorAngles array must have room
	/// for motorSpeeds.Count entries.
	/// </summary>
	public void getMotorAnglesAfterTime(float time, Rig physicsRig, float[] motorAngles){
		for (int i = 0; i < motorSpeeds.Count; i++) {
			motorAngles [i] = this.motorAngles [i] + time * motorSpeeds [i];
		}
	}

	/// <summary>
	/// Writes the stored local rotations back to the control transforms by bone index, so
	/// localRotations must cover every rig bone.
	/// </summary>
	public void loadJointTransformsTo(Rig rig) {
		for (int i=0;i<rig.bones.Count;i++) {
			Rig.BoneData bone = rig.bones [i];
			Transform t = bone.controlTransform;
			t.localRotation = localRotations [i];
		}
	}

	/// <summary>
	/// Swaps left and right data by rigid-body name. A name containing LT is stored under the same
	/// name with that L changed to R, a name containing RT has that R changed to L, and other names
	/// stay as they are. Side-bone body positions get z negated. The second loop looks each bone up
	/// under its own name, so it receives its counterpart's data.
	/// </summary>
	public Pose getMirrored(Rig rig) {
		Dictionary<String, Quaternion> jointRotationsByName = new Dictionary<string, Quaternion> ();
		Dictionary<String, Quaternion> bodyRotationsByName = new Dictionary<string, Quaternion> ();
		Dictionary<String, Vector3> bodyPositionsByName = new Dictionary<string, Vector3> ();
		Dictionary<String, bool> isSideBone = new Dictionary<string, bool> ();
		Dictionary<String, float> motorAnglesByName = new Dictionary<string, float> ();

		for (int i = 0; i < localRotations.Count; i++) {
			Rig.BoneData bone = rig.bones [i];
			String name = bone.rb.name;
			int i0 = name.IndexOf ("LT");
			char? c = null;
			if (i0 >= 0) {
				c = 'R';
			} else {
				i0 = name.IndexOf ("RT");
				if (i0 >= 0) {
					c = 'L';
				}
			}
			Quaternion quat = localRotations [i];
			if (c is char) {
				name = name.Substring (0, i0) + c + name.Substring (i0 + 1);
				motorAnglesByName [name] = motorAngles [i];
				isSideBone [name] = true;
			} else {
				isSideBone [name] = false;
			}
			jointRotationsByName [name] = quat;
			bodyRotationsByName [name] = jointBodyRotations [i];

			// Bones absent from jointBodyPositions get no mirrored body position or rotation.
			if (jointBodyPositions.ContainsKey (i)) {
				Vector3 bodyPos = jointBodyPositions [i];
				if (c is char) {
					bodyPos.z *= -1.0f;
				}
				bodyPositionsByName [name] = bodyPos;
			}
		}

		// Starts from copies of the unmirrored rotations and motor angles. The boneless
		// dictionaries stay empty in the mirrored pose.
		Pose mirrored = new Pose (new List<Quaternion> (localRotations), new List<float>(motorAngles), new Dictionary<int, Vector3> (), new Dictionary<int, Quaternion> (), new Dictionary<int, Vector3> (), new Dictionary<int, Quaternion> (), relativeToBoneIndex, relativeBoneY);
		for (int i = 0; i < localRotations.Count; i++) {
			Rig.BoneData bone = rig.bones [i];
			String name = bone.rb.name;
			if (bodyPositionsByName.ContainsKey (name)) {
				mirrored.jointBodyPositions.Add (i, bodyPositionsByName [name]);
				mirrored.jointBodyRotations.Add (i, bodyRotationsByName [name]);
			}
			// A side bone takes its counterpart's motor angle. The angle is applied both to the
			// local rotation through setJointAngle and to motorAngles at the bone's index.
			if (isSideBone [name]) {
				float motorAngle = motorAnglesByName [name];
				mirrored.setJointAngle (rig, i, motorAngle);
				mirrored.motorAngles [i] = motorAngle;
			}
				
		}
		return mirrored;
	}
		
	/// <summary>
	/// Replaces only the hinge-axis Euler component, setting it to the angle (radians converted to
	/// degrees) plus the bone's default Euler value. The other two components keep their current
	/// values. A hingeAxis other than 0 or 1 is treated as z.
	/// </summary>
	public void setJointAngle(Rig rig, int i, float angle) {
		Rig.BoneData bone = rig.bones [i];
		Vector3 eulers = localRotations [i].eulerAngles;
		float degs = Mathf.Rad2Deg * angle;
		if (bone.hingeAxis == 0) {
			eulers.x = degs + bone.defaultEulers.x;
		} else if (bone.hingeAxis == 1) {
			eulers.y = degs + bone.defaultEulers.y;
		} else {
			eulers.z = degs + bone.defaultEulers.z;
		}
		localRotations [i] = Quaternion.Euler (eulers);
	}

	/// <summary>
	/// Builds the default rotation followed by a turn of angle radians about the hinge axis in the
	/// bone's default frame; quatToAngle reverses it.
	/// </summary>
	public static Quaternion angleToQuat(float angle,Rig.BoneData data) {
		return data.defaultRotation * Quaternion.AngleAxis (Mathf.Rad2Deg * angle,hingeAxes [data.hingeAxis]);
	}

	/// <summary>
	/// Removes the default rotation and turns the axis perpendicular to the hinge. It then measures
	/// the signed angle of the result around the hinge as atan2 of the cross and dot products with
	/// the unturned axis. Example: hingeAxis 0 with a 90 degree turn about x carries (0, 1, 0) to
	/// (0, 0, 1), so v0 = 0, v1 = 1, zamp = 1, and the result is atan2(1, 0) = π/2. Any component
	/// along the hinge is ignored.
	/// </summary>
	public static float quatToAngle(Quaternion rotation, Rig.BoneData data) {
		Quaternion childToJointRotation = Quaternion.Inverse ( data.defaultRotation) * rotation;
		Vector3 a = hingeAxisNormals[data.hingeAxis];

		Vector3 rotatedAxis = childToJointRotation * a;
		float v0, v1, n0, n1;
		switch (data.hingeAxis) {
		case 0:
			v0 = rotatedAxis.y;
			v1 = rotatedAxis.z;
			n0 = a.y;
			n1 = a.z;
			break;
		case 1:
			v0 = rotatedAxis.z;
			v1 = rotatedAxis.x;
			n0 = a.z;
			n1 = a.x;
			break;
		case 2:
			v0 = rotatedAxis.x;
			v1 = rotatedAxis.y;
			n0 = a.x;
			n1 = a.y;
			break;
		default:
			Debug.LogError ("Unknown axis");
			return 0.0f;
		}

		float zamp = ( n0 * v1 - n1 * v0);
		return Mathf.Atan2 (zamp, n0 * v0 + n1 * v1);
	}

}
