/*
 * Scores one simulated gait clip against foot-contact targets and writes ten deviation values into
 * outputVariables, each with a target of 0 and a standard deviation set in updateTargets.
 * updateOutputs walks the frames once, finds the rig bones touching something in each frame, and
 * tracks which leg bone is on the ground, how often that changes, airborne frames, and vertical
 * speeds at touchdown and liftoff. After the walk it turns these counts into per-slot errors, most
 * of them through evaluateGoodEnough. compareVelocities adds a term comparing the first and last
 * frames' bone velocities. The disp fields copy the results so they can be inspected.
 */
using UnityEngine;
using RennoVex;

public class MotionGoalGaitMatch : MotionGoal
{
	/// <summary>
	/// Only checked for null: when it is missing, updateOutputs returns before touching any output,
	/// and its contents are never read here.
	/// </summary>
	public Pose startPose;

	public bool airTimeTarget;
	public bool singleLegAirTimeTarget;
	public bool feetOnceGround = true;
	public bool matchVelocities = true;
	public bool zeroFeetAnglesOnContact = true;
	
	public BoneMode matchVelocitiesMode = BoneMode.Legs;

	/// <summary>
	/// Slot 0 holds the counted contact changes minus this value, and slots 6 to 8 are scored only
	/// when the two are equal.
	/// </summary>
	public int contactChangeCountTarget = 1;
	public float hitGroundSpeed;
	public bool hitGroundSpeedTarget = false;
	public float leaveGroundSpeed;
	public bool leaveGroundSpeedTarget = false;
	/// <summary>
	/// Both percentages are fractions of the clip between 0 and 1, not values out of 100.
	/// </summary>
	public float targetAirTimePrecentage = 0.1f;
	public float targetSingleLegAirTimePrecentage = 0.5f;

	/// <summary>
	/// Liftoff speed is sampled on the frame where the no-contact counter, which starts at 0,
	/// equals this value. With 2, that is the third frame in a row without a single-leg contact.
	/// </summary>
	public int leaveGroundFramesAfter = 2;
	public bool footStrikeTarget;
	/// <summary>
	/// Compared with the contact point's x minus the contacting bone's x, so a negative value wants
	/// the contact behind the bone along world x.
	/// </summary>
	public float targetFootStrikeFront = -10.0f;
	
	public float dispContactChangeCount = 0;
	public float dispMultiLegContacts = 0;
	public float dispBadContacts = 0;
	public float dispVelocityMatch = 0;
	public float dispFeetAngleBadness = 0;

	public float dispAirTimePrecentage = 0;
	/// <summary>
	/// These are refreshed only while airTimeTarget is on and errorDisplayMode is CURRENT_BEST.
	/// </summary>
	[HideInInspector]
	public float airTimeError = 0;
	[HideInInspector]
	public float airTimeStdev = 0;
	
	public float singleLegAirTimeError = 0;
	[HideInInspector]
	public float singleLegAirTimeStdev = 0;
	
	public float dispHitGroundError = 0;
	[HideInInspector]
	public float dispHitGroundErrorStdev = 0;
	public float dispLeaveGroundError = 0;
	[HideInInspector]
	public float dispLeaveGroundErrorStdev = 0;
	public float dispFootStrikeError = 0;
	[HideInInspector]
	public float dispFootStrikeErrorStdev = 0;

	
	void Awake()
	{
			// Ten slots, indices 0 to 9, filled by updateOutputs and given targets by
			// updateTargets.
			nTargets = 10;
			targets = new float[nTargets];
			outputVariables = new float[nTargets];
			targetStdevs = new float[nTargets];
	}

	public override void updateOutputs(Rig rig,ResultFrame[] frames,int nFrames)
	{
		if (nFrames == 0){
			Debug.LogWarning ("Not enough frames");
			return;
		}
		
		if (startPose == null){
			Debug.LogWarning ("No target pose");
			return;
		}

		
		int contactChangeCount = 0;
		// A value of -1 means no leg contact has been seen yet. int.MaxValue marks an airborne
		// gap, so the next leg contact counts as a change even on the same foot.
		int priorBoneIdx = -1;

		int boneIdxForLeaveSpeed = -1;
		int badContacts = 0;
		int multiLegContacts = 0;
		float badAngles = 0;
		int nAngles = 0;

		// Counts frames with no contacts at all. This becomes the air-time fraction used in slot
		// 5.
		int nAirTimeFrameEstimate = 0;
		int leaveGroundFrameCount = 0;
		int totalGroundContacts = 0;

		float goodHitGround = 1.0f;
		float goodFootStrikeFront = 1.0f;

		float goodLeaveGround = 1.0f;
		int singleLegFrames = 0;

		//end init

		for (int frame = 0; frame < nFrames; frame++){
			ResultFrame resultFrame = frames[frame];
			if (resultFrame.contacts.Length == 0){
				// The gap is only recorded after some leg contact has already been seen, so the
				// first touchdown is not counted as a change.
				if (priorBoneIdx >= 0){
					priorBoneIdx = int.MaxValue;
				}
				nAirTimeFrameEstimate++;
				// When the clip ends in the air, the estimate is replaced by -nFrames, so the
				// air-time fraction becomes -1.
				if (frame == nFrames - 1){
					nAirTimeFrameEstimate = -nFrames;
				}
			}

			// Every contact after the first in a frame counts once. For example, 3 contacts add 2.
			if (resultFrame.contacts.Length > 1){				
				multiLegContacts += resultFrame.contacts.Length - 1;
			}

			bool haveContactNow = false;
			int nLegs = 0;

			// Each contact is matched against every rig bone whose rigid body id equals either
			// body in the contact, so one contact can hit two bones.
			foreach (ResultFrame.Contact contact in resultFrame.contacts){

				for(int i=0; i<rig.bones.Count; i++) {
					Rig.BoneData bone = rig.bones[i];
					if (bone.rb != null){
						if (bone.rb.BodyId == contact.bodyId1 || bone.rb.BodyId == contact.bodyId2){
					
						// Sums the angle in degrees between world up and each touching bone's up
						// axis. This is averaged and scored in slot 4.
						if (zeroFeetAnglesOnContact){
							badAngles += Vector3.Angle(Vector3.up, resultFrame.rotations[i] * Vector3.up);
							nAngles++;
						}
							// In frames with several contacts, only the tilt is recorded. Leg
							// tracking, bad contacts and haveContactNow are skipped, so such a
							// frame counts as off the ground for liftoff timing.
							if (resultFrame.contacts.Length > 1){
								continue;
							}
							// A single contact on a bone that is not a leg support part is counted
							// as bad, for slot 1.
							if (!bone.isLegSupportPart()){
								badContacts++;
							}
							else{
								nLegs++;
								// A new leg bone, or the first contact after an airborne gap, is a
								// touchdown. It bumps the change count, becomes the bone used for
								// liftoff speed, and is the only point where the touchdown and
								// foot-strike targets are scored.
								if (i != priorBoneIdx){
									if (priorBoneIdx >= 0){										
										contactChangeCount++;
									}
									boneIdxForLeaveSpeed = priorBoneIdx = i;
									haveContactNow = true;

									if (hitGroundSpeedTarget){
										float clipSpeedErr = Mathf.Abs (resultFrame.velocities[i].y - hitGroundSpeed);
										// Each touchdown multiplies in 1 plus its score. The slot
										// later reports the product minus 1, so with no touchdowns
										// it reads 0.
										goodHitGround *= 1.0f + evaluateGoodEnough(clipSpeedErr, 0.2f, 0.2f, 0.5f, 5.0f);
									}

									if (footStrikeTarget){
										Vector3 ankle = resultFrame.positions[i];
										Vector3 footStrike = contact.pos;
										// This is the signed x offset between the contact point
										// and the bone position at touchdown.
										float correctAnkleFront = footStrike.x - ankle.x;
										goodFootStrikeFront *= 1.0f + evaluateGoodEnough(Mathf.Abs(correctAnkleFront - targetFootStrikeFront), 0.2f, 0.2f, 0.5f, 5.0f);
									}
								}
								else{
									haveContactNow = true;
								}
							}							
						}
					}
				}
			}

			// Adds each leg bone matched in a single-contact frame. A contact touching two leg
			// bones adds 2, which fits the division by twice the frame count below.
			singleLegFrames += nLegs;

			if (!haveContactNow && boneIdxForLeaveSpeed >= 0){
				// The post-increment fires once per off-ground stretch. Any frame with single-leg
				// contact resets the counter to 0.
				if (leaveGroundFrameCount++ == leaveGroundFramesAfter){
					if (leaveGroundSpeedTarget){
						float velDiff = Mathf.Abs (resultFrame.velocities[boneIdxForLeaveSpeed].y - leaveGroundSpeed);
						goodLeaveGround *= 1.0f + evaluateGoodEnough(velDiff, 0.2f, 0.2f, 0.5f, 5.0f);
					}
				}
			}
			else{
				leaveGroundFrameCount = 0;
			}
		}

		// contactChangeNum is signed, so one change too many gives +1 and one too few gives -1.
		float invFrames = 1.0f / nFrames;
		float contactChangeNum = contactChangeCount - contactChangeCountTarget;
		float badContactProb = badContacts * invFrames;
		float multilegContactProb = multiLegContacts * invFrames;
		dispContactChangeCount = contactChangeNum;
		dispBadContacts = badContactProb;
		dispMultiLegContacts = multilegContactProb;
		// With feetOnceGround off, slots 0 to 2 read 0, but the disp values are still updated.
		if (feetOnceGround){
			outputVariables[0] = contactChangeNum;
			outputVariables[1] = badContactProb;
			outputVariables[2] = multilegContactProb;
		}
		else{
			outputVariables[0] = 0;
			outputVariables[1] = 0;
			outputVariables[2] = 0;
		}
		
		if (matchVelocities){
			// Compares the first frame with the last, so a clip whose velocities at the end match
			// the start scores lower.
			dispVelocityMatch = outputVariables[3] = compareVelocities(rig, frames[0], frames[nFrames-1]);
		}
		else{
			outputVariables[3] = 0;
		}
		
		// The mean tilt of contacting bones is scored, or 0 when no contact occurred or
		// zeroFeetAnglesOnContact is off.
		dispFeetAngleBadness = 
		outputVariables[4] = (nAngles == 0) ? 
			0 : evaluateGoodEnough(badAngles/nAngles, 5.0f, 0.2f, 12.0f, 5.0f);

		// For example, 12 airborne frames out of 100 gives 0.12. With a target of 0.1, the delta
		// is -0.02.
		float allAirTimePrecentage = (float)nAirTimeFrameEstimate / (float)nFrames;
		dispAirTimePrecentage = allAirTimePrecentage;
		if (airTimeTarget){
			float deltaAirTimePrecentage = targetAirTimePrecentage - allAirTimePrecentage;
			outputVariables[5] = evaluateGoodEnough(deltaAirTimePrecentage, 0.1f, 0.2f, 0.3f, 10.0f);
			if (errorDisplayMode == ErrorDisplayMode.CURRENT_BEST){
				airTimeError = outputVariables[5];
				airTimeStdev = targetStdevs[5];
			}
		}
		else{
			airTimeStdev = 0;
		}

		// When the number of touchdowns matches the target, slots 6 to 8 hold the accumulated
		// products minus 1. Otherwise every enabled slot gets a fixed 10.
		if (contactChangeCount == contactChangeCountTarget) {
			outputVariables [6] = goodHitGround - 1.0f;
			outputVariables [7] = goodLeaveGround - 1.0f; 
			outputVariables [8] = goodFootStrikeFront - 1.0f;
		} else {
			if(hitGroundSpeedTarget){
				outputVariables[6] = 10.0f;
			}
			if(leaveGroundSpeedTarget){
				outputVariables[7] = 10.0f;
			}
			if(footStrikeTarget){
				outputVariables[8] = 10.0f;
			}
		}

		if (!singleLegAirTimeTarget) {
			singleLegAirTimeError = outputVariables[9] = 0.0f;
			singleLegAirTimeStdev = 0.0f;
		} else {
			// For example, 100 frames with 60 single-leg bone contacts gives 60 / 200 = 0.3. With
			// the 0.5 target, the scored delta is 0.2.
			float singleLegPrecentage =  singleLegFrames / (nFrames*2.0f);
			singleLegAirTimeError = outputVariables [9] = evaluateGoodEnough (targetSingleLegAirTimePrecentage - singleLegPrecentage, 0.2f, 0.2f, 0.4f, 5.0f);
			singleLegAirTimeStdev = targetStdevs[9];
		}

		// The error displays for slots 6 to 8 are copied only in CURRENT_BEST mode, and a disabled
		// target zeroes only its stdev.
		if (errorDisplayMode == ErrorDisplayMode.CURRENT_BEST)
		{
			if (hitGroundSpeedTarget) {
				dispHitGroundError = outputVariables [6];
				dispHitGroundErrorStdev = targetStdevs[6];
			}else{
				dispHitGroundErrorStdev = 0;
			}
			if (leaveGroundSpeedTarget) {
				dispLeaveGroundError = outputVariables [7];
				dispLeaveGroundErrorStdev = targetStdevs[7];
			}else{
				dispLeaveGroundErrorStdev = 0;
			}
			if (footStrikeTarget){
				dispFootStrikeError = outputVariables [8];
				dispFootStrikeErrorStdev = targetStdevs[8];
			}
			else{
				dispFootStrikeErrorStdev = 0;
			}
		}
	}
	
	/**
	 * Calculates velocity difference of the two frames
	 */
	private float compareVelocities(
		Rig rig,
		ResultFrame frame1, 
		ResultFrame frame2)
	{
		float error = 0;
		float groupedError = 0;
		int groupedNodes = 0;
		// The loop skips non-leg bones in Legs mode. In LegsAndGrouped mode it averages them into
		// one term. In any other mode each bone adds its own score.
		for (int i = 0; i < rig.bones.Count; i++){
			Rig.BoneData bone = rig.bones[i];
			bool groupable = bone.category != Rig.BoneData.Category.LEGS;

			if (groupable && matchVelocitiesMode == BoneMode.Legs){
				continue;
			}
			Vector3 diff = frame1.velocities[i] - frame2.velocities[i];
			float partDiff = evaluateGoodEnough(diff.magnitude, 0.4f, 0.1f, 2.0f, 5.0f);
			if (groupable && matchVelocitiesMode == BoneMode.LegsAndGrouped){
				groupedError += partDiff;
				groupedNodes++;
			}
			else{
				error += partDiff;
			}

		}

		if (groupedNodes > 0){
			error += groupedError / groupedNodes;
		}

		return error;
	}

	public override void updateTargets(Rig rig)
	{
		// Every slot targets 0, so each output acts as an error, and its stdev sets how tight the
		// match must be.
		targets[0] = 0.0f;
		targetStdevs[0] = 0.4f;
		targets[1] = 0.0f;
		targetStdevs[1] = 1.0f;
		targets[2] = 0.0f;
		targetStdevs[2] = 3.0f;
		targets[3] = 0.0f;
		targetStdevs[3] = 3.0f;
		targets[4] = 0.0f;
		targetStdevs[4] = 10.0f;
		targets[5] = 0.0f;
		targetStdevs[5] = 0.2f;

		targets[6] = 0.0f;
		targetStdevs[6] = 0.2f;
		
		targets[7] = 0.0f;
		targetStdevs[7] = 0.2f;
		
		targets[8] = 0.0f;
		targetStdevs[8] = 0.2f;
		
		targets[9] = 0.0f;
		targetStdevs[9] = 0.2f;
	}
}
