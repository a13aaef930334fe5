/*
 * Drives a ReferenceMotionOptimizer to reproduce an animation clip on a simulated character, one
 * FixedUpdate at a time. After skipping the first five fixed steps, it samples the clip into
 * preCalculated, one pose per optimizer time step, and disables the Animator. Each later step does
 * one of three things: it replays the reference poses, plays back the best optimized result, or
 * runs one optimization iteration. In single-trajectory mode it iterates maxIterations times and
 * then plays the result. Otherwise it optimizes frame by frame, advancing clipOffsetFrames
 * whenever fitness exceeds fitnessThreshold or the iterations run out.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using RennoVex;
using static RennoVex.Rig;

//----------------------------------------------------------------
// Control the character to reconstruct a reference animation
// This code can be used also for other MotionOptimizer-derived motion controllers
//----------------------------------------------------------------

public class ControlSplineFromAnimation : MonoBehaviour
{
	//External variables
	private Animator animator;
	
	private ReferenceMotionOptimizer motionOptimizer;
	
	public AnimationClip clip; //Reference animation to reconstruct
	
    public int maxIterations = 10;
   /// <summary>
   /// Count of initial FixedUpdate calls that return at once before sampling begins.
   /// </summary>
   private int framesToSkip = 5;
   public float fitnessThreshold = 0.3f;
   public float continueThreshold = 0.01f;

    public int clipOffsetFrames = 0; //Where do we start the clip
	[HideInInspector]
	public int clipTotalFrames; //Frame count of the whole clip
	
	public Animator ghostAnimator;
	private Vector3 ghostStartPos;
	
	public PreCalculatedAnimation preCalculated;
	
    public float maxAngularVelInDegDisplay;
	
	//Controls
	public bool continueThresholdReset;
    public bool playAfterEachIteration;
    public bool runResultReset;
    public bool runReferenceReset;
	public bool recordingVideo = false;
	private int videoRecordFrame = 0;
	
	public float headIKBlendRatio;
	
	//Internal
	private int currentIteration;
	private bool firstUpdateStep = true;
	private bool posesFound = false;
	private bool runResult = false;
    /// <summary>
    /// Index of the next reference frame to replay, or -1 when not replaying; runReferenceReset
    /// sets it to 0.
    /// </summary>
    private int visPreCalculatedAnimation = -1;

    //For file saving and loading
    public bool singleTrajectory = true;

    public bool looping = true;

    public bool saveToFile = false;
    public string saveToFilePrefix = String.Empty;

    public bool debugJointLimits = false;

    void Start()
	{
		animator = GetComponent<Animator>();
		
		motionOptimizer = GetComponent<ReferenceMotionOptimizer>();
		motionOptimizer.initialize();
	}
    string angles1Str = String.Empty;
    string angles2Str = String.Empty;
    string angles3Str = String.Empty;
	
    void findInitialPoses()
	{
		if (ghostAnimator)
		{
			ghostStartPos = ghostAnimator.transform.position;
		}
		
		AnimationUtilities.setSingleStateAnimation(animator, clip, true, false);
		animator.Update(0);
		
		float clipLength = animator.GetCurrentAnimationClipState(0)[0].clip.length;
		// Rounded frame count: a 1.0 s clip with a 0.02 s time step gives (int)(0.5 + 50) = 50.
		clipTotalFrames = (int)(0.5f+clipLength/motionOptimizer.timeStep);
		
		AnimationSampler sampler = new AnimationSampler(motionOptimizer, animator);
		preCalculated = sampler.sampleAnimation(clipTotalFrames);

        if (singleTrajectory)
        {
            // Single-trajectory mode also checks every sampled frame here; both modes check the
            // start frame on the first iteration.
            validateLimits();
        }

        maxAngularVelInDegDisplay = Mathf.Rad2Deg * sampler.maxAngularVelocity(preCalculated);
		
		animator.enabled = false;
		
		posesFound = true;
	}
	
	public int clampIndex(int index)
	{
		if (index > clipTotalFrames-1)
		{
			if (looping)
			{
				// Looping wraps past the end, so 53 with 50 frames becomes 3; otherwise the index
				// sticks at the last frame. Negative indices pass through unchanged.
				index %= clipTotalFrames;
			}
			else
			{
				index = clipTotalFrames-1;
			}
		}
		
		return index;
	}
	
	void FixedUpdate()
	{
		if (framesToSkip>0)
		{
			framesToSkip--;
			return;
		}
		if (!posesFound)
		{
			findInitialPoses();
		}
		else
		{
			int firstBoneToDebug = 7;
			
			int index = motionOptimizer.rig.bones[firstBoneToDebug].firstAngleIndex;
			
			// Frame-by-frame mode resets the ghost once and disables its Animator, so that
			// simulationFrameForward advances it by hand.
			if (!singleTrajectory && firstUpdateStep && ghostAnimator)
			{
				ghostAnimator.transform.position = ghostStartPos;
				ghostAnimator.transform.rotation = Quaternion.identity;
				
				ghostAnimator.enabled = false;
			
				AnimationUtilities.setSingleStateAnimation(ghostAnimator, clip, true, false);
			}
			
			if (firstUpdateStep)
			{
				// Initial test of the reference movement
				AnimationSampler.applyPose(motionOptimizer.rig, preCalculated, clipOffsetFrames, true);
				// The reference pose at clipOffsetFrames becomes the optimizer's start pose.
				motionOptimizer.saveCurrentAsStartPose();
			}
			
			firstUpdateStep = false;
			
            if (runReferenceReset)
            {
                visPreCalculatedAnimation = 0;
                runReferenceReset = false;
                runResult = false;
            }
            
            if (runResultReset)
			{
				runResult = true;
				motionOptimizer.playBestResultReset();

                postProcessHeadIK();

				runResultReset = false;
				// Clearing the replay index lets the result playback branch below run.
				visPreCalculatedAnimation = -1;
			}
			
			// Reference replay takes precedence over result playback, which takes precedence over
			// optimization; one branch runs per fixed step.
			if (visPreCalculatedAnimation >= 0 && visPreCalculatedAnimation < clipTotalFrames)
			{
				AnimationSampler.applyPose(
					motionOptimizer.rig, preCalculated, clampIndex(visPreCalculatedAnimation+clipOffsetFrames), true);
				visPreCalculatedAnimation++;
			}
			else if (runResult ||
						(playAfterEachIteration && 
						motionOptimizer.savedBestSampleTimeElapsed < motionOptimizer.savedBestSampleDuration))
			{				
				motionOptimizer.playBestResultStep();
				
                postProcessHeadIK();

                simulationFrameForward();
			}
			else if (currentIteration < maxIterations)
			{
				// For frames after the first, a fitness below continueThreshold holds the loop
				// without iterating until continueThresholdReset is set.
				if (clipOffsetFrames != 0 && motionOptimizer.resultFitnessDisplay < continueThreshold && !continueThresholdReset)
				{
					return;
				}
				continueThresholdReset = false;
				currentIteration++;
				
				if (playAfterEachIteration && currentIteration > 1)
				{
					motionOptimizer.playBestResultReset();
				}
				
				// On the last iteration runResult is set, so from the next step on the best result
				// plays back.
				if (singleTrajectory && currentIteration == maxIterations)
				{
					runResult = true;
				}
				
				if (currentIteration == 1)
				{
                    validateLimits(clampIndex(clipOffsetFrames));
                    motionOptimizer.iterativeOptimizeStart();
				}
				
				motionOptimizer.iterativeOptimizeStep();
				
				if (!singleTrajectory)
				{
					// Advancing applies the best result's first step, keeps that pose, state and
					// control parameters as the next start, and resets the iteration count.
					if (motionOptimizer.resultFitnessDisplay > fitnessThreshold ||
						currentIteration == maxIterations)
					{
						Debug.Log("Frame #" + clipOffsetFrames + " done, fitness: " + 
							motionOptimizer.resultFitnessDisplay + 
							", iteration: " + currentIteration + 
							", length: " + motionOptimizer.savedBestSampleDuration);
						
						if (clipOffsetFrames == 0)
						{
							motionOptimizer.playBestResultReset();
						}
				
						motionOptimizer.playBestResultStep();

                        postProcessHeadIK();
						
						motionOptimizer.saveCurrentAsStartPose();
				
						motionOptimizer.saveState();
						
						motionOptimizer.saveControlParams();
				
						motionOptimizer.iterativeNextFrame();
				
						currentIteration = 0;
						clipOffsetFrames++;

                        simulationFrameForward();
					}
				}
				
				if (singleTrajectory)
				{
					Debug.Log("Iteration " + currentIteration + " out of " + maxIterations +
						" done, best fitness: " + 
						motionOptimizer.resultFitnessDisplay + 
						", length: " + motionOptimizer.savedBestSampleDuration);
				}
			}
		}

    }

    public void postProcessHeadIK()
    {
        // Skipped at offset 0. The reference index adds visPreCalculatedAnimation, which is -1
        // after runResultReset, so with offset 10 the head target comes from frame 9.
        if (clipOffsetFrames != 0)
        {
            motionOptimizer.rig.postProcessHeadIK(
                preCalculated.rotations[clampIndex(visPreCalculatedAnimation + clipOffsetFrames)][motionOptimizer.rig.getHeadIndex()], headIKBlendRatio);
        }
    }
    private void simulationFrameForward()
    {
        if (ghostAnimator)
            ghostAnimator.Update(motionOptimizer.timeStep);

        if (recordingVideo)
            recordVideo();

        var mainCam = GameObject.Find("Main Camera");
        if (mainCam)
        {
            var cameraScript = mainCam.GetComponent<ReferenceAnimationCamera>();
            if (cameraScript)
            {
                cameraScript.positionUpdate();
            }
        }

        // The dumps folder is created on every step, even when saveToFile is off; files are named
        // by prefix and offset, so prefix run at offset 12 writes dumps/run12.dump.
        if (!System.IO.Directory.Exists("dumps"))
            System.IO.Directory.CreateDirectory("dumps");
        if (saveToFile)
        {
            motionOptimizer.saveStateToFile("dumps/" + saveToFilePrefix + clipOffsetFrames + ".dump");
        }
        
    }

    private void recordVideo()
    {
        if(!System.IO.Directory.Exists("Screencaps"))
            System.IO.Directory.CreateDirectory("Screencaps");

        // Frame numbers are zero-padded to four digits, giving names such as frame0007.png.
        string screencapfile = "Screencaps/frame" + Math.Max(0,videoRecordFrame).ToString("D4") + ".png";
        Application.CaptureScreenshot(screencapfile);
        videoRecordFrame++;
    }

    private void validateLimits()
    {
        for (int i = 0; i != preCalculated.angles.Count; ++i)
        {
            validateLimits(i);
        }
    }
    private void validateLimits(int frameIndex)
    {
        // Violations are only logged, and only when debugJointLimits is on; the reference data is
        // left as it is.
        List<BoneData> wasViolated = motionOptimizer.rig.findViolatedAngleLimits(preCalculated.angles[frameIndex]);
        foreach (var badAngle in wasViolated)
        {
            if (debugJointLimits)
            {
                Debug.LogWarning(badAngle.name + " violates joint limits in reference animation frame #" + frameIndex);
            }

        }
    }
}
