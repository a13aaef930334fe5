using UnityEngine;

namespace RennoVex
{
	/// <summary>
	/// Posing a character by hand: every bone of its rig (built without physics) has a handle. A
	/// left click focuses the handle of the bone nearest the pointer; dragging turns the focused
	/// bone about the view direction, following the pointer around the bone.
	/// </summary>
	public class Poser : MonoBehaviour
	{
		public class Handle
		{
			public Transform target;
			public bool highlighted;

			public Transform getFocusTarget()
			{
				return target;
			}
		}

		public Transform targetCharacter;
		public Rig rig = new Rig();
		public Handle focusedHandle;
		/// <summary>How far from the pointer's ray (metres) a bone can still be picked.</summary>
		public float pickDistance = 0.15f;

		private Handle[] handles;
		private Vector3 dragFrom;

		public void initialize()
		{
			if (handles != null) return;
			if (targetCharacter == null) targetCharacter = transform;
			rig.targetCharacter = targetCharacter;
			rig.createPhysicsObjects = false;
			rig.buildMecanimBipedRig(false);
			handles = new Handle[rig.bones.Count];
			for (int i = 0; i < handles.Length; i++)
			{
				handles[i] = new Handle { target = rig.bones[i].controlTransform };
			}
		}

		void Start()
		{
			initialize();
		}

		void Update()
		{
			Camera cam = Camera.main;
			if (cam == null) return;
			Ray ray = cam.ScreenPointToRay(Input.mousePosition);
			if (Input.GetMouseButtonDown(0))
			{
				focusedHandle = null;
				float best = pickDistance;
				foreach (Handle h in handles)
				{
					Vector3 toBone = h.target.position - ray.origin;
					float distance = Vector3.Cross(ray.direction, toBone).magnitude;
					if (distance < best && Vector3.Dot(toBone, ray.direction) > 0)
					{
						best = distance;
						focusedHandle = h;
					}
				}
				if (focusedHandle != null) dragFrom = pointerOnPlane(ray, focusedHandle.target.position, cam);
			}
			else if (Input.GetMouseButton(0) && focusedHandle != null && focusedHandle.target != rig.bones[0].controlTransform)
			{
				Vector3 pivot = focusedHandle.target.position;
				Vector3 dragTo = pointerOnPlane(ray, pivot, cam);
				Vector3 a = dragFrom - pivot, b = dragTo - pivot;
				if (a.sqrMagnitude > 1e-6f && b.sqrMagnitude > 1e-6f)
				{
					focusedHandle.target.rotation = Quaternion.FromToRotation(a, b) * focusedHandle.target.rotation;
				}
				dragFrom = dragTo;
			}
		}

		private static Vector3 pointerOnPlane(Ray ray, Vector3 point, Camera cam)
		{
			Plane plane = new Plane(cam.transform.forward, point);
			float enter;
			return plane.Raycast(ray, out enter) ? ray.GetPoint(enter) : point;
		}
	}
}
