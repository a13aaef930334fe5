using UnityEngine;

/// <summary>
/// Keeps the camera at its starting offset from the target, looking at it; moved once per
/// simulated frame of reference playback.
/// </summary>
public class ReferenceAnimationCamera : MonoBehaviour
{
	public Transform target;

	private Vector3 offset;
	private bool hasOffset;

	public void positionUpdate()
	{
		if (target == null) return;
		if (!hasOffset)
		{
			offset = transform.position - target.position;
			hasOffset = true;
		}
		Vector3 p = target.position + offset;
		p.y = transform.position.y;
		transform.position = p;
		transform.LookAt(target.position);
	}
}
