/*
 * Keyframe track of positions and rotations keyed by time: addPoint keeps the list sorted by t,
 * and getVal finds the nearest key on each side of a query time, then lerps the position and
 * slerps the rotation between them, holding the end values outside the keyed range.
 */
using UnityEngine;
using System.Collections.Generic;
namespace RennoVex
{
	public class AnimationSpline {		
		public List<ControlPoint> points = new List<ControlPoint>();
		public AnimationSpline() {
		}
		public bool getVal(float t, out Vector3 vOut,out Quaternion qOut) {
			ControlPoint before=null;
			ControlPoint after=null;
			// Before ends as the latest point with t<=query and after as the earliest with
			// t>=query; a query exactly on a key makes both the same point.
			for (int i=0;i<points.Count;i++) {
				if (points[i].t<=t) {
					if (before==null || points[i].t>before.t) before=points[i];
				};
				if (points[i].t>=t) {
					if (after==null || points[i].t<after.t)	after=points[i];
				}
			}
			if (before==null && after==null) {
				Debug.LogError("Trying to interpolate a Vector3Spline with no controlpoints");
				vOut=Vector3.zero;
				qOut=Quaternion.identity;
				return false;
			}
			if (after==null) {
				vOut=points[points.Count-1].v;
				qOut=points[points.Count-1].q;
			} else if (before==null) {
				vOut=points[0].v;
				qOut=points[0].q;
			} else if (after.t-before.t < 0.001f) {
				//we shouldn't ever end up here, but just in case
				vOut=after.v;
				qOut=after.q;
			} else{
				// Example: keys at t=1 and t=3 with a query of 1.5 give w=0.25.
				float w=(t-before.t)/(after.t-before.t);				
				vOut=Vector3.Lerp(before.v,after.v,w);
				qOut=Quaternion.Slerp(before.q,after.q,w);
			}
			return true;
		}
		public void addPoint(ControlPoint newPoint) {
			int i=0;
			for (i=0;i<points.Count;i++) 			{
				// Strictly greater, so a point whose time is already present is inserted after the
				// existing ones.
				if (points[i].t>newPoint.t) {
					break;
				}
			}			
			points.Insert(i,newPoint);
		}
		public void removePoint(int idx) {
			points.RemoveAt(idx);
		}
		public int getPointIdx(float time) {
			for (int i=0;i<points.Count;i++) {
				if (points[i].t==time)
					return i;
			}
			return -1;
		}
		public class ControlPoint {
			public Vector3 v;
			public Quaternion q;
			public float t;
		}
		
	}
}
