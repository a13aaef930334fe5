using UnityEngine;
using System;
using System.Collections.Generic;

namespace RennoVex
{
	/// <summary>
	/// Physics proxy of a Mecanim humanoid: one ODE body per biped bone, joined to its parent bone
	/// by a motored joint (a hinge at the knees and elbows, a ball joint with an Euler-mode angular
	/// motor elsewhere). A pose is a flat vector of motor angles in degrees: for each motored bone,
	/// in bone order, numFreedoms angles. The rig converts between poses and the character, drives
	/// the motors toward target angles and sets their maximum forces per body category.
	/// </summary>
	public class Rig
	{
		public class BonelessTransformData
		{
			public Vector3 localPosition;
			public Quaternion localRotation;
		}

		public class BoneData
		{
			/// <summary>The four fmax slots (in this order), and All for goals that treat every bone alike.</summary>
			public enum Category
			{
				LEGS,
				TORSO,
				LEFTARM,
				RIGHTARM,
				All
			}

			public string name;
			public int index;
			public HumanBodyBones mecanimBone;
			public Category category;
			public Transform controlTransform;
			public BoneData parent;
			public OdeBody rb;
			public OdeGeom c;
			public OdeJoint joint;
			public OdeJoint motor;
			public OdeJointHinge hinge;
			public OdeJointAMotor amotor;
			public OdeJointDefinition jointDef;
			public int numFreedoms;
			public int firstAngleIndex;
			public bool isExtremePoint;
			/// <summary>Local axis of a hinge: 0 = x, 1 = y, 2 = z.</summary>
			public int hingeAxis;
			public Quaternion defaultRotation;
			public Vector3 defaultEulers;
			public Vector3 defaultJointLocalPosition;
			public float thickness;
			public float cachedMass;
			public Transform[] transformHierarchyToParent;
			public Vector3[] localPositionHierarchyToParent;
			public Quaternion[] localRotationHierarchyToParent;

			// The rest pose the joint was built in: the child's rotation relative to the parent
			// body, the joint's axes in the parent body's frame, and the anchor in both bodies.
			internal Quaternion restRelativeRotation;
			internal Vector3 axisX, axisY, axisZ;
			internal Vector3 anchorInParent, anchorInChild;

			public bool isMotored
			{
				get { return motor != null; }
			}

			public bool isLegSupportPart()
			{
				return mecanimBone == HumanBodyBones.LeftFoot || mecanimBone == HumanBodyBones.RightFoot;
			}
		}

		public List<BoneData> bones = new List<BoneData>();
		public Transform targetCharacter;
		public bool createPhysicsObjects = false;
		public bool useBoxesForFeet = false;
		public bool relaxedJointLimits = false;
		public bool extraHeadJoint = false;
		public float chestThicknessMul = 1.0f;
		public float armsThicknessMul = 1.0f;
		public float neckThicknessMul = 1.0f;
		/// <summary>The largest motor velocity driveMotorsToTarget asks for, in radians per second.</summary>
		public float maxTargetVel = 10.0f;
		/// <summary>driveMotorsToTarget reaches its targets in this many times the time step given.</summary>
		public float mysteryMultiplier = 1.0f;
		public float density = 1000.0f;

		public Dictionary<Transform, BoneData> startTransformToBoneData = new Dictionary<Transform, BoneData>();
		public Dictionary<HumanBodyBones, BoneData> mecanimBoneToBoneData = new Dictionary<HumanBodyBones, BoneData>();
		public Dictionary<int, BoneData> odeBodyIdToBoneData = new Dictionary<int, BoneData>();
		public Dictionary<Transform, BonelessTransformData> bonelessTransformDefaults = new Dictionary<Transform, BonelessTransformData>();

		private float characterHeight;
		private bool updateFromOdeValue = true;

		public bool updateFromOde
		{
			get { return updateFromOdeValue; }
			set
			{
				updateFromOdeValue = value;
				foreach (BoneData b in bones)
				{
					if (b.rb != null) b.rb.disableUpdate = !value;
				}
			}
		}

		public Rig()
		{
		}

		// ---------------------------------------------------------------- building

		private class BoneSpec
		{
			public HumanBodyBones bone, parent;
			public BoneData.Category category;
			public float radius;
			public bool hinge;
			public Vector3 limits0, limits1, limits2; // x = low, y = high (degrees)
			public bool extremity;

			public BoneSpec(HumanBodyBones bone, HumanBodyBones parent, BoneData.Category category, float radius, bool hinge, Vector2 l0, Vector2 l1, Vector2 l2, bool extremity = false)
			{
				this.bone = bone;
				this.parent = parent;
				this.category = category;
				this.radius = radius;
				this.hinge = hinge;
				limits0 = l0;
				limits1 = l1;
				limits2 = l2;
				this.extremity = extremity;
			}
		}

		// Root first, every parent before its children. Limits are motor angles in degrees: axis 0
		// bends forward (positive) and back about the character's right, axis 1 bends sideways
		// (positive away from the body for the left limbs), axis 2 twists about the bone.
		private static readonly BoneSpec[] specs =
		{
			new BoneSpec(HumanBodyBones.Hips, HumanBodyBones.Hips, BoneData.Category.TORSO, 0.11f, false, Vector2.zero, Vector2.zero, Vector2.zero),
			new BoneSpec(HumanBodyBones.Spine, HumanBodyBones.Hips, BoneData.Category.TORSO, 0.11f, false, new Vector2(-40, 25), new Vector2(-25, 25), new Vector2(-30, 30)),
			new BoneSpec(HumanBodyBones.Chest, HumanBodyBones.Spine, BoneData.Category.TORSO, 0.15f, false, new Vector2(-30, 20), new Vector2(-20, 20), new Vector2(-25, 25)),
			new BoneSpec(HumanBodyBones.Neck, HumanBodyBones.Chest, BoneData.Category.TORSO, 0.09f, false, new Vector2(-45, 40), new Vector2(-35, 35), new Vector2(-60, 60), true),
			new BoneSpec(HumanBodyBones.Head, HumanBodyBones.Neck, BoneData.Category.TORSO, 0.10f, false, new Vector2(-30, 30), new Vector2(-25, 25), new Vector2(-40, 40), true),
			new BoneSpec(HumanBodyBones.LeftUpperArm, HumanBodyBones.Chest, BoneData.Category.LEFTARM, 0.045f, false, new Vector2(-60, 170), new Vector2(-30, 85), new Vector2(-80, 80)),
			new BoneSpec(HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, BoneData.Category.LEFTARM, 0.04f, true, new Vector2(-5, 150), Vector2.zero, Vector2.zero),
			new BoneSpec(HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, BoneData.Category.LEFTARM, 0.035f, false, new Vector2(-70, 70), new Vector2(-30, 30), new Vector2(-60, 60), true),
			new BoneSpec(HumanBodyBones.RightUpperArm, HumanBodyBones.Chest, BoneData.Category.RIGHTARM, 0.045f, false, new Vector2(-60, 170), new Vector2(-85, 30), new Vector2(-80, 80)),
			new BoneSpec(HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, BoneData.Category.RIGHTARM, 0.04f, true, new Vector2(-5, 150), Vector2.zero, Vector2.zero),
			new BoneSpec(HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, BoneData.Category.RIGHTARM, 0.035f, false, new Vector2(-70, 70), new Vector2(-30, 30), new Vector2(-60, 60), true),
			new BoneSpec(HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, BoneData.Category.LEGS, 0.07f, false, new Vector2(-30, 120), new Vector2(-25, 45), new Vector2(-40, 40)),
			new BoneSpec(HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, BoneData.Category.LEGS, 0.055f, true, new Vector2(-5, 150), Vector2.zero, Vector2.zero),
			new BoneSpec(HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, BoneData.Category.LEGS, 0.045f, false, new Vector2(-45, 30), new Vector2(-25, 25), new Vector2(-20, 20), true),
			new BoneSpec(HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, BoneData.Category.LEGS, 0.07f, false, new Vector2(-30, 120), new Vector2(-45, 25), new Vector2(-40, 40)),
			new BoneSpec(HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, BoneData.Category.LEGS, 0.055f, true, new Vector2(-5, 150), Vector2.zero, Vector2.zero),
			new BoneSpec(HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, BoneData.Category.LEGS, 0.045f, false, new Vector2(-45, 30), new Vector2(-25, 25), new Vector2(-20, 20), true),
		};

		private static readonly HumanBodyBones[,] mirrorPairs =
		{
			{ HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm },
			{ HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm },
			{ HumanBodyBones.LeftHand, HumanBodyBones.RightHand },
			{ HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg },
			{ HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg },
			{ HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot },
		};

		/// <summary>
		/// Builds the rig from targetCharacter's humanoid Animator: bone data for each biped bone
		/// and, with createPhysicsObjects, its body, geom and motored joint in the current physics
		/// context(s). constrainTo2d keeps every body in the plane z = 0.
		/// </summary>
		public void buildMecanimBipedRig(bool constrainTo2d)
		{
			bones.Clear();
			startTransformToBoneData.Clear();
			mecanimBoneToBoneData.Clear();
			odeBodyIdToBoneData.Clear();
			bonelessTransformDefaults.Clear();

			Animator animator = targetCharacter.GetComponent<Animator>();
			if (animator == null || !animator.isHuman)
			{
				Debug.LogError("Rig: the target character has no humanoid Animator");
				return;
			}
			Quaternion characterRotation = targetCharacter.rotation;
			Vector3 right = characterRotation * Vector3.right;
			Vector3 up = characterRotation * Vector3.up;
			Vector3 forward = characterRotation * Vector3.forward;

			foreach (BoneSpec spec in specs)
			{
				if (spec.bone == HumanBodyBones.Head && !extraHeadJoint) continue;
				Transform t = animator.GetBoneTransform(spec.bone);
				if (t == null) continue;
				BoneData b = new BoneData();
				b.name = t.name;
				b.index = bones.Count;
				b.mecanimBone = spec.bone;
				b.category = spec.category;
				b.controlTransform = t;
				b.isExtremePoint = spec.extremity && (spec.bone != HumanBodyBones.Neck || !extraHeadJoint);
				b.defaultRotation = t.localRotation;
				b.defaultEulers = t.localRotation.eulerAngles;
				b.defaultJointLocalPosition = t.localPosition;
				if (spec.bone != HumanBodyBones.Hips && mecanimBoneToBoneData.ContainsKey(spec.parent))
				{
					b.parent = mecanimBoneToBoneData[spec.parent];
				}
				b.thickness = spec.radius * thicknessMul(spec.bone);
				recordHierarchyToParent(b);
				bones.Add(b);
				startTransformToBoneData[t] = b;
				mecanimBoneToBoneData[spec.bone] = b;
			}

			// Where each bone's body lies: from the bone to its child bone (ends are extrapolated).
			Vector3[] starts = new Vector3[bones.Count];
			Vector3[] ends = new Vector3[bones.Count];
			for (int i = 0; i < bones.Count; i++)
			{
				segment(animator, bones[i], right, up, forward, out starts[i], out ends[i]);
			}

			int angleIndex = 0;
			for (int i = 0; i < bones.Count; i++)
			{
				BoneData b = bones[i];
				BoneSpec spec = Array.Find(specs, s => s.bone == b.mecanimBone);
				if (b.parent != null)
				{
					b.jointDef = jointDefinition(spec, b, right, up, starts[i], ends[i]);
					b.numFreedoms = b.jointDef.type == OdeJointDefinition.Type.Hinge ? 1 : 3;
					b.hingeAxis = 0;
				}
				b.firstAngleIndex = angleIndex;
				angleIndex += b.numFreedoms;
			}

			characterHeight = 0;
			float lowest = float.MaxValue, highest = float.MinValue;
			for (int i = 0; i < bones.Count; i++)
			{
				lowest = Mathf.Min(lowest, Mathf.Min(starts[i].y, ends[i].y) - bones[i].thickness);
				highest = Mathf.Max(highest, Mathf.Max(starts[i].y, ends[i].y) + bones[i].thickness);
			}
			characterHeight = highest - lowest;

			recordBonelessTransforms(targetCharacter);

			if (!createPhysicsObjects) return;

			for (int i = 0; i < bones.Count; i++)
			{
				createBody(bones[i], starts[i], ends[i], constrainTo2d);
			}
			for (int i = 0; i < bones.Count; i++)
			{
				if (bones[i].parent != null) createJoint(bones[i]);
			}
		}

		private float thicknessMul(HumanBodyBones bone)
		{
			switch (bone)
			{
				case HumanBodyBones.Chest:
					return chestThicknessMul;
				case HumanBodyBones.Neck:
					return neckThicknessMul;
				case HumanBodyBones.LeftUpperArm:
				case HumanBodyBones.RightUpperArm:
				case HumanBodyBones.LeftLowerArm:
				case HumanBodyBones.RightLowerArm:
					return armsThicknessMul;
				default:
					return 1.0f;
			}
		}

		private void recordHierarchyToParent(BoneData b)
		{
			if (b.parent == null) return;
			List<Transform> between = new List<Transform>();
			for (Transform t = b.controlTransform.parent; t != null && t != b.parent.controlTransform; t = t.parent)
			{
				between.Add(t);
			}
			if (between.Count == 0) return;
			b.transformHierarchyToParent = between.ToArray();
			b.localPositionHierarchyToParent = between.ConvertAll(t => t.localPosition).ToArray();
			b.localRotationHierarchyToParent = between.ConvertAll(t => t.localRotation).ToArray();
		}

		private void recordBonelessTransforms(Transform t)
		{
			if (t != targetCharacter && !startTransformToBoneData.ContainsKey(t))
			{
				bonelessTransformDefaults[t] = new BonelessTransformData { localPosition = t.localPosition, localRotation = t.localRotation };
			}
			foreach (Transform child in t)
			{
				recordBonelessTransforms(child);
			}
		}

		private Transform boneTransform(Animator animator, HumanBodyBones bone)
		{
			return mecanimBoneToBoneData.ContainsKey(bone) ? mecanimBoneToBoneData[bone].controlTransform : animator.GetBoneTransform(bone);
		}

		private void segment(Animator animator, BoneData b, Vector3 right, Vector3 up, Vector3 forward, out Vector3 start, out Vector3 end)
		{
			Vector3 p = b.controlTransform.position;
			start = p;
			switch (b.mecanimBone)
			{
				case HumanBodyBones.Hips:
					// The pelvis is a ball whose body faces forward along its -y axis, and the
					// chest one that faces along its +y axis, as the 2015 goals read them.
					start = p + forward * 0.01f;
					end = p - forward * 0.01f;
					return;
				case HumanBodyBones.Chest:
					{
						Vector3 centre = (p + animator.GetBoneTransform(HumanBodyBones.Neck).position) * 0.5f;
						start = centre - forward * 0.01f;
						end = centre + forward * 0.01f;
						return;
					}
				case HumanBodyBones.LeftFoot:
				case HumanBodyBones.RightFoot:
					{
						// From the heel to the toes, along the ground below the ankle.
						float height = Vector3.Dot(p - targetCharacter.position, up);
						Vector3 ground = p - up * (height * 0.5f);
						start = ground - forward * 0.06f;
						end = ground + forward * 0.18f;
						return;
					}
				case HumanBodyBones.LeftHand:
				case HumanBodyBones.RightHand:
					end = p + (p - b.parent.controlTransform.position).normalized * 0.16f;
					return;
				case HumanBodyBones.Head:
					end = p + (p - b.parent.controlTransform.position).normalized * 0.18f;
					return;
				case HumanBodyBones.Neck:
					if (!extraHeadJoint)
					{
						Vector3 head = animator.GetBoneTransform(HumanBodyBones.Head).position;
						end = head + (head - p).normalized * 0.15f;
						return;
					}
					end = boneTransform(animator, HumanBodyBones.Head).position;
					return;
			}
			Transform child = null;
			foreach (BoneSpec s in specs)
			{
				if (s.parent == b.mecanimBone && s.bone != b.mecanimBone && s.bone != HumanBodyBones.LeftUpperArm && s.bone != HumanBodyBones.RightUpperArm)
				{
					child = animator.GetBoneTransform(s.bone);
					break;
				}
			}
			end = child == null ? p + up * 0.2f : child.position;
		}

		private OdeJointDefinition jointDefinition(BoneSpec spec, BoneData b, Vector3 right, Vector3 up, Vector3 start, Vector3 end)
		{
			OdeJointDefinition def = new OdeJointDefinition();
			float widen = relaxedJointLimits ? 1.5f : 1.0f;
			if (spec.hinge)
			{
				def.type = OdeJointDefinition.Type.Hinge;
				// Knees bend the other way from elbows.
				bool knee = spec.bone == HumanBodyBones.LeftLowerLeg || spec.bone == HumanBodyBones.RightLowerLeg;
				def.axis = knee ? -right : right;
				def.lostop = Mathf.Max(-175, spec.limits0.x * widen);
				def.histop = Mathf.Min(175, spec.limits0.y * widen);
				return def;
			}
			def.type = OdeJointDefinition.Type.Ball;
			def.axis = right;
			Vector3 along = end - start;
			along -= right * Vector3.Dot(along, right);
			def.axis3 = along.sqrMagnitude > 1e-8f ? along.normalized : up;
			def.lostop = Mathf.Max(-175, spec.limits0.x * widen);
			def.histop = Mathf.Min(175, spec.limits0.y * widen);
			def.lostop2 = Mathf.Max(-85, spec.limits1.x * widen);
			def.histop2 = Mathf.Min(85, spec.limits1.y * widen);
			def.lostop3 = Mathf.Max(-175, spec.limits2.x * widen);
			def.histop3 = Mathf.Min(175, spec.limits2.y * widen);
			return def;
		}

		private void createBody(BoneData b, Vector3 start, Vector3 end, bool constrainTo2d)
		{
			Transform t = b.controlTransform;
			Vector3 direction = end - start;
			Vector3 centre = (start + end) * 0.5f;
			Quaternion bodyRotation = Quaternion.FromToRotation(Vector3.up, direction);

			OdeBody rb = t.gameObject.AddComponent<OdeBody>();
			rb.LocalOffset = Quaternion.Inverse(t.rotation) * (centre - t.position);
			rb.unityToOdeRotation = Quaternion.Inverse(t.rotation) * bodyRotation;
			rb.updatePhysicsFromControlledRotationAndPosition(t.position, t.rotation);
			b.rb = rb;

			bool foot = b.isLegSupportPart();
			if (foot && useBoxesForFeet)
			{
				OdeGeomBox box = t.gameObject.AddComponent<OdeGeomBox>();
				box.lengths = new Vector3(2 * b.thickness, direction.magnitude, 2 * b.thickness);
				box.SetDensity(density);
				b.c = box;
			}
			else
			{
				OdeGeomCapsule capsule = t.gameObject.AddComponent<OdeGeomCapsule>();
				capsule.radius = b.thickness;
				capsule.length = foot ? Mathf.Max(0.02f, direction.magnitude - 2 * b.thickness) : Mathf.Max(0.02f, direction.magnitude - b.thickness);
				capsule.SetDensity(density);
				b.c = capsule;
			}
			b.cachedMass = rb.mass;
			odeBodyIdToBoneData[rb.BodyId] = b;

			if (constrainTo2d)
			{
				int plane = UnityOde.odeJointCreatePlane2D();
				UnityOde.odeJointAttach(plane, rb.BodyId, 0);
			}
		}

		private void createJoint(BoneData b)
		{
			BoneData p = b.parent;
			Vector3 anchor = b.controlTransform.position;
			Quaternion parentRotation = p.rb.rotation, childRotation = b.rb.rotation;
			b.restRelativeRotation = Quaternion.Inverse(parentRotation) * childRotation;
			b.anchorInParent = Quaternion.Inverse(parentRotation) * (anchor - p.rb.position);
			b.anchorInChild = Quaternion.Inverse(childRotation) * (anchor - b.rb.position);
			b.axisX = (Quaternion.Inverse(parentRotation) * b.jointDef.axis).normalized;
			if (b.jointDef.type == OdeJointDefinition.Type.Hinge)
			{
				OdeJointHinge hinge = b.controlTransform.gameObject.AddComponent<OdeJointHinge>();
				hinge.def = b.jointDef;
				hinge.attach(p.rb, b.rb, anchor);
				b.joint = b.motor = b.hinge = hinge;
				return;
			}
			Vector3 z = Quaternion.Inverse(parentRotation) * b.jointDef.axis3;
			z = (z - b.axisX * Vector3.Dot(z, b.axisX)).normalized;
			b.axisZ = z;
			b.axisY = Vector3.Cross(z, b.axisX);
			OdeJointBall ball = b.controlTransform.gameObject.AddComponent<OdeJointBall>();
			ball.def = b.jointDef;
			ball.attach(p.rb, b.rb, anchor);
			OdeJointAMotor amotor = b.controlTransform.gameObject.AddComponent<OdeJointAMotor>();
			amotor.def = b.jointDef;
			amotor.attach(p.rb, b.rb, anchor);
			b.joint = ball;
			b.motor = b.amotor = amotor;
		}

		public void printRig()
		{
			float total = 0;
			foreach (BoneData b in bones)
			{
				total += b.cachedMass;
				Debug.Log("Rig bone " + b.index + ": " + b.name + " (" + b.category + "), parent " + (b.parent == null ? "-" : b.parent.name) + ", " + b.numFreedoms + " freedoms from angle " + b.firstAngleIndex + ", mass " + b.cachedMass.ToString("0.00"));
			}
			Debug.Log("Rig: " + bones.Count + " bones, " + GetRigNumFreedoms() + " motor angles, mass " + total.ToString("0.0") + " kg, height " + characterHeight.ToString("0.00") + " m");
		}

		// ---------------------------------------------------------------- lookups

		public int GetRigNumFreedoms()
		{
			int n = 0;
			foreach (BoneData b in bones)
			{
				n += b.numFreedoms;
			}
			return n;
		}

		public int getBoneDataIdxForMecanimPart(HumanBodyBones bone)
		{
			BoneData b;
			return mecanimBoneToBoneData.TryGetValue(bone, out b) ? b.index : -1;
		}

		public int getRootIndex()
		{
			return 0;
		}

		public int getChestIndex()
		{
			return getBoneDataIdxForMecanimPart(HumanBodyBones.Chest);
		}

		public int getHeadIndex()
		{
			int head = getBoneDataIdxForMecanimPart(HumanBodyBones.Head);
			return head >= 0 ? head : getBoneDataIdxForMecanimPart(HumanBodyBones.Neck);
		}

		public List<int> getEndEffectorIndices()
		{
			return new List<int>
			{
				getBoneDataIdxForMecanimPart(HumanBodyBones.LeftHand),
				getBoneDataIdxForMecanimPart(HumanBodyBones.RightHand),
				getBoneDataIdxForMecanimPart(HumanBodyBones.LeftFoot),
				getBoneDataIdxForMecanimPart(HumanBodyBones.RightFoot)
			};
		}

		public float getCharacterHeight()
		{
			return characterHeight;
		}

		// ---------------------------------------------------------------- poses

		/// <summary>The body rotation of bone i of the source rig (its physics body, or its Transform seen through this rig's body offsets).</summary>
		private Quaternion sourceBodyRotation(Rig source, int i)
		{
			BoneData s = source.bones[i];
			if (s.rb != null)
			{
				return s.rb.rotation;
			}
			return bones[i].rb.unityToPhysicsRotation(s.controlTransform.rotation);
		}

		/// <summary>The motor angles (degrees) that reproduce the source rig's pose; the source may be this rig or one without physics.</summary>
		public void poseToMotorAngles(Rig source, ref float[] angles)
		{
			for (int i = 0; i < bones.Count; i++)
			{
				BoneData b = bones[i];
				if (b.motor == null) continue;
				Quaternion q1 = sourceBodyRotation(source, b.parent.index);
				Quaternion q2 = sourceBodyRotation(source, i);
				if (b.hinge != null)
				{
					angles[b.firstAngleIndex] = Mathf.Rad2Deg * UnityOde.odeJointGetHingeAngleFromBodyRotations(b.hinge.JointId, q1, q2);
				}
				else
				{
					Vector3 a;
					UnityOde.odeJointGetAMotorAnglesFromBodyRotations(b.amotor.JointId, q1, q2, out a);
					angles[b.firstAngleIndex] = Mathf.Rad2Deg * a.x;
					angles[b.firstAngleIndex + 1] = Mathf.Rad2Deg * a.y;
					angles[b.firstAngleIndex + 2] = Mathf.Rad2Deg * a.z;
				}
			}
		}

		/// <summary>The simulated motor angles (degrees) of the current physics context.</summary>
		public void getCurrentSteppedPoseFromCharacter(ref float[] pose)
		{
			foreach (BoneData b in bones)
			{
				if (b.motor == null) continue;
				Vector3 a;
				UnityOde.odeJointGetMotorAnglesDegrees(b.motor.JointId, out a);
				for (int k = 0; k < b.numFreedoms; k++)
				{
					pose[b.firstAngleIndex + k] = a[k];
				}
			}
		}

		/// <summary>The child's rotation relative to its parent body at these motor angles (degrees), the inverse of the joint's angle rule.</summary>
		private Quaternion relativeRotation(BoneData b, float[] angles)
		{
			if (b.hinge != null)
			{
				return Quaternion.AngleAxis(-angles[b.firstAngleIndex], b.axisX) * b.restRelativeRotation;
			}
			// Motor angles are the Euler angles of the first body relative to the second: the
			// child turns by their negatives about axis 0, then 1, then 2 of the joint frame.
			Quaternion d = Quaternion.AngleAxis(-angles[b.firstAngleIndex], b.axisX)
				* Quaternion.AngleAxis(-angles[b.firstAngleIndex + 1], rotateToFrame(b, Vector3.up))
				* Quaternion.AngleAxis(-angles[b.firstAngleIndex + 2], rotateToFrame(b, Vector3.forward));
			return d * b.restRelativeRotation;
		}

		/// <summary>An axis of the joint frame after the preceding rotations: Euler rotations about moving axes equal rotations about the fixed frame in reverse order.</summary>
		private static Vector3 rotateToFrame(BoneData b, Vector3 frameAxis)
		{
			return frameAxis == Vector3.up ? b.axisY : b.axisZ;
		}

		/// <summary>
		/// Poses the bodies from the root body's current pose and the motor angles (degrees); with
		/// updateUnityTransforms the bones follow.
		/// </summary>
		public void motorAnglesToPose(float[] angles, bool updateUnityTransforms)
		{
			Quaternion[] rotations = new Quaternion[bones.Count];
			Vector3[] positions = new Vector3[bones.Count];
			for (int i = 0; i < bones.Count; i++)
			{
				BoneData b = bones[i];
				if (b.parent == null)
				{
					rotations[i] = b.rb.rotation;
					positions[i] = b.rb.position;
					continue;
				}
				int p = b.parent.index;
				rotations[i] = b.motor == null ? rotations[p] * b.restRelativeRotation : rotations[p] * relativeRotation(b, angles);
				Vector3 anchor = positions[p] + rotations[p] * b.anchorInParent;
				positions[i] = anchor - rotations[i] * b.anchorInChild;
			}
			for (int i = 0; i < bones.Count; i++)
			{
				bones[i].rb.position = positions[i];
				bones[i].rb.rotation = rotations[i];
			}
			if (updateUnityTransforms)
			{
				foreach (BoneData b in bones)
				{
					b.rb.updateTransfromFromPhysics();
				}
			}
		}

		public void updatePhysicsFromUnityTransforms()
		{
			foreach (BoneData b in bones)
			{
				b.rb.updatePhysicsFromControlledRotationAndPosition(b.controlTransform.position, b.controlTransform.rotation);
			}
		}

		/// <summary>Bones whose angles lie outside their joint's stops.</summary>
		public List<BoneData> findViolatedAngleLimits(float[] angles)
		{
			List<BoneData> violated = new List<BoneData>();
			foreach (BoneData b in bones)
			{
				if (b.jointDef == null) continue;
				float[] lo = { b.jointDef.lostop, b.jointDef.lostop2, b.jointDef.lostop3 };
				float[] hi = { b.jointDef.histop, b.jointDef.histop2, b.jointDef.histop3 };
				for (int k = 0; k < b.numFreedoms; k++)
				{
					float a = angles[b.firstAngleIndex + k];
					if (a < lo[k] || a > hi[k])
					{
						violated.Add(b);
						break;
					}
				}
			}
			return violated;
		}

		/// <summary>The mirror pose: left and right limbs swap, and rotations about the up and forward axes change sign.</summary>
		public void getMirroredAngles(float[] src, ref float[] dst)
		{
			foreach (BoneData b in bones)
			{
				if (b.numFreedoms == 0) continue;
				BoneData m = mirrorOf(b);
				for (int k = 0; k < b.numFreedoms; k++)
				{
					float a = src[b.firstAngleIndex + k];
					dst[m.firstAngleIndex + k] = k == 0 ? a : -a;
				}
			}
		}

		private BoneData mirrorOf(BoneData b)
		{
			for (int i = 0; i < mirrorPairs.GetLength(0); i++)
			{
				HumanBodyBones other = mirrorPairs[i, 0] == b.mecanimBone ? mirrorPairs[i, 1] : mirrorPairs[i, 1] == b.mecanimBone ? mirrorPairs[i, 0] : b.mecanimBone;
				if (other != b.mecanimBone && mecanimBoneToBoneData.ContainsKey(other)) return mecanimBoneToBoneData[other];
			}
			return b;
		}

		/// <summary>Copies the bones' local rotations (and with copyRoot the root's pose) from one rig's character to another's.</summary>
		public static void copyPose(Rig src, Rig dst, bool copyRoot)
		{
			for (int i = 0; i < src.bones.Count && i < dst.bones.Count; i++)
			{
				if (i == 0 && copyRoot)
				{
					dst.bones[0].controlTransform.position = src.bones[0].controlTransform.position;
					dst.bones[0].controlTransform.rotation = src.bones[0].controlTransform.rotation;
				}
				else if (i > 0)
				{
					dst.bones[i].controlTransform.localRotation = src.bones[i].controlTransform.localRotation;
				}
			}
		}

		private static Quaternion mirrorRotation(Quaternion q)
		{
			return new Quaternion(q.x, -q.y, -q.z, q.w);
		}

		/// <summary>Mirrors the pose of the target character's motored bones: left and right swap, reflected across the character's middle.</summary>
		public static void mirrorMotoredBones(Rig target, Rig physicsRig)
		{
			Dictionary<int, Quaternion> mirrored = new Dictionary<int, Quaternion>();
			foreach (BoneData b in physicsRig.bones)
			{
				if (b.motor == null) continue;
				BoneData m = physicsRig.mirrorOf(b);
				mirrored[m.index] = mirrorRotation(target.bones[b.index].controlTransform.localRotation);
			}
			foreach (KeyValuePair<int, Quaternion> kv in mirrored)
			{
				target.bones[kv.Key].controlTransform.localRotation = kv.Value;
			}
		}

		/// <summary>Copies the left side's pose onto the right side, mirrored.</summary>
		public static void makeSymmetric(Rig target, Rig physicsRig)
		{
			for (int i = 0; i < mirrorPairs.GetLength(0); i++)
			{
				BoneData left, right;
				if (!physicsRig.mecanimBoneToBoneData.TryGetValue(mirrorPairs[i, 0], out left) || !physicsRig.mecanimBoneToBoneData.TryGetValue(mirrorPairs[i, 1], out right)) continue;
				if (left.motor == null) continue;
				target.bones[right.index].controlTransform.localRotation = mirrorRotation(target.bones[left.index].controlTransform.localRotation);
			}
		}

		// ---------------------------------------------------------------- motors

		public void initJointMotors(float timeStep, float positionSpring, float stopSpring, float damper, float maxForce)
		{
			foreach (BoneData b in bones)
			{
				if (b.motor != null) b.motor.setMotorParams(timeStep, positionSpring, stopSpring, damper, maxForce);
			}
		}

		public void setFMaxForAllMotors(float fmax)
		{
			foreach (BoneData b in bones)
			{
				if (b.motor != null) UnityOde.odeJointSetFmax(b.motor.JointId, fmax, fmax, fmax);
			}
		}

		/// <summary>Each motor's maximum force from its category's slot, fmax[offset + category]; negative values count as zero.</summary>
		public void setFMaxForEachCategory(float[] fmax, int offset = 0)
		{
			float[] clamped = new float[4];
			for (int k = 0; k < 4; k++)
			{
				clamped[k] = Mathf.Max(0, fmax[offset + k]);
			}
			setFMaxForEachCategorySimple(clamped, 0);
		}

		public void setFMaxForEachCategorySimple(float[] fmax, int offset)
		{
			foreach (BoneData b in bones)
			{
				if (b.motor == null) continue;
				float f = fmax[offset + (int)b.category];
				UnityOde.odeJointSetFmax(b.motor.JointId, f, f, f);
			}
		}

		/// <summary>The maximum motor force of each category in the current physics context, written from offset.</summary>
		public void getCurrentFMaxForEachCategory(ref float[] fmax, int offset)
		{
			for (int k = 0; k < 4; k++)
			{
				foreach (BoneData b in bones)
				{
					if (b.motor == null || (int)b.category != k) continue;
					fmax[offset + k] = b.hinge != null ? b.hinge.fmax : b.amotor.fmax;
					break;
				}
			}
		}

		/// <summary>Motor velocities that bring each joint to its target angle (degrees) in timeStep times mysteryMultiplier, at most maxTargetVel.</summary>
		public void driveMotorsToTarget(float timeStep, float[] targetAngles)
		{
			foreach (BoneData b in bones)
			{
				if (b.motor != null) driveMotor(b, timeStep, targetAngles, b.firstAngleIndex);
			}
		}

		private void driveMotor(BoneData b, float timeStep, float[] targetAngles, int offset)
		{
			Vector3 current;
			UnityOde.odeJointGetMotorAnglesDegrees(b.motor.JointId, out current);
			float maxDegrees = maxTargetVel * Mathf.Rad2Deg;
			float[] v = new float[3];
			for (int k = 0; k < b.numFreedoms; k++)
			{
				v[k] = Mathf.Clamp(Mathf.DeltaAngle(current[k], targetAngles[offset + k]) / (timeStep * mysteryMultiplier), -maxDegrees, maxDegrees);
			}
			setMotorVelocity(b, v);
		}

		private static void setMotorVelocity(BoneData b, float[] degreesPerSecond)
		{
			if (b.hinge != null)
			{
				UnityOde.odeJointSetHingeParam(b.hinge.JointId, OdeJoint.dParamVel, Mathf.Deg2Rad * degreesPerSecond[0]);
			}
			else
			{
				UnityOde.odeJointSetAMotorVelocitiesDegreesPerSecond(b.amotor.JointId, degreesPerSecond[0], degreesPerSecond[1], degreesPerSecond[2]);
			}
		}

		/// <summary>Drives one bone's motor toward the pose of the same bone of the target rig.</summary>
		public void driveMotoredBoneToTargetRig(float timeStep, int boneIdx, Rig target)
		{
			float[] angles = new float[GetRigNumFreedoms()];
			poseToMotorAngles(target, ref angles);
			driveMotor(bones[boneIdx], timeStep, angles, bones[boneIdx].firstAngleIndex);
		}

		/// <summary>Torque control: one torque per motor angle, added for the next step.</summary>
		public void setMotorTorques(float[] torques)
		{
			foreach (BoneData b in bones)
			{
				if (b.motor == null) continue;
				int i = b.firstAngleIndex;
				if (b.hinge != null)
				{
					UnityOde.odeJointAddHingeTorque(b.hinge.JointId, torques[i]);
				}
				else
				{
					UnityOde.odeJointAddAMotorTorques(b.amotor.JointId, torques[i], torques[i + 1], torques[i + 2]);
				}
			}
		}

		/// <summary>The hinge angle (degrees) a bone's Transform would have at this world rotation, its parent bone as it is now.</summary>
		public float boneTargetToHingeAngle(int boneIdx, Quaternion target)
		{
			BoneData b = bones[boneIdx];
			if (b.hinge == null) return 0;
			Quaternion q1 = b.parent.rb.unityToPhysicsRotation(b.parent.controlTransform.rotation);
			Quaternion q2 = b.rb.unityToPhysicsRotation(target);
			return Mathf.Rad2Deg * UnityOde.odeJointGetHingeAngleFromBodyRotations(b.hinge.JointId, q1, q2);
		}

		public void setHingeAngleToMotorAngles(int boneIdx, float angle, ref float[] pose, float lerp)
		{
			BoneData b = bones[boneIdx];
			pose[b.firstAngleIndex] = Mathf.Lerp(pose[b.firstAngleIndex], angle, lerp);
		}

		// ---------------------------------------------------------------- bodies

		public void setKinematic(bool kinematic)
		{
			foreach (BoneData b in bones)
			{
				if (b.rb != null) b.rb.isKinematic = kinematic;
			}
		}

		public Vector3 getCOM()
		{
			float total = 0;
			Vector3 com = Vector3.zero;
			foreach (BoneData b in bones)
			{
				total += b.cachedMass;
				com += b.cachedMass * b.rb.position;
			}
			return com / total;
		}

		public Vector3 getCOMVelocity()
		{
			float total = 0;
			Vector3 v = Vector3.zero;
			foreach (BoneData b in bones)
			{
				total += b.cachedMass;
				v += b.cachedMass * b.rb.velocity;
			}
			return v / total;
		}

		/// <summary>The centre of mass relative to the point between the feet: x along the line from the left foot to the right, y up, z forward.</summary>
		public Vector3 getGetCOMRelativeToMeanFeet(Vector3 leftFoot, Vector3 rightFoot, Vector3 com)
		{
			Vector3 d = com - (leftFoot + rightFoot) * 0.5f;
			Vector3 x = rightFoot - leftFoot;
			x.y = 0;
			x = x.sqrMagnitude > 1e-8f ? x.normalized : Vector3.right;
			Vector3 z = Vector3.Cross(x, Vector3.up);
			return new Vector3(Vector3.Dot(d, x), d.y, Vector3.Dot(d, z));
		}

		/// <summary>A spring toward the plane z = 0 on the bone's body.</summary>
		public void add2DSoftConstraintForce(BoneData bone, float k)
		{
			Vector3 p = bone.rb.position;
			Vector3 v = bone.rb.velocity;
			float m = bone.cachedMass;
			UnityOde.odeBodyAddForce(bone.rb.BodyId, new Vector3(0, 0, -k * m * p.z - 2 * Mathf.Sqrt(k) * m * v.z));
		}

		/// <summary>A torsion spring turning the bone's body toward the target rotation.</summary>
		public void add2DSoftConstraintTorque(BoneData bone, float k, Quaternion target)
		{
			Quaternion delta = target * Quaternion.Inverse(bone.rb.rotation);
			float angle;
			Vector3 axis;
			delta.ToAngleAxis(out angle, out axis);
			if (angle > 180) angle -= 360;
			float m = bone.cachedMass;
			Vector3 torque = k * m * Mathf.Deg2Rad * angle * axis - 2 * Mathf.Sqrt(k) * m * bone.rb.angularVelocity;
			UnityOde.odeBodyAddTorque(bone.rb.BodyId, torque);
		}

		/// <summary>Turns the head toward a reference rotation of its body, by blend, for display.</summary>
		public void postProcessHeadIK(Quaternion headRot, float blend)
		{
			BoneData head = bones[getHeadIndex()];
			Quaternion body = Quaternion.Slerp(head.rb.rotation, headRot, blend);
			head.controlTransform.rotation = head.rb.physicsToUnityRotation(body);
		}

		// ---------------------------------------------------------------- boneless transforms

		public Dictionary<Transform, BonelessTransformData> getBonelessTransformStates()
		{
			Dictionary<Transform, BonelessTransformData> states = new Dictionary<Transform, BonelessTransformData>();
			foreach (Transform t in bonelessTransformDefaults.Keys)
			{
				states[t] = new BonelessTransformData { localPosition = t.localPosition, localRotation = t.localRotation };
			}
			return states;
		}

		public void setBonelessTransforms(Dictionary<Transform, BonelessTransformData> states)
		{
			foreach (KeyValuePair<Transform, BonelessTransformData> kv in states)
			{
				kv.Key.localPosition = kv.Value.localPosition;
				kv.Key.localRotation = kv.Value.localRotation;
			}
		}

		public void resetBonelessTransforms()
		{
			setBonelessTransforms(bonelessTransformDefaults);
		}
	}
}
