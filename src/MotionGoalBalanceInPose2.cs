/*
 * Scores simulated rig frames for a controller that should hold a standing pose or, failing that,
 * get up or roll to face the ground. Init resolves bone indices and loads the target pose, either
 * from a PoseProbability component or from a text file. updateOutputs sets the onTheBack mode from
 * the first frame, scans frames past the minimum planning horizon with computeMixedFrameFitness,
 * and then rescores the best one with residual pushing on, so the residuals describe only that
 * frame. computeMixedFrameFitness takes the maximum of balance, weighted get-up and weighted
 * face-down fitnesses, each built by computeFrameFitness as an exponential of summed squared
 * errors.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

using System.IO;
using System.Globalization;



using RennoVex;

public class MotionGoalBalanceInPose2 : MotionGoal
{
	List<List<Vector3>> paths = new List<List<Vector3>>();
	List<Color> pathColors = new List<Color>();
	const int windowSize = 3;
	public string poseFile;//default pose when standing still

	/// <summary>
	/// Scales the get-up fitness before it competes with balance fitness; with 0.0001, a get-up
	/// score of 0.5 only wins over balance scores below 5e-5.
	/// </summary>
	public double getUpWeight = 0.0001f;
	/// <summary>
	/// Scales the face-down fitness the same way; the onTheBack test also uses it, switching on
	/// only while bestFitness is below this weight.
	/// </summary>
	public double notOnTheBackWeight;

	public float poseAngleStd=20;
	public float poseIkStd=0.1f;
	public float comDispStd=0.05f;
	public float comVelStd=0.01f;
	public float getupComDispStd=0.1f;
	public float getupComVelStd=0.05f;
	public float getupComYHigher=0.2f;
	public float upVectorStd=0.1f;
	public Vector3 comDispDisplay;//actually not displayed here, but used by custom editor in MotionOptimizer
	public double balanceFitnessDisplay,getupFitnessDisplay,notOnTheBackDisplay;
	public bool ikMode=false;
	public float minPlanningHorizon=0.5f;
	public string debugs;//Just for editor right now

	/// <summary>
	/// Mode flag kept across calls: updateOutputs and calculateFitnessThreadSafeSingleFrame set or
	/// clear it with hysteresis and otherwise leave it as it was.
	/// </summary>
	[HideInInspector]
	public bool onTheBack=false;

	PoseProbability poseProbability=null;
	bool hasPoseProbability=false;

	//State variables from file
	[HideInInspector]
	public float[] targetAngles;
	[HideInInspector]
	public float[] angles;
	Vector3[] poseBones;
	[HideInInspector]
	public Vector3 localUp;
	public Vector3 defaultComDisp;

	int leftFootIdx,rightFootIdx,hipBody,neckIdx,upperArm1,upperArm2,leftThigh,rightThigh;
	RennoVex.Rig rig;
	/// <summary>
	/// Bones whose contact with the ground zeroes a frame's fitness; feet and head are not in the
	/// set, so their contacts cost nothing.
	/// </summary>
	HashSet<HumanBodyBones> notAllowed;
	/// <summary>
	/// Heading penalty from the most recent computeFrameFitness call; in computeMixedFrameFitness
	/// that is the balance call, the later of the two.
	/// </summary>
	public float lastAngleError;
	public float angleSd=1f;
	public MotionGoalBalanceInPose2()
	{
		notAllowed=new HashSet<HumanBodyBones>(){
			HumanBodyBones.Hips, 
			HumanBodyBones.RightHand, 
			HumanBodyBones.LeftHand, 
			HumanBodyBones.Chest, 
			HumanBodyBones.LeftLowerArm, 
			HumanBodyBones.RightLowerArm, 
			HumanBodyBones.LeftUpperArm, 
			HumanBodyBones.RightUpperArm, 
			HumanBodyBones.LeftLowerLeg, 
			HumanBodyBones.RightLowerLeg, 
			HumanBodyBones.LeftUpperLeg, 
			HumanBodyBones.RightUpperLeg,
		};
	}
	public override void Init(RennoVex.Rig rig)
	{
		// Stored first because loadTargetAnglesAndUpVector reads this.rig for the DOF and bone
		// counts.
		this.rig=rig;
		neckIdx=rig.getBoneDataIdxForMecanimPart(HumanBodyBones.Neck);
		leftFootIdx=rig.getBoneDataIdxForMecanimPart(HumanBodyBones.LeftFoot);
		rightFootIdx=rig.getBoneDataIdxForMecanimPart(HumanBodyBones.RightFoot);
		hipBody=rig.getBoneDataIdxForMecanimPart(HumanBodyBones.Hips);
		upperArm1=rig.getBoneDataIdxForMecanimPart(HumanBodyBones.LeftUpperArm);
		upperArm2=rig.getBoneDataIdxForMecanimPart(HumanBodyBones.RightUpperArm);
		leftThigh=rig.getBoneDataIdxForMecanimPart(HumanBodyBones.LeftUpperLeg);
		rightThigh=rig.getBoneDataIdxForMecanimPart(HumanBodyBones.RightUpperLeg);

		// Residual count must match what computeFrameFitness pushes: 3 COM displacement, 3 COM
		// velocity and 3 up-vector values, plus one velocity vector per bone, plus one position
		// vector per bone in IK mode or one float per degree of freedom otherwise.
		if (ikMode) {outputVariables=new float[rig.bones.Count*6+9];}
		else {outputVariables=new float[rig.GetRigNumFreedoms() + rig.bones.Count*3 + 9];}//all rotations, node velocities, com points
		
		poseProbability=GetComponent<PoseProbability>();
		hasPoseProbability=poseProbability!=null;
		// With a PoseProbability the file is not read: the up axis is fixed to local +z and no
		// default COM offset is subtracted.
		if (hasPoseProbability)
		{
			localUp=new Vector3(0,0,1);
			this.defaultComDisp=new Vector3(0,0,0);
		}
		else
		{
			// A load failure is logged and rethrown, so Init fails instead of continuing with
			// unset targetAngles.
			try{
				loadTargetAnglesAndUpVector(this.poseFile);

			}catch(Exception e)
			{
				Debug.LogError("MotionGoalBalanceInPose pose loading failed!");
				throw e;
			}
		}
	}
	/// <summary>
	/// Blends the left-to-right upper-arm axis and the left-to-right thigh axis halfway and crosses
	/// the result with the hip-to-neck axis, giving a unit vector perpendicular to both. onTheBack
	/// is set when its y exceeds 0.5, and the face-down fitness peaks when y is -1.
	/// </summary>
	Vector3 forwardVector(ResultFrame f)
	{
		var right=f.positions[upperArm2]-f.positions[upperArm1];
		var forward=f.positions[rightThigh]-f.positions[leftThigh];
		var right2=Vector3.Slerp(right.normalized,forward.normalized,0.5f);
		var up=f.positions[neckIdx]-f.positions[hipBody];

		return (Vector3.Cross(right2,up)).normalized;
	}

	/// <summary>
	/// Mass-weighted mean of node positions over nNodes; the velocity version below does the same
	/// with velocities. Both divide by the summed mass.
	/// </summary>
	static Vector3 centerOfMass(ResultFrame frame)
	{
		float totalMass=0.0f;
		Vector3 com=Vector3.zero;
		for (int i=0;i<frame.nNodes;i++)
		{
			totalMass+=frame.masses[i];
			com+=frame.masses[i]*frame.positions[i];
		}
		com*= 1.0f / totalMass;
		return com;
	}
	static Vector3 centerOfMassVel(ResultFrame frame)
	{
		float totalMass=0.0f;
		Vector3 vel=Vector3.zero;
		for (int i=0;i<frame.nNodes;i++)
		{
			totalMass+=frame.masses[i];
			vel+=frame.masses[i]*frame.velocities[i];
		}
		vel*= 1.0f / totalMass;
		return vel;
	}
	/// <summary>
	/// Returns 0 at the first contact where one body is the ground (id 0) and a body maps to a bone
	/// in notAllowed, else 1; bodies with no bone mapping are ignored. The result multiplies the
	/// frame fitness.
	/// </summary>
	double computeGroundContactFitness(ResultFrame f)
	{
		//check for forbidden contacts
		for (int i = 0; i < f.contacts.Length; i++) 
		{
			var c=f.contacts[i];

			//only ground contacts
			if (c.bodyId1==0 || c.bodyId2==0)
			{
				if (rig.odeBodyIdToBoneData.ContainsKey(c.bodyId1))
				{
					var bone=rig.odeBodyIdToBoneData[c.bodyId1];
					if (notAllowed.Contains(bone.mecanimBone))
					{
						return 0;//terminate
					}
				}
				if (rig.odeBodyIdToBoneData.ContainsKey(c.bodyId2))
				{
					var bone=rig.odeBodyIdToBoneData[c.bodyId2];
					if (notAllowed.Contains(bone.mecanimBone))
					{
						return 0;//terminate
					}
				}
			}
		}
		return 1;
	}

	/// <summary>
	/// Sums squared normalized errors for COM offset from the feet, horizontal COM velocity,
	/// up-vector tilt, optional pose, per-node velocity and a heading term, then returns
	/// exp(-0.5*sum), zeroed by a forbidden ground contact. With updateResiduals, residuals are
	/// pushed in this same order.
	/// </summary>
	public double computeFrameFitness(ResultFrame f, float yTargetHigher, float velStd, float dispStd,bool scorePose, bool updateResiduals, bool useGroundContacts)
	{
		var com=centerOfMass(f);
		var leftFoot=f.positions[leftFootIdx];
		var rightFoot=f.positions[rightFootIdx];
		var relToFeet=rig.getGetCOMRelativeToMeanFeet(leftFoot,rightFoot,com);

		if (updateResiduals && errorDisplayMode==ErrorDisplayMode.CURRENT_BEST) this.comDispDisplay=relToFeet;
		// The offset is measured against the pose's own COM displacement, then yTargetHigher
		// raises the height target.
		relToFeet -= defaultComDisp;
		relToFeet.y -= yTargetHigher;
		// Only being too low is penalized: with yTargetHigher 0.2, a remaining height of 0.9 gives
		// 0.7, clamped to 0; a height of 0.1 gives -0.1, which dispStd 0.1 turns into -1.
		relToFeet.y=Mathf.Min(0,relToFeet.y);
		relToFeet/=dispStd;
		if (updateResiduals) pushOutputVector3(relToFeet);

		var comVel=centerOfMassVel(f);
		// Vertical COM speed is dropped, so only horizontal drift is scored.
		comVel.y=0;
		comVel/=velStd;
		if (updateResiduals) pushOutputVector3(comVel);



		// The root rotation maps the pose's local up axis to world space; the error is zero when
		// it points along world up.
		var upVector=f.rotations[0]*this.localUp;	//rotation of root node frame 0
		var upVectorError=(upVector-Vector3.up)/upVectorStd;
		if (updateResiduals) pushOutputVector3(upVectorError);

		float poseError=0;
		if (scorePose )//pose only scored when balancing
		{
			if (ikMode)
			{
				// IK mode compares root-relative positions with poseBones; the identity inverse
				// leaves the root rotation in place.
				Quaternion invRootMatrix=Quaternion.identity;
				Vector3 root=f.positions[0];
				for (int ib = 0; ib < f.positions.Length; ib++)
				{
					Vector3 error=invRootMatrix*(f.positions[ib]-root)-poseBones[ib];
					error/=poseIkStd;
					if (updateResiduals) pushOutputVector3(error);
					poseError += error.sqrMagnitude;
				}
			}
			else
			{
				// The PoseProbability path adds to poseError but pushes no residuals.
				if (hasPoseProbability)
				{
					poseError+=poseProbability.flannErrorSquared(f)/poseAngleStd;
				}
				else
				{
					for (int i=0;i<targetAngles.Length;i++)
					{
						float error=(this.targetAngles[i]-f.motorAngles[i])/poseAngleStd;
						if (updateResiduals) pushOutputFloat(error);
						poseError+=error*error;
					}
				}
			}
		}
		//extra stuff
		float bodyVelErrorSqr=0;
		// Velocities have to be scaled
		for (int i = 0; i < f.velocities.Length; i++) 
		{
			Vector3 velError=f.velocities[i];
			// Each node velocity is divided by velStd times the node count, so with 20 nodes and
			// velStd 0.01 the divisor is 0.2.
			velError/=(velStd*f.velocities.Length);
			if (updateResiduals) pushOutputVector3( velError);
			bodyVelErrorSqr += velError.sqrMagnitude;
		}
		double groundContactFrame=1;
		if (useGroundContacts)
		{
			groundContactFrame=computeGroundContactFitness(f);
		}

		float headingError=f.findHorizontalAngle(rig.getChestIndex());
		// Chest heading deviation from angle 0, wrapped by DeltaAngle; it enters linearly, not
		// squared, and only when the pose is scored.
		float headingErrorPenalty=scorePose?Mathf.Abs(Mathf.DeltaAngle(headingError, 0))/angleSd : 0;
		lastAngleError=headingErrorPenalty;
		return groundContactFrame*Math.Exp(-0.5f*(headingErrorPenalty+comVel.sqrMagnitude+relToFeet.sqrMagnitude+upVectorError.sqrMagnitude+poseError+bodyVelErrorSqr));
	}
	public double computeMixedFrameFitness(ResultFrame f, bool updateResiduals, bool useNotOnTheBackFitness, bool useGroundContacts=true)
	{
		// Get-up scoring uses its own std values, a raised COM target and no pose or heading term,
		// and never pushes residuals; only the balance call below may push, so the residual layout
		// matches one computeFrameFitness pass.
		double getupFitness=computeFrameFitness(f,getupComYHigher,getupComVelStd,getupComDispStd,false,false, useGroundContacts);
		double balanceFitness=computeFrameFitness(f,0,comVelStd,comDispStd,true,updateResiduals, useGroundContacts);



		// Example: balance 1e-6 against weighted get-up 0.0001*0.5 = 5e-5, so get-up wins.
		double fitness=Math.Max(balanceFitness,getUpWeight*getupFitness);//There's no need for prob. distribution here, so we'll just use max.
		double notOnTheBackFitness=0;
		if (useNotOnTheBackFitness)
		{
			// Facing y plus 1, clamped at 0 and squared: y = -1 gives fitness 1, y = 0 gives
			// exp(-20), about 2e-9, so only a near face-down body scores.
			var up=Mathf.Max(forwardVector(f).y+1f,0f);
			up*=up;
			notOnTheBackFitness=Math.Exp(-20.0*up);
			fitness=Math.Max(fitness,notOnTheBackWeight*(notOnTheBackFitness));
		}
		if (updateResiduals && errorDisplayMode==ErrorDisplayMode.CURRENT_BEST)
		{
			balanceFitnessDisplay=balanceFitness;
			getupFitnessDisplay=getupFitness;
			notOnTheBackDisplay=notOnTheBackFitness;
			// The label names whichever weighted term strictly dominates; ties fall to "Lost".
			if (balanceFitness>getUpWeight*getupFitness && balanceFitness > notOnTheBackWeight*(notOnTheBackFitness))
			{
				debugs="Balancing";
			}
			else if (getUpWeight*getupFitness>balanceFitness && getUpWeight*getupFitness > notOnTheBackWeight*(notOnTheBackFitness))
			{
				debugs="Getting up";
			}
			else if (notOnTheBackWeight*notOnTheBackFitness>balanceFitness && notOnTheBackWeight*notOnTheBackFitness > getUpWeight*getupFitness)
			{
				debugs="Turning to face ground";
			}
			else
			{
				debugs="Lost";
			}
		}


		return fitness;
	}
	public override void updateOutputs(RennoVex.Rig rig, ResultFrame[] frames, int nFrames)
	{
		initOutputPushing();
		List<Vector3> path=null;
		if (visualize) path=new List<Vector3>();
		// Example: minPlanningHorizon 0.5 and timeStep 0.02 give 25, so frames 25 onward are
		// searched; with too few frames the error is logged and, no frame being scanned, frame 0
		// is scored.
		int windowFrames=(int)(this.minPlanningHorizon/this.timeStep);
		if (windowFrames>=nFrames)
		{
			Debug.LogError("This goal always needs at least "+windowFrames+" result frames. Ensure that the optimizer has an appropriate minimum horizon");
		}


		var firstFrame=frames[0];
		var fw=forwardVector(firstFrame);
		var upVector=firstFrame.rotations[0]*this.localUp;
		var rootHeight=firstFrame.positions[0].y;

		// onTheBack switches on only when facing y exceeds 0.5, root height is under 0.4 and
		// bestFitness is below notOnTheBackWeight; it switches off on facing y below -0.4,
		// bestFitness above 1e-10, or an upright, high root. Between these the previous value
		// holds.
		if ((fw.y>0.5 && rootHeight<0.4f && this.bestFitness<this.notOnTheBackWeight))
		{
			onTheBack=true;
		}
		else if (fw.y<-0.4f || this.bestFitness>1e-10 || (upVector.y>0.7f && rootHeight>0.5f))
		{
			onTheBack=false;
		}

		// -1 lies below any fitness, which is nonnegative, so the first scanned frame is always
		// taken; strict > keeps the earliest of equal scores.
		double bestFitnessFound=-1;
		int bestFitnessIdx=0;
		//find the best frame after the minimum planning horizon
		for (int i=windowFrames;i<nFrames;i++)
		{
			ResultFrame f=frames[i];
			double fitnessFrame=computeMixedFrameFitness(f,false,onTheBack);
			if (fitnessFrame>bestFitnessFound)
			{
				bestFitnessFound=fitnessFrame;
				bestFitnessIdx=i;

			}
		}

		// Only this call pushes residuals and fills the display fields.
		fitness=computeMixedFrameFitness(frames[bestFitnessIdx],true,onTheBack);
	}

	/// <summary>
	/// Applies the same onTheBack update as updateOutputs to one state and writes the shared field;
	/// terminalCost is passed as useGroundContacts, so forbidden contacts zero the score only when
	/// it is true.
	/// </summary>
	public double calculateFitnessThreadSafeSingleFrame(RennoVex.Rig rig, ResultFrame currentState, bool terminalCost)
	{
		
		var fw=forwardVector(currentState);
		var upVector=currentState.rotations[0]*this.localUp;
		var rootHeight=currentState.positions[0].y;
		if ((fw.y>0.5 && rootHeight<0.4f && this.bestFitness<this.notOnTheBackWeight))
		{
			onTheBack=true;
		}
		else if (fw.y<-0.4f || this.bestFitness>1e-10 || (upVector.y>0.7f && rootHeight>0.5f))
		{
			onTheBack=false;
		}
		double balanceFitness=computeMixedFrameFitness(currentState, false, this.onTheBack, terminalCost);
		return balanceFitness;
	}

	//Parses the pose data from the og file format
	void loadTargetAnglesAndUpVector(string fileName)
	{
		// Layout, one value per line: a skipped header, the DOF count, that many target angles,
		// three local-up components, seven skipped lines, three default COM displacement
		// components, then three coordinates per rig bone. The invariant culture makes '.' the
		// decimal separator.
		var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
		StreamReader reader = new StreamReader(stream);
		reader.ReadLine();
		var nDofs = int.Parse(reader.ReadLine());
		// A count mismatch is logged, but parsing goes on with the file's count.
		if (this.rig.GetRigNumFreedoms()!=nDofs)
		{
			Debug.LogError("Incompatible rig!");
		}
		angles=new float[nDofs];
		this.targetAngles=new float[nDofs];

		for (int i=0;i<nDofs;i++)
		{
			this.targetAngles[i]=float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
		}
		localUp.x=float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
		localUp.y=float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
		localUp.z=float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
		// Normalized so upVectorError compares unit vectors.
		localUp.Normalize();
		reader.ReadLine();
		reader.ReadLine();
		reader.ReadLine();
		reader.ReadLine();
		reader.ReadLine();
		reader.ReadLine();
		reader.ReadLine();
		defaultComDisp.x=float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
		defaultComDisp.y=float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
		defaultComDisp.z=float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
		this.poseBones=new Vector3[this.rig.bones.Count];
		for (int i = 0; i < this.rig.bones.Count; i++) 
		{
			this.poseBones[i].x = float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
			this.poseBones[i].y = float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
			this.poseBones[i].z = float.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);

		}
		reader.Close();
	}
}
