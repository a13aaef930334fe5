using System;
using System.Collections.Generic;
using UnityEngine;

namespace RennoVex
{
	/// <summary>
	/// PreCalculatedAnimation contains both the joint angle data used for posing i.e. driving motors to produce the desired animation & other 
	/// data that just describes the motion and requires a physics engine. This other data includes the COM trajectory for e.g. predicting trajectories during simulation.
	/// It could also end up being used to drive some other animation that looks the same, but where posing by joint angles isn't possible. 
	/// </summary>
	public class PreCalculatedAnimation
	{
		/// <summary>
		/// Must equal the number of entries in every per-frame list; incremented only after a frame
		/// is fully sampled.
		/// </summary>
		public int framesAmount;//= preCalculated.comPositions.Count!!
		//Data for pose tracking and some input/output uses
		public List<float[]> angles=new List<float[]>();
		public List<Vector3[]> positions=new List<Vector3[]>();
		public List<Quaternion[]> rotations=new List<Quaternion[]>();
		public List<Vector3[]> linearVelocities=new List<Vector3[]>();
		public List<Vector3[]> angularVelocities=new List<Vector3[]>();
		public List<Vector3> rootPositions=new List<Vector3>();
		public List<Quaternion> rootRotations=new List<Quaternion>();
		//For motion analysis
		public List<Vector3> comPositions=new List<Vector3>();
		public List<Vector3> comLinearVelocities=new List<Vector3>();
	}
	//get small chunk of animation from unity, make pose and motor angles data and store for running fitness values against a hypothesized motion
	public class AnimationSampler
	{
		Animator animator;
		ReferenceMotionOptimizer motionOptimizer;
		int poseAnglesAmount;
		int bonesAmount;

		public AnimationSampler(ReferenceMotionOptimizer motionOptimizer, Animator animator)
		{
			this.motionOptimizer = motionOptimizer;
			this.animator = animator;
			this.poseAnglesAmount = motionOptimizer.rig.GetRigNumFreedoms();
			bonesAmount = motionOptimizer.rig.bones.Count;
		}

		//sample a small chunk of animation from unity for extracting gait parameters etc
		public PreCalculatedAnimation sampleAnimation(int framesAmount)
		{
			PreCalculatedAnimation preCalculated = new PreCalculatedAnimation ();
			float timeStep = motionOptimizer.timeStep;
			// Starts from the origin so sampled positions do not depend on where the character was
			// left.
			animator.transform.position = Vector3.zero;
			animator.transform.rotation = Quaternion.identity;
			//sample a desired amount of frames at a step
			animator.enabled = true;
			for (int frameIndex=0; frameIndex!=framesAmount; ++frameIndex) {
				sampleAnimationFrame (ref preCalculated, frameIndex);
				// The frame is recorded before advancing, so frame 0 is the clip's initial pose.
				animator.Update (timeStep);
			}
			animator.enabled = false;
			//make sure the previous velocity is consistent with the first (used when we wrap the sampling around)
			for (int j=0; j!=bonesAmount; ++j) {
				// Frame 0 has no previous frame and was stored as zero; copying frame 1 keeps
				// velocities continuous when playback wraps. Needs at least two frames or the
				// index is out of range.
				preCalculated.linearVelocities [0] [j] = preCalculated.linearVelocities [1] [j];
				preCalculated.angularVelocities [0] [j] = preCalculated.angularVelocities [1] [j];
				preCalculated.comLinearVelocities [0] = preCalculated.comLinearVelocities [1];
			}
			//center on horisontal plane. if we just use relative positions, exact same code can be used to simulate something else.
			centerSampledAnimation (ref preCalculated);
			return preCalculated;
		}

		//sample an animation frame from unity
		private void sampleAnimationFrame(ref PreCalculatedAnimation preCalculated,int frameIndex)
		{
			//first sample root/control joint states
			int rootIndex = motionOptimizer.rig.getRootIndex ();
			preCalculated.rootPositions.Add (motionOptimizer.rig.bones [rootIndex].controlTransform.position);
			preCalculated.rootRotations.Add (motionOptimizer.rig.bones [rootIndex].controlTransform.rotation);
			//sample the motor angles for the current frame
			motionOptimizer.rig.updatePhysicsFromUnityTransforms();//we want to use center of mass of torso as com of character
			float[] angles = new float[poseAnglesAmount];
			motionOptimizer.rig.poseToMotorAngles(motionOptimizer.rig, ref angles);
			//add the computed outputs to permanent data containers
			preCalculated.comPositions.Add(motionOptimizer.rig.getCOM());
			if(frameIndex==0){
				preCalculated.comLinearVelocities.Add(new Vector3());
			} else {
				// Finite difference: a 0.02 m move over a 0.01 s step gives 2 m/s.
				Vector3 comLinearVelocity = (preCalculated.comPositions[frameIndex]-preCalculated.comPositions[frameIndex-1])/motionOptimizer.timeStep;
				preCalculated.comLinearVelocities.Add(comLinearVelocity);
			}
			preCalculated.angles.Add(angles);
			preCalculated.positions.Add(new Vector3[bonesAmount]);
			for (int j=0; j!=bonesAmount; ++j) {
				preCalculated.positions[frameIndex][j]=motionOptimizer.rig.bones[j].rb.transform.position;
			}
			preCalculated.rotations.Add(new Quaternion[bonesAmount]);
			for (int j=0; j!=bonesAmount; ++j) {
				preCalculated.rotations[frameIndex][j]=motionOptimizer.rig.bones[j].rb.transform.rotation;
			}
			preCalculated.linearVelocities.Add(new Vector3[bonesAmount]);
			preCalculated.angularVelocities.Add(new Vector3[bonesAmount]);
			//calculate velocities if not the first frame
			if (frameIndex != 0) {
				for (int j=0; j!=bonesAmount; ++j) {
					//calculate the linear velocity
					Vector3 prevPos = preCalculated.positions[frameIndex-1][j];
					Vector3 thisPos = preCalculated.positions[frameIndex][j];
					preCalculated.linearVelocities[frameIndex][j] = (thisPos-prevPos)/motionOptimizer.timeStep;
					//calculate the angular velocity
					Quaternion prevRot = preCalculated.rotations[frameIndex-1][j];
					Quaternion thisRot = preCalculated.rotations[frameIndex][j];
					// Angular velocity is the rotation from the previous to this frame in radians,
					// divided by the time step.
					Vector3 thisRotDiff = rotationDifference(ref prevRot,ref thisRot);
					preCalculated.angularVelocities[frameIndex][j] = thisRotDiff/motionOptimizer.timeStep;
				}
			}
			//increment the size after all items sampled
			preCalculated.framesAmount++;
		}

		/// <summary>
		/// Sets bone 0 as the root, while sampling reads the root from getRootIndex; the two must
		/// agree. Velocities are set after the physics update so they are not overwritten.
		/// </summary>
		public static void applyPose(Rig rig, PreCalculatedAnimation preCalculated, int keyIndex, bool updateRoot=true){
			int bonesAmount = rig.bones.Count;
			rig.motorAnglesToPose(preCalculated.angles[keyIndex],true);
			//position
			if(updateRoot) {
				rig.bones[0].controlTransform.position = preCalculated.rootPositions[keyIndex];//relative
				rig.bones[0].controlTransform.rotation = preCalculated.rootRotations[keyIndex];
			}
			rig.updatePhysicsFromUnityTransforms();
			for (int j=0; j!=bonesAmount; ++j) {
				rig.bones[j].rb.velocity = preCalculated.linearVelocities[keyIndex][j];
				rig.bones[j].rb.angularVelocity = preCalculated.angularVelocities[keyIndex][j];	
			}
		}

		static Vector3 rotationDifference(ref Quaternion prevRot,ref Quaternion thisRot){
			// Quaternions q and -q are the same rotation; opposite hemispheres give an angle over
			// 180 degrees, which is taken the short way.
			Quaternion dr = thisRot * Quaternion.Inverse(prevRot);//rotation from previous to this
			float angle;
			Vector3 axis;
			dr.ToAngleAxis(out angle,out axis);
			if (angle > 180) angle -= 360;
			// ToAngleAxis gives degrees; converted to radians, e.g. 90 degrees becomes about
			// 1.571.
			return Mathf.Deg2Rad*angle*axis;

		}

		//center sampled motion so the motion-controller coordinates' J=0 point in the center of motion (to avoid drifting)
		private void centerSampledAnimation(ref PreCalculatedAnimation preCalculated){
			
			Vector3 rootPositionRef0=preCalculated.rootPositions [0];
			// Height is kept; only the horizontal start offset is removed, so root positions start
			// at x=z=0.
			rootPositionRef0.y = 0;
			for (int frameIndex=0; frameIndex!=preCalculated.rootPositions.Count; ++frameIndex) {
				preCalculated.rootPositions[frameIndex] -= rootPositionRef0;
			}
		}
		//get the highest angular velocity in the clip to track if the estimated bounding box is reliable with the given body parts
		public float maxAngularVelocity(PreCalculatedAnimation preCalculated){
			float val = 0;
			for (int frame=0; frame!=preCalculated.framesAmount; ++frame) {
				for (int bone=0; bone!=bonesAmount; ++bone) {
					for (int axis=0; axis!=3; ++axis) {
						// Only the largest positive component is taken; large negative spins do
						// not count.
						val=Mathf.Max(val,preCalculated.angularVelocities[frame][bone][axis]);
					}
				}
			}
			return val;
		}
	}

}
