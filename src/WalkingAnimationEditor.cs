/*
 * Editor component that pairs a hand-posed character (the poser) with a physics character run by
 * the optimizer, and edits a walking animation through the optimizer's motion goals. Poses are
 * captured from the poser and shifted by startRootOffset to where the physics character stands.
 * They are kept per PoseTargetMode in the poses dictionary and pushed into goals by setTargetPose.
 * OnGUI redraws every toolbar and slider on each GUI event, and most sliders read and write goal
 * parameters through properties that scan optimizer.goals. Start must run first, since it sets
 * physicsRig, poser, startRootOffset and baseNKeyframes, which the rest depends on.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using RennoVex;
using System;
using System.Reflection;
using RennoVex.GUIUtils;

public class WalkingAnimationEditor : MonoBehaviour {
	/// <summary>
	/// Start takes the Poser component from this transform and later reads poser.rig outside the
	/// guarded lookup, so the editor needs a target that carries a Poser.
	/// </summary>
	public Transform targetCharacter;
	//a rigid body character physically simulated by the optimizer
	public BackgroundMotionOptimizer optimizer;
	//the poser is used to visualize poses
	private Poser poser;
	/// <summary>
	/// Taken from optimizer.rig in Start. Loops index this rig and poser.rig with the same i, so
	/// both rigs must list their bones in the same order, and this one needs at least as many bones
	/// as the poser.
	/// </summary>
	private Rig physicsRig;

	/// <summary>
	/// Mode of the pose the poser is currently editing; it starts on the first toolbar entry.
	/// </summary>
	private PoseTargetMode editedPose = PoseTargetMode.MirroredEnd;
	//stored poses that are saved/loaded to get back to correct place during different situations

	private Dictionary<PoseTargetMode, Pose> poses = new Dictionary<PoseTargetMode, Pose>();
	/// <summary>
	/// Captured in Start and used as the base that the posing priority slider scales.
	/// </summary>
	private float origPassingPoseStdevMul;
	private float origExtremePoseStdevMul;

	//gui variables
	private float passingPoseImportance = -1;
	/// <summary>
	/// Paired by index with poseToolbarValues: "Extreme pose" edits MirroredEnd and "Passing pose"
	/// edits MidPassingPosition.
	/// </summary>
	private String[] halfPoseToolbar = { "Extreme pose", "Passing pose" };
	/// <summary>
	/// OnGUI compares the selection with these indices: 0 Paused, 1 Physics only, 2 Simulate, 3
	/// Guess, 4 Start Vel., 5 Goal Test.
	/// </summary>
	private String[] simulationToolbar = { "Paused", "Physics only", "Simulate", "Guess", "Start Vel.", "Goal Test" };
	private PoseTargetMode[] poseToolbarValues = { PoseTargetMode.MirroredEnd, PoseTargetMode.MidPassingPosition};
	/// <summary>
	/// World position of the physics root bone when Start runs.
	/// </summary>
	private Vector3 physicsRootStartPos;
	/// <summary>
	/// Physics root minus poser root. It is added to poser positions to move them onto the physics
	/// character and subtracted to bring stored body positions back to the poser.
	/// </summary>
	private Vector3 startRootOffset;
	/// <summary>
	/// 1 in half-loop mode and 2 in full-loop mode; gaitLengthTarget divides by it, so the slider
	/// always shows the time of one half gait.
	/// </summary>
	private int gaitLengthMultiplier = 1;
	private float bodyPushMultiplierVal = 1.1f;

	/// <summary>
	/// The optimizer's keyframe count from Start; refreshHalfLoop doubles it for a full loop.
	/// </summary>
	private int baseNKeyframes;
    private int simulationToolbarSelected = 0;
	/// <summary>
	/// Set once an ODE state has been saved (Physics only mode or a starting pose), which lets
	/// Reset restore it when no results are shown.
	/// </summary>
	private bool odeStateSaved = false;
	/// <summary>
	/// True only during the first OnGUI pass; it is cleared at the end of OnGUI.
	/// </summary>
	private bool firstDisableExtraGoals = true;


    public GUIStyle styleSliderArea;
	public GUIStyle styleMenuArea;
	public GUIStyle styleSliderLabel;
	public GUIStyle styleSliderMinLabel;
	public GUIStyle styleSliderMaxLabel;
	public GUIStyle styleSliderCheckbox;
	public GUIStyle warningStyle;

	/// <summary>
	/// showSlider starts a new horizontal row after this many sliders.
	/// </summary>
	public int slidersPerRow = 3;

	/// <summary>
	/// Count of sliders in the current row. startSliders resets it to 0, and endSliders sets it to
	/// -1.
	/// </summary>
	private int sliderAreaIndex;


	// Use this for initialization
	void Start () {
		// optimizer is used here and on the next line before its null check below, so that check
		// never protects these calls.
		optimizer.initialize();
		physicsRig = optimizer.rig;
		if (targetCharacter!=null) {
			poser = targetCharacter.GetComponent<Poser> ();
			if (poser != null) {
				poser.initialize ();
			}
		}
		if (optimizer!=null) {
			// Starting paused keeps the optimizer idle until Simulate is chosen in the toolbar.
			optimizer.paused = true;
		}
		OdeGeomCapsule.debug = false;
		OdeJoint.drawGizmos = false;
		// The passingPoseStdevMul getter dereferences passingPoseGoal directly, so it is read only
		// when such a goal exists. The extreme getter returns 0 when its goal is missing.
		if (passingPoseGoal!=null) {
			origPassingPoseStdevMul = passingPoseStdevMul;
		}
		origExtremePoseStdevMul = extremePoseStdevMul;
		physicsRootStartPos = physicsRig.bones[Pose.DEFAULT_RELATIVE_TO_BONE_INDEX].controlTransform.position;
		// Must be read before refreshHalfLoop, which sets nSetKeyFrames from it (doubled in
		// full-loop mode).
		baseNKeyframes = optimizer.nSetKeyFrames;
		refreshHalfLoop ();
		// Poser root taken after the physics root so that startRootOffset moves poser space onto
		// the physics character.
		Vector3 poserRootPos = poser.rig.bones [Pose.DEFAULT_RELATIVE_TO_BONE_INDEX].controlTransform.position;
		startRootOffset = physicsRootStartPos - poserRootPos;
		// The setter writes targetRootPosition.x on every pose goal and recomputes the root
		// velocity from the gait length that refreshHalfLoop has just settled.
		distanceTarget = 0.7f;
	}
		
	// Update is called once per frame
	void Update () {
		// The space key runs a pose capture from the poser.
		if (Input.GetKeyDown(KeyCode.Space)) {
			getPoserPose();
		}
	}

	/// <summary>
	/// Captures the poser's pose with startRootOffset applied, so body positions land where the
	/// physics character stands.
	/// </summary>
	private Pose getPoserPose() {
		return getPose(poser.rig, startRootOffset);
	}
	/// <summary>
	/// Pose.getFromRig gets physicsRig as its second argument and the root shift as its third.
	/// </summary>
	private Pose getPose(Rig rig, Vector3 translation) {
		return Pose.getFromRig (rig, physicsRig, translation);
	}

	/// <summary>
	/// Reverses a capture. Each bone's stored body transform is converted back to a
	/// control-transform position through the matching physics bone.
	/// </summary>
	private void showPoseInPoser(Pose pose, Rig rig) {
		Vector3 poserRootPos = poser.rig.bones[0].controlTransform.position;
		poserRootPos.y = pose.relativeBoneY;
		for (int i=0;i<poser.rig.bones.Count;i++) {
			Rig.BoneData bd = rig.bones[i];
			Transform t = bd.controlTransform;
			// The pose holds physics bodies placed at the physics character, so the poser's are
			// found through the physics rig, back at the poser.
			Vector3 bodyPos = pose.jointBodyPositions[i] - startRootOffset;
			Quaternion bodyRot = pose.jointBodyRotations[i];
			// A bone with no control transform is logged and skipped, and the remaining bones are
			// still placed.
			if (t == null) {
				Debug.LogWarning ("No joint transform for " + i);
				continue;
			}
			Vector3 controlPos;
			Quaternion controlRot;
			physicsRig.bones[i].rb.physicsToControlledTransform (bodyPos, bodyRot, out controlPos, out controlRot);
			t.position = controlPos;
			// Only the position comes from the physics conversion; the rotation is restored from
			// the saved local rotation, and controlRot is not used.
			t.localRotation = pose.localRotations[i];
		}
	}


	/// <summary>
	/// Maps editedPose to its toolbar index, or -1 when editedPose is not in poseToolbarValues, so
	/// no button shows as selected.
	/// </summary>
	private int selectedPoseTool {
		get {
			for (int i=0;i<poseToolbarValues.Length;i++) {
				if (poseToolbarValues[i] == editedPose) {
					return i;
				}
			}
			return -1;
		}
		// OnGUI assigns this on every event. The early return keeps it from re-storing the pose
		// when the selection has not changed. A real switch saves the poser's pose under the old
		// mode and then loads the new mode's saved pose.
		set {
			// An index outside the two toolbar entries would throw; the two-button toolbar only
			// produces 0 or 1.
			PoseTargetMode target = poseToolbarValues[value];
			if (target == editedPose) {
				return;
			}
			storeCurrentlyEditedPose();
			editedPose = target;
			showCurrentSavedPoseInPoser();
		}
	}

	/// <summary>
	/// Overwrites any earlier pose for the same mode.
	/// </summary>
	private void storeCurrentlyEditedPose() {
		poses[editedPose] = getPoserPose();
		Debug.Log ("Stored current pose in " + editedPose);
	}

	/// <summary>
	/// With no saved pose the poser stays as it is, so a mode edited for the first time starts from
	/// the previous pose.
	/// </summary>
	private void showCurrentSavedPoseInPoser() {
		if (poses.ContainsKey (editedPose)) {
			showPoseInPoser(poses[editedPose], poser.rig);
		}
	}

	/// <summary>
	/// Parsed with float.Parse when Set Density is pressed; text that is not a number throws a
	/// FormatException.
	/// </summary>
	String weightText = string.Empty;

	public Texture whiteTexture;

	FileBrowser m_fileBrowser;


	GUIStyle cachedToggleStyle;
	/// <summary>
	/// Built on first use because GUI.skin is only usable inside OnGUI. It copies the colour, font
	/// and width of the slider label so toggles match the labels.
	/// </summary>
	GUIStyle toggleStyle {
		get {
			if (cachedToggleStyle==null) {
				cachedToggleStyle = new GUIStyle(GUI.skin.GetStyle("toggle"));
				cachedToggleStyle.stretchWidth = false;
				cachedToggleStyle.alignment = TextAnchor.MiddleLeft;
				cachedToggleStyle.normal.textColor = styleSliderLabel.normal.textColor;
				cachedToggleStyle.onNormal.textColor = styleSliderLabel.normal.textColor;
				
				cachedToggleStyle.fontStyle = styleSliderLabel.fontStyle;
				cachedToggleStyle.fontSize = styleSliderLabel.fontSize;
				cachedToggleStyle.fixedWidth = styleSliderLabel.fixedWidth;
			}
			return cachedToggleStyle;
		}
	}

	void OnGUI(){



		GUILayout.BeginVertical ();

		GUILayout.BeginHorizontal ();

		GUILayout.BeginVertical (styleMenuArea);
		GUILayout.BeginHorizontal ();
		GUILayout.Label ("Edited pose", styleSliderLabel);

		// The halfLoop setter acts only on a change, so assigning it on every GUI event is
		// harmless.
		halfLoop = GUILayout.Toggle (halfLoop, "Half Loop", toggleStyle);

		GUILayout.EndHorizontal ();
		GUILayout.Space (5);


		GUILayout.BeginHorizontal ();
		selectedPoseTool = GUILayout.Toolbar (selectedPoseTool, halfPoseToolbar);
		// Pushes the poser's current pose into the goals for the edited mode without storing it in
		// poses.
		if (GUILayout.Button ("Set >>")) {
			setTargetPose();
		}
		GUILayout.EndHorizontal ();
		GUILayout.EndVertical ();
		// This width sizes the Simulation box below so that it lines up with the pose menu.
		Rect poseMenuRect = GUILayoutUtility.GetLastRect ();


		GUILayout.BeginVertical (styleMenuArea);
		GUILayout.Label ("Pose I/O", styleSliderLabel);
		GUILayout.BeginHorizontal ();
		GUILayout.EndHorizontal ();
		GUILayout.EndVertical ();

		GUILayout.BeginVertical (styleMenuArea);
		GUILayout.Label ("Spline I/O", styleSliderLabel);
		GUILayout.BeginHorizontal ();
		GUILayout.EndHorizontal ();
		GUILayout.EndVertical ();

		GUILayout.BeginVertical (styleMenuArea);
		GUILayout.Label ("Geometry", styleSliderLabel);
		GUILayout.BeginHorizontal ();
		weightText = GUILayout.TextField (weightText);
		if (GUILayout.Button ("Set Density")) {
			// Finds the bone whose poser control transform is the focused handle's target, then
			// sets the density of the physics bone at the same index.
			if (poser.focusedHandle != null) {
				Transform poserHandleTransform = poser.focusedHandle.getFocusTarget ();
				int index = -1;
				for (int i=0;i<poser.rig.bones.Count;i++) {
					if (poser.rig.bones [i].controlTransform == poserHandleTransform) {
						index = i;
						break;
					}
				}
				if (index >= 0) {
					Rig.BoneData bd = physicsRig.bones [index];
					bd.c.SetDensity (float.Parse (weightText));
					Debug.Log (bd.controlTransform.name);
					poser.focusedHandle.highlighted = true;
				}
			}
		}
		GUILayout.BeginVertical ();
		// These debug flags are static, so they affect every capsule and body.
		OdeGeomCapsule.debug = GUILayout.Toggle (OdeGeomCapsule.debug, "Show Geometry", toggleStyle);
		OdeBody.debug = GUILayout.Toggle (OdeBody.debug, "Show body gizmos", toggleStyle);
		GUILayout.EndVertical ();
		GUILayout.EndHorizontal ();

		GUILayout.EndVertical ();


		GUILayout.EndHorizontal ();
		GUILayout.BeginHorizontal ();

		// The box width is the pose menu width plus the left and right padding and border of the
		// menu style.
		GUILayout.BeginVertical (styleMenuArea, GUILayout.Width (poseMenuRect.width
			+ styleMenuArea.padding.left + styleMenuArea.padding.right + styleMenuArea.border.left + styleMenuArea.border.right));
		GUILayout.Label ("Simulation", styleSliderLabel);
		GUILayout.BeginHorizontal ();
		int prevToolbar = simulationToolbarSelected;
		simulationToolbarSelected = GUILayout.Toolbar (simulationToolbarSelected, simulationToolbar);
		// The optimizer runs only in Simulate (2). Physics steps freely only in Physics only (1)
		// and Start Vel. (4).
		bool pause = simulationToolbarSelected != 2;
		bool noPhysicsPause = simulationToolbarSelected!=1 && simulationToolbarSelected!=4;
		// Acts on a transition only. Before unpausing, the stored poses are pushed into the goals
		// and the simulation is reset.
		if (pause != optimizer.paused) {
			if (!pause) {
				beforeSimulating ();
				optimizer.resetSimulation ();
			}
			optimizer.paused = pause;
		}
		if (prevToolbar != simulationToolbarSelected) {
			optimizer.clearResultsDisplay ();
		}
		if (prevToolbar != simulationToolbarSelected) {
			// Entering Physics only saves the ODE state so that Reset can return to it.
			if (simulationToolbarSelected==1) {
				UnityOde.saveOdeState ();
				odeStateSaved = true;
			}
			if (simulationToolbarSelected==3) {
				startShowGuess (false);
			}
			if (simulationToolbarSelected==4) {
				startShowGuess (true);
			}
			// Updated only when the mode changes, so a pause made with Pause and Step holds until
			// the mode changes or Continue is pressed.
			optimizer.physicsPaused = noPhysicsPause;
		}
		// Goal Test copies the poser into physics and runs testGoals(false) on every GUI event
		// while selected, and OnGUI runs several events per frame.
		if (simulationToolbarSelected==5) {
			setPoserToPhysics ();
			optimizer.testGoals (false);
		}
		GUILayout.EndHorizontal ();
		GUILayout.EndVertical ();



		GUILayout.BeginVertical (styleMenuArea);
		GUILayout.Label ("Playback", styleSliderLabel);

		GUILayout.BeginHorizontal ();

		// Shown results are reset first; otherwise the saved ODE state is restored. Start Vel. and
		// Goal Test are then restarted from scratch, with Goal Test calling testGoals(true).
		if (GUILayout.Button("Reset")) {
			if (optimizer.isResults) {
				optimizer.resetPlaybackTranslation ();
			} else if (odeStateSaved) {
				ODEUtils.restoreOdeStateCheckValue ();
			}
			if (simulationToolbarSelected==4) {
				startShowGuess (true);
			}
			if (simulationToolbarSelected==5) {
				if (optimizer != null) {
					setPoserToPhysics ();
					optimizer.testGoals (true);
				} else {
					Debug.Log ("Null optimizer");
				}
			}
		}

		if (optimizer.numDisplayedResults!=0) {
			// One-based and padded to two digits; for example, index 4 shows "05".
			String frameNumS = (optimizer.displayedResultsFrameIndex + 1).ToString();
			while (frameNumS.Length < 2) {
				frameNumS = "0" + frameNumS;
			}
			String s = "Frame: " + frameNumS + " / " + optimizer.numDisplayedResults;
			GUILayout.TextArea(s);
			if (!optimizer.paused) {
				GUILayout.TextArea ("Optimizer iteration: " + (optimizer.currentSimulationAccuracyLevel - 1) + " (disp: " + (optimizer.displayedSimulationAccuracyLevel - 1)
					+ " improved: " + optimizer.simulationImprovementDisplay + ")");
			}
		}
		GUILayout.BeginVertical ();
		GUILayout.BeginHorizontal ();
		// Advances the screenshot frame. In the physics-running modes the first press pauses
		// physics and each later press steps it once.
		if (GUILayout.Button ("Pause and Step")) {
			optimizer.showNextScreenshotFrame ();
			if (!noPhysicsPause) {
				if (!optimizer.physicsPaused) {
					optimizer.physicsPaused = true;
				} else {
					optimizer.stepPhysics ();
				}
			}
		}
		if (GUILayout.Button ("Continue")) {
			optimizer.continueAfterScreenshots ();
			// Returns physicsPaused to the default of the current mode.
			optimizer.physicsPaused = noPhysicsPause;
		}
		GUILayout.EndHorizontal ();
		GUILayout.BeginHorizontal ();
		GUILayout.Label (" Delay 1x", styleSliderMinLabel);
		// The slider gives a float between 1 and 10, which is rounded to a whole delay factor.
		optimizer.slowMotionPlaybackFactor = Mathf.RoundToInt(GUILayout.HorizontalSlider ((float)optimizer.slowMotionPlaybackFactor, 1, 10, GUILayout.Width (100)));
		GUILayout.Label ("10x", styleSliderMaxLabel);
		GUILayout.EndHorizontal ();
		GUILayout.EndVertical ();
		GUILayout.EndHorizontal ();
		GUILayout.EndVertical ();



		if (optimizer.numDisplayedResults > 0 && optimizer.resultFitness == 0) {
			GUILayout.Label ("Warning: Zero fitness!", warningStyle);
		}
		GUILayout.EndHorizontal ();





		// Overall simulation progress as a 5-pixel bar along the bottom edge of the screen.
		DrawProgress (new Vector2 (0, Screen.height - 5), new Vector2 (Screen.width, 5), optimizer.simulationProgress);

		GUILayout.Space (10);
		startSliders ();
		// Dummy ref for sliders that cannot be disabled; showSlider never writes it when
		// canBeDisabled is false.
		bool disableToggle = true;
		if (passingPoseGoal != null) {
			float prevImportance = passingPoseImportance;
			float passingPoseImportanceVal = passingPoseImportance<0 ? 0 : passingPoseImportance;
			passingPoseImportance = showSlider (false, ref disableToggle, passingPoseImportanceVal, 0, 1, "Posing priority", "Extremes", "Pass Pos.");
			if (passingPoseImportance!=prevImportance) {
				// The two multipliers move in opposite directions. At importance 0.25, passing is
				// Lerp(30,1,0.25)=22.75 times its original and extreme is Lerp(1,30,0.25)=8.25
				// times its original; at 0.5 both are 15.5 times.
				passingPoseStdevMul = Mathf.Lerp (30.0f, 1.0f, passingPoseImportance)*origPassingPoseStdevMul;
				extremePoseStdevMul = Mathf.Lerp (1.0f, 30.0f, passingPoseImportance)*origExtremePoseStdevMul;
			}
		}

		optimizer.targetContactSoftCFM = showSlider (false, ref disableToggle, optimizer.targetContactSoftCFM, 0, 0.004f, "Contact bouncyness", "0", "0.004");

		// Assigned on every GUI event, so every pose goal's target x and the root velocity are
		// rewritten each time.
		distanceTarget = showSlider (false, ref disableToggle, distanceTarget, 0, 5.0f, "Distance per gait", "0", "4");

		float prevGaitTime = gaitLengthTarget;
		float newGaitLengthTarget = showSlider (false, ref disableToggle, gaitLengthTarget, 0.1f, 5.0f, "Gait length", "0s", "5s");
		// Written only on change, because the setter rescales and rewrites both loop-time limits.
		if (newGaitLengthTarget != prevGaitTime) {
			gaitLengthTarget = newGaitLengthTarget;
		}

		minTorqueStdMul = showSlider (false, ref disableToggle, minTorqueStdMul, 1, 300, "Allowed Torque", "Minimal", "Large", typeof(MotionGoalMinTorque));
		// Drawn only for an active stay-straight goal, which shifts the row placement of the
		// sliders after it.
		if (stayStraightGoal != null && stayStraightGoal.active) {
			stayStraightGoal.stdMultiplier = showSlider (false, ref disableToggle, stayStraightGoal.stdMultiplier, 10, 500, "Wobble allowance", "None", "Large", typeof(MotionGoalStayStraight));
		}
		// Passing a goal type with two field names makes showSlider read the error and its stdev
		// from those fields by reflection instead of the goal's defaults.
		Type poseGoal = typeof(MotionGoalPoseNew);
		yStdevMul = showSlider (false, ref disableToggle, yStdevMul, 0, 1f, "Bounce allowance", "None", "Large", poseGoal, poseGoal.GetField("bodyYError"), poseGoal.GetField ("bodyYStdev"));
		optimizer.maxForce = showSlider (false, ref disableToggle, optimizer.maxForce, 0, 3000, "Joint max force", "0 N", "3000 N");


		legsImportanceMultiplier = showSlider (false, ref disableToggle, legsImportanceMultiplier, 0.01f, 30.0f, "Leg positioning weight", "None", "High", poseGoal, poseGoal.GetField("displayPositionError"), poseGoal.GetField ("displayPositionErrorStdev"));
		velocityImportance = showSlider (false, ref disableToggle, velocityImportance, 0, 1f, "Endpoint velocity", "Ignore", "Match", poseGoal, poseGoal.GetField("displayVelocityError"), poseGoal.GetField ("displayPositionErrorStdev"));
		if (gaitMatchGoal!=null) {
			Type gaitCriteria = typeof(MotionGoalGaitMatch);
			// Each gait slider binds its checkbox by ref straight to the goal's own enable field,
			// so ticking it changes the goal without a setter.
			airTimeTarget = showSlider (true, ref gaitMatchGoal.airTimeTarget, airTimeTarget, 0, 1.0f, "Air time", "None", "All", gaitCriteria, gaitCriteria.GetField ("airTimeError"), gaitCriteria.GetField ("airTimeStdev"));
			singleLegAirTimeTarget = showSlider (true, ref gaitMatchGoal.singleLegAirTimeTarget, singleLegAirTimeTarget, 0, 1.0f, "Leg high time", "None", "All", gaitCriteria, gaitCriteria.GetField ("singleLegAirTimeError"), gaitCriteria.GetField ("singleLegAirTimeStdev"));
			groundHitSpeedTarget = showSlider (true, ref gaitMatchGoal.hitGroundSpeedTarget, groundHitSpeedTarget, 0, 1.0f, "Leg hit speed", "0 m/s", "1 m/s", gaitCriteria, gaitCriteria.GetField ("dispHitGroundError"), gaitCriteria.GetField ("dispHitGroundErrorStdev"));
			groundLeaveSpeedTarget = showSlider (true, ref gaitMatchGoal.leaveGroundSpeedTarget, groundLeaveSpeedTarget, 0, 1f, "Rise leg speed", "0 m/s", "1 m/s", gaitCriteria, gaitCriteria.GetField ("dispLeaveGroundError"), gaitCriteria.GetField ("dispLeaveGroundErrorStdev"));
			footStrikeTarget = showSlider (true, ref gaitMatchGoal.footStrikeTarget, footStrikeTarget, -1, 1, "Foot strike", "Back", "Front", gaitCriteria, gaitCriteria.GetField ("dispFootStrikeError"), gaitCriteria.GetField ("dispFootStrikeErrorStdev"));
		}

		// Null when the MinFMax goals disagree on active or none exist. In that case no checkbox
		// is shown and nothing is written back.
		bool? fmaxEnabled = this.fmaxEnabled;
		// On the first pass the toggle reads false, and the write-back below then switches off
		// every MinFMax goal that was on.
		bool fmaxEnabledToggled = (fmaxEnabled==null?true:!firstDisableExtraGoals && fmaxEnabled.Value);
		// The slider works in log10 of the multiplier and runs from 3 down to -1. A multiplier of
		// 100 sits at 2, the "Low" end means 1000, and the "High" end means 0.1.
		float currVal = Mathf.Log10 (fmaxStdevMul);
		float newVal = showSlider (fmaxEnabled != null, ref fmaxEnabledToggled, currVal, 3.0f, -1.0f, "Muscle Relaxing Factor", "Low", "High", typeof(MotionGoalMinFMax));
		if (newVal != currVal) {
			fmaxStdevMul = Mathf.Pow (10, newVal);
		}
		if (fmaxEnabled!=null && fmaxEnabled.Value!=fmaxEnabledToggled) {
			this.fmaxEnabled = fmaxEnabledToggled;
		}

		bool? stableVelocityEnabled = this.stableVelocityEnabled;
		if (stableVelocityEnabled!=null) {
			// On the first GUI pass the value is forced to false, and the setter below writes it
			// back, so the stable velocity goals are switched off when the editor first draws.
			bool stableVelocityEnabledVal = (firstDisableExtraGoals?false:stableVelocityEnabled.Value);
			// Same log scale as the muscle relaxing slider; the default multiplier of 1 maps to 0.
			float stabVelCurrVal = Mathf.Log10 (stableVelocityStdevMul);
			float stabVelNewVal = showSlider (true, ref stableVelocityEnabledVal, stabVelCurrVal, 3.0f, -1.0f, "Velocity Smoothness", "Low", "High", typeof(MotionGoalStableVelocity));
			this.stableVelocityEnabled = stableVelocityEnabledVal;
			if (stabVelNewVal != stabVelCurrVal) {
				stableVelocityStdevMul = Mathf.Pow (10, stabVelNewVal);
			}
		}
		// The setter recomputes the root velocity only when the value changes.
		bodyPushMultiplier = showSlider (false, ref disableToggle, bodyPushMultiplier, 0, 10f, "Body push multiplier", "0", "10");

		optimizer.defaultedBonesStiffness = showSlider (false, ref disableToggle, optimizer.defaultedBonesStiffness, 0, 1f, "Head stiffness", "None", "Full");
		
		float prevLoopSmoothing = optimizer.playbackTransitionSmoothing;
		// Written back only on change, so the integer frame count is not re-rounded on every
		// event.
		float pLoopSmoothing = showSlider (false, ref disableToggle, prevLoopSmoothing, 0, 15f, "Loop smoothing", "0 frames", "15 frames");
		if (prevLoopSmoothing != pLoopSmoothing) {
			optimizer.playbackTransitionSmoothing = (int)Mathf.Round(pLoopSmoothing);
		}
		if (optimizer.constrainTo2d == false) {
			// Offered only while the hard 2D constraint is off.
			softConstrainTo2d = showSlider (false, ref disableToggle, softConstrainTo2d, 0, 1.0f, "Soft constrain to 2D", "None", "Large");
		}

		firstDisableExtraGoals = false;
		endSliders ();
		GUILayout.EndVertical ();
	}

	/// <summary>
	/// One slider value drives both weights: 0.5 gives position 15 and rotation 0.75, and the
	/// getter reads the position weight back divided by 30.
	/// </summary>
	float softConstrainTo2d {
		get {
			return optimizer.softConstrainPositionTo2D/30.0f;
		}
		set {
			optimizer.softConstrainPositionTo2D = 30.0f*value;
			optimizer.softConstrainRotationTo2D = 1.5f*value;
		}
	}

	/// <summary>
	/// Pushes the poses, then plays the initial guess. true plays only the starting situation, as
	/// Start Vel. does.
	/// </summary>
	void startShowGuess(bool onlyStartingSituation) {
		beforeSimulating ();
		optimizer.PlaybackGuess (onlyStartingSituation);
	}


	/// <summary>
	/// The edited pose is stored first so that setAllTargetPoses sends the latest poser edits along
	/// with the other saved poses.
	/// </summary>
	private void beforeSimulating() {
		storeCurrentlyEditedPose ();
		setAllTargetPoses ();
	}

	/// <summary>
	/// One component per line in x, y, z, w order, which is the order loadQuaternion reads back.
	/// </summary>
	private void writeQuaternion(Quaternion quat, StreamWriter writer) {
		writer.WriteLine (quat.x);
		writer.WriteLine (quat.y);
		writer.WriteLine (quat.z);
		writer.WriteLine (quat.w);
	}

	private void writeVector3(Vector3 vector, StreamWriter writer) {
		writer.WriteLine (vector.x);
		writer.WriteLine (vector.y);
		writer.WriteLine (vector.z);
	}

	private static Quaternion loadQuaternion(StreamReader reader) {
		return new Quaternion (
			float.Parse (reader.ReadLine ()),
			float.Parse (reader.ReadLine ()),
			float.Parse (reader.ReadLine ()),
			float.Parse (reader.ReadLine ()));
	}

	private static Vector3 loadVector3(StreamReader reader) {
		return new Vector3(
			float.Parse(reader.ReadLine ()),
			float.Parse(reader.ReadLine ()),
			float.Parse(reader.ReadLine ()));
	}

	/// <summary>
	/// Writes the pose count, then for each pose its mode as an int, the relative bone index, the
	/// relative Y and the bone count. Each bone then takes 12 lines: rotation (4), motor angle (1),
	/// body position (3) and body rotation (4). FileMode.Create replaces an existing file. Numbers
	/// use default culture formatting, which float.Parse in load reads back under the same culture.
	/// </summary>
	private void save(String fileName, Dictionary<PoseTargetMode, Pose> posesToSave) {
		FileStream filestream = new FileStream(fileName, FileMode.Create);
		StreamWriter writer = new StreamWriter(filestream);
		writer.WriteLine (posesToSave.Count);
		Debug.Log ("Saving " + posesToSave.Count + " poses");
		foreach (KeyValuePair<PoseTargetMode,Pose> kp in posesToSave) {
			PoseTargetMode mode = kp.Key;
			Pose pose = kp.Value;
			writer.WriteLine ((int)mode);
			writer.WriteLine (pose.relativeToBoneIndex);
			writer.WriteLine (pose.relativeBoneY);
			writer.WriteLine (pose.localRotations.Count);
			for (int j=0;j<pose.localRotations.Count;j++) {
				writeQuaternion(pose.localRotations [j], writer);
				writer.WriteLine (pose.motorAngles [j]);
				writeVector3(pose.jointBodyPositions [j], writer);
				writeQuaternion(pose.jointBodyRotations [j], writer);
			}
		}
		writer.Close();
		filestream.Close();
	}

	/// <summary>
	/// Reads the format written by save. A short or malformed file throws from Parse, and a
	/// repeated mode throws from Dictionary.Add.
	/// </summary>
	public static Dictionary<PoseTargetMode, Pose> load(String fileName) {
		Dictionary<PoseTargetMode, Pose> loadedPoses = new Dictionary<PoseTargetMode, Pose> ();
		FileStream filestream = new FileStream(fileName, FileMode.Open);
		StreamReader reader = new StreamReader(filestream);
		int nPoses = Int32.Parse (reader.ReadLine());
		Debug.Log("Loading: " + nPoses + " poses");
		for (int i=0;i<nPoses;i++) {
			int intMode = Int32.Parse (reader.ReadLine ());
			// The integer is cast to the enum without a range check.
			PoseTargetMode mode = (PoseTargetMode)intMode;
			int relToIndex = Int32.Parse (reader.ReadLine ());
			float relY = float.Parse (reader.ReadLine ());
			int rotationCount = Int32.Parse (reader.ReadLine ());
			List<Quaternion> localRotations = new List<Quaternion> ();
			List<float> motorAngles = new List<float> ();
			Dictionary<int, Vector3> jointBodyPositions = new Dictionary<int, Vector3> ();
			Dictionary<int, Quaternion> jointBodyRotations = new Dictionary<int, Quaternion> ();
			for (int j=0;j<rotationCount;j++) {
				localRotations.Add (loadQuaternion (reader));
				motorAngles.Add (float.Parse (reader.ReadLine ()));
				jointBodyPositions [j] = loadVector3 (reader);
				jointBodyRotations [j] = loadQuaternion (reader);
			}
			// The file keeps one set of body positions and rotations, which stands for both.
			Pose newPose = new Pose (localRotations, motorAngles, jointBodyPositions, jointBodyRotations, jointBodyPositions, jointBodyRotations, relToIndex, relY);
			loadedPoses.Add (mode, newPose);
		}
		reader.Close ();
		filestream.Close ();
		return loadedPoses;
	}
	
	/// <summary>
	/// Sends the poser's current pose to the goals for editedPose without storing it in poses.
	/// </summary>
	private void setTargetPose() {
		setTargetPose (getPoserPose (), editedPose);
	}

	/// <summary>
	/// Sends every stored pose to its goals; an empty dictionary changes nothing.
	/// </summary>
	void setAllTargetPoses() {
		foreach (var q in poses) {
			setTargetPose (q.Value, q.Key);
		}
	}
	bool halfLoop {
		get {
			return optimizer.halfLoop;
		}
		set {
			if (value==optimizer.halfLoop) {
				return;
			}
			optimizer.halfLoop = value;
			refreshHalfLoop ();
		}
	}

	//sets similar variables as in the inspector (stdmul, target etc.)
	void refreshHalfLoop() {
		bool halfLoop = optimizer.halfLoop;
		optimizer.mirroredPlayback = halfLoop;
		if (halfLoop) {
			float gaitLengthTarget = this.gaitLengthTarget;
			this.gaitLengthMultiplier = 1;
			this.gaitLengthTarget = gaitLengthTarget;
			optimizer.globalStdMultiplier = 1;
			optimizer.nSetKeyFrames = baseNKeyframes;
			MotionGoalGaitMatch gaitMatch = gaitMatchGoal;
			if (gaitMatch!=null) {
				gaitMatch.contactChangeCountTarget = 1;
			}
		} else {
			float gaitLengthTarget = this.gaitLengthTarget;
			this.gaitLengthMultiplier = 2;
			this.gaitLengthTarget = gaitLengthTarget;
			optimizer.globalStdMultiplier = 2;
			optimizer.nSetKeyFrames = baseNKeyframes*2;
			MotionGoalGaitMatch gaitMatch = gaitMatchGoal;
			if (gaitMatch!=null) {
				gaitMatch.contactChangeCountTarget = 2;
			}
		}
		// Enables only the pose goals whose mode belongs to the current loop type and tells each
		// goal which type is in use.
		foreach (MotionGoal goal in optimizer.goals) {
			MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
			if (poseGoal==null) {
				continue;
			}
			if (halfLoop) {
				poseGoal.active = MotionGoalPoseNew.isHalfLoopPose (poseGoal.mode);
			} else {
				poseGoal.active = MotionGoalPoseNew.isFullLoopPose (poseGoal.mode);
			}
			poseGoal.isHalfLoop = halfLoop;
		}
	}

	/// <summary>
	/// Selects ODE context 0, moves each physics body onto the poser's matching control transform
	/// shifted by startRootOffset, and saves that ODE state so that Reset and testGoals start from
	/// it.
	/// </summary>
	void setPoserToPhysics() {
		UnityOde.setCurrentOdeContext (0);
		int numBones = poser.rig.bones.Count;
		for (int i = 0; i < numBones; i++) {
			Transform t = poser.rig.bones [i].controlTransform;
			Vector3 targetPos = t.position + startRootOffset;
			Quaternion targetRot = t.rotation;
			physicsRig.bones[i].rb.updatePhysicsFromControlledRotationAndPosition (targetPos, targetRot);
		}
		UnityOde.saveOdeState ();
	}

	//sets the target pose to this pose
	private void setTargetPose(Pose aPose, PoseTargetMode toTarget) {
		// An end pose also becomes the optimizer's starting pose, and its body transforms are
		// written straight into physics and saved as the ODE state to restart from.
		optimizer.resetGuessRounds ();
		if (MotionGoalPoseNew.isEndPose (toTarget)) {
			Debug.Log ("Set starting pose");
			optimizer.startingPose = aPose;
			UnityOde.setCurrentOdeContext(0);
			Vector3 controlledRootPos = poser.rig.bones [0].controlTransform.position;
			Vector3 bodyWorldOffset = physicsRootStartPos - controlledRootPos;
			bodyWorldOffset.y = 0;
			for (int i=0;i<poser.rig.bones.Count;i++) {
				physicsRig.bones[i].rb.position = aPose.jointBodyPositions[i];
				physicsRig.bones[i].rb.rotation = aPose.jointBodyRotations[i];
			}
			UnityOde.saveOdeState ();
			odeStateSaved = true;
			Debug.Log ("Starting pose saved");
		}
		bool passingGoalPose = MotionGoalPoseNew.isPassingPositionPose (toTarget);
		Debug.Log ("Set pose " + toTarget + ", " + passingGoalPose);
		// For a non-passing pose, the distance goal is linked to an End or EndCopyStart pose goal
		// (the last one in the list wins). The stay-straight goal takes the pose as its reference,
		// and the gait-match goal takes it as its start pose.
		foreach (MotionGoal goal in optimizer.goals) {
			if (!passingGoalPose) {
				MotionGoalDistanceMoved mgMoved = goal as MotionGoalDistanceMoved;
				if (mgMoved!=null) {
					foreach (MotionGoal goalInner in optimizer.goals) {
						MotionGoalPoseNew innerPoseGoal = goalInner as MotionGoalPoseNew;
						if (innerPoseGoal==null) {
							continue;
						}
						if (innerPoseGoal.mode == PoseTargetMode.End || innerPoseGoal.mode==PoseTargetMode.EndCopyStart) {
							mgMoved.endPoseGoal = innerPoseGoal;
						}
					}
					continue;
				}
				MotionGoalStayStraight mgStraight = goal as MotionGoalStayStraight;
				if (mgStraight!=null) {
					mgStraight.reference = aPose;
					continue;
				}
				MotionGoalGaitMatch mgGaitMatch = goal as MotionGoalGaitMatch;
				if (mgGaitMatch!=null) {
					mgGaitMatch.startPose = aPose;
					continue;
				}
			}
			MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
			if (poseGoal==null) {
				continue;
			}
			// A pose feeds only the pose goals in its own category: passing poses go to passing
			// goals, and every other pose goes to every non-passing goal.
			if (passingGoalPose!=MotionGoalPoseNew.isPassingPositionPose(poseGoal.mode)) {
				continue;
			}
			poseGoal.startingPose = aPose;
			Debug.Log ("Target pose set for " + poseGoal.mode);
			Pose poseToSet = aPose;
			if (MotionGoalPoseNew.isMirroredPose(poseGoal.mode)) {
				Debug.Log ("Mirroring pose for motion goal of mode: " + poseGoal.mode);
				poseGoal.target = poseToSet;
				// Goals with mirrored modes receive the pose mirrored through optimizer.rig
				// instead of the pose as captured.
				poseToSet = poseToSet.getMirrored (optimizer.rig);
				poseGoal.target = poseToSet;
			}
			poseGoal.target = poseToSet;
			float[] prevH = new float[optimizer.rig.bones.Count];
			for (int i=0;i<prevH.Length;i++) {
				Rig.BoneData bd = optimizer.rig.bones[i];
				prevH[i] = UnityOde.odeBodyGetPosition(bd.rb.BodyId).y;
			}


		}
	}

	/// <summary>
	/// First pose goal in a passing position, or null.
	/// </summary>
	MotionGoalPoseNew  passingPoseGoal {
		get {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
				if (poseGoal!=null && MotionGoalPoseNew.isPassingPositionPose(poseGoal.mode)) {
					return poseGoal;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// First end-pose goal, whether active or not, or null.
	/// </summary>
	MotionGoalPoseNew extremePoseGoal {
		get {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
				if (poseGoal!=null && MotionGoalPoseNew.isEndPose(poseGoal.mode)) {
					return poseGoal;
				}
			}
			return null;
		}
	}

	MotionGoalGaitMatch gaitMatchGoal {
		get {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalGaitMatch g = goal as MotionGoalGaitMatch;
				if (g!=null) {
					return g;
				}
			}
			return null;
		}
	}

	MotionGoalStayStraight stayStraightGoal {
		get {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalStayStraight g = goal as MotionGoalStayStraight;
				if (g!=null) {
					return g;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// The getter needs a passing goal to exist. The setter writes every passing goal, and a zero
	/// value is logged but still written.
	/// </summary>
	float passingPoseStdevMul {
		get {
			return passingPoseGoal.stdMultiplier;
		}
		set {
			if (value==0) {
				Debug.LogError ("Bad STD multiplier");
			}
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
				if (poseGoal!=null && MotionGoalPoseNew.isPassingPositionPose(poseGoal.mode)) {
					poseGoal.stdMultiplier = value;
				}
			}
		}
	}

	/// <summary>
	/// Only the first end-pose goal is read or written; with none, the getter returns 0 and the
	/// setter does nothing.
	/// </summary>
	float extremePoseStdevMul {
		get {
			MotionGoal mg = extremePoseGoal;
			if (mg==null) {
				return 0;
			}
			return mg.stdMultiplier;
		}
		set {
			MotionGoal mg = extremePoseGoal;
			if (mg==null) {
				return;
			}
			mg.stdMultiplier = value;
		}
	}

	/// <summary>
	/// These gait wrappers need gaitMatchGoal to be non-null; OnGUI only uses them inside its null
	/// check.
	/// </summary>
	float airTimeTarget {
		get {
			return gaitMatchGoal.targetAirTimePrecentage;
		}
		set {
			gaitMatchGoal.targetAirTimePrecentage = value;
		}
	}

	float singleLegAirTimeTarget {
		get {
			return gaitMatchGoal.targetSingleLegAirTimePrecentage;
		}
		set {
			gaitMatchGoal.targetSingleLegAirTimePrecentage = value;
		}
	}

	float groundHitSpeedTarget {
		get {
			return gaitMatchGoal.hitGroundSpeed;
		}
		set {
			gaitMatchGoal.hitGroundSpeed = value;
		}
	}

	float groundLeaveSpeedTarget {
		get {
			return gaitMatchGoal.leaveGroundSpeed;
		}
		set {
			gaitMatchGoal.leaveGroundSpeed = value;
		}
	}
	float footStrikeTarget {
		get {
			return gaitMatchGoal.targetFootStrikeFront;
		}
		set {
			gaitMatchGoal.targetFootStrikeFront = value;
		}
	}

	float bodyPushMultiplier {
		get {
			return bodyPushMultiplierVal;
		}
		set {
			if (value == bodyPushMultiplierVal) {
				return;
			}
			bodyPushMultiplierVal = value;
			updateRootTargetVelocity ();
		}
	}

	/// <summary>
	/// The getter returns the target x of the first active end-pose goal, or 1 when there is none.
	/// The setter writes every pose goal, active or not.
	/// </summary>
	float distanceTarget {
		get {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
				if (poseGoal!=null && MotionGoalPoseNew.isEndPose(poseGoal.mode) && poseGoal.active) {
					return poseGoal.targetRootPosition.x;
				}
			}
			return 1;
		}
		set {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
				if (poseGoal!=null) {
					poseGoal.targetRootPosition.x = value;
				}
			}
			updateRootTargetVelocity ();
		}
	}

	/// <summary>
	/// A nullable bool: null means no MinFMax goal exists or they disagree. The setter reads
	/// value.Value, so it must not be given null.
	/// </summary>
	bool? fmaxEnabled {
		get {
			bool? haveSeenFmax = null;
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalMinFMax fmaxGoal = goal as MotionGoalMinFMax;
				if (fmaxGoal!=null) {
					if (haveSeenFmax==null) {
						haveSeenFmax = fmaxGoal.active;
					} else if (haveSeenFmax.Value!=fmaxGoal.active) {
						return null;
					}
				}
			}
			return haveSeenFmax;
		}
		set {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalMinFMax fmaxGoal = goal as MotionGoalMinFMax;
				if (fmaxGoal!=null) {
					fmaxGoal.active = value.Value;
				}
			}
		}
	}

	/// <summary>
	/// The getter returns 1 when there is no goal, so the log slider shows 0.
	/// </summary>
	float fmaxStdevMul {
		get {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalMinFMax fmaxGoal = goal as MotionGoalMinFMax;
				if (fmaxGoal!=null) {
					return fmaxGoal.stdMultiplier;
				}
			}
			return 1;
		}
		set {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalMinFMax fmaxGoal = goal as MotionGoalMinFMax;
				if (fmaxGoal!=null) {
					fmaxGoal.stdMultiplier = value;
				}
			}
		}
	}

	/// <summary>
	/// Reports the first stable-velocity goal's flag, or null when there is none. The setter
	/// applies one flag to all of them.
	/// </summary>
	bool? stableVelocityEnabled {
		get {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalStableVelocity stableV = goal as MotionGoalStableVelocity;
				if (stableV!=null) {
					return stableV.active;
				}
			}
			return null;
		}
		set {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalStableVelocity stableV = goal as MotionGoalStableVelocity;
				if (stableV!=null) {
					stableV.active = value.Value;
				}
			}
		}
	}

	float stableVelocityStdevMul {
		get {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalStableVelocity stableV = goal as MotionGoalStableVelocity;
				if (stableV!=null) {
					return stableV.stdMultiplier;
				}
			}
			return 1;
		}
		set {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalStableVelocity stableV = goal as MotionGoalStableVelocity;
				if (stableV!=null) {
					stableV.stdMultiplier = value;
				}
			}
		}
	}

	/// <summary>
	/// Example: distance 0.7 over a 1 s half gait gives 0.7 m/s, times the default push of 1.1
	/// gives 0.77. A full loop halves this to 0.385. The gait slider never goes below 0.1 s.
	/// </summary>
	void updateRootTargetVelocity() {
		float unitVel = (distanceTarget/gaitLengthTarget);
		if (!halfLoop) {
			unitVel /= 2;
		}
		optimizer.targetRootVelocity = new Vector3 (bodyPushMultiplierVal*unitVel, 0, 0);
	}

	/// <summary>
	/// Setting 1.0 in full-loop mode stores minLoopTimeS 2 and maxLoopTimeS 2.6, and the getter
	/// gives back 2/2 = 1.
	/// </summary>
	float gaitLengthTarget {
		get {
			return optimizer.minLoopTimeS/(float)gaitLengthMultiplier;
		}
		set {
			value *= (float)gaitLengthMultiplier;
			optimizer.maxLoopTimeS = 1.3f*(value);
			optimizer.minLoopTimeS = value; 
		}
	}

	float yStdevMul {
		get {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
				if (poseGoal!=null && MotionGoalPoseNew.isEndPose(poseGoal.mode) && poseGoal.active) {
					return 0;
				}
			}
			return 0;
		}
		set {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
				if (poseGoal!=null) {
				}
			}
		}
	}

	/// <summary>
	/// The getter reads the first active end-pose goal, or 0 when there is none. The setter writes
	/// every pose goal.
	/// </summary>
	float legsImportanceMultiplier {
		get {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
				if (poseGoal!=null && MotionGoalPoseNew.isEndPose(poseGoal.mode) && poseGoal.active) {
					return poseGoal.legsImportanceMultiplier;
				}
			}
			return 0;
		}
		set {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
				if (poseGoal!=null) {
					poseGoal.legsImportanceMultiplier = value;
				}
			}
		}
	}

	/// <summary>
	/// Same pattern: read from the first active end-pose goal, written to all pose goals.
	/// </summary>
	float velocityImportance {
		get {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
				if (poseGoal!=null && MotionGoalPoseNew.isEndPose(poseGoal.mode) && poseGoal.active) {
					return poseGoal.velocityErrorImportance;
				}
			}
			return 0;
		}
		set {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
				if (poseGoal!=null) {
					poseGoal.velocityErrorImportance = value;
				}
			}
		}
	}

	float angleStdevMul {
		get {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
				if (poseGoal!=null && MotionGoalPoseNew.isEndPose(poseGoal.mode) && poseGoal.active) {
					return 0;
				}
			}
			return 0;
		}
		set {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
				if (poseGoal!=null) {
				}
			}
		}
	}

	/// <summary>
	/// Reads the first MinTorque goal, or 0 when there is none; writes all of them.
	/// </summary>
	float minTorqueStdMul {
		get {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalMinTorque torqueGoal = goal as MotionGoalMinTorque;
				if (torqueGoal!=null) {
					return torqueGoal.stdMultiplier;
				}
			}
			return 0;
		}
		set {
			foreach (MotionGoal goal in optimizer.goals) {
				MotionGoalMinTorque torqueGoal = goal as MotionGoalMinTorque;
				if (torqueGoal!=null) {
					torqueGoal.stdMultiplier = value;
				}
			}
		}
	}

	void startSliders() {
		sliderAreaIndex = 0;
		GUILayout.BeginHorizontal ();
	}

	void endSliders() {
		sliderAreaIndex = -1;
		GUILayout.EndHorizontal ();
	}


	/// <summary>
	/// Draws a checkbox or a label, then the slider and its end labels, and returns the new value.
	/// When a goal type is given, an error bar is added: each matching goal gives (error / (stdev ×
	/// stdMultiplier))², goals with zero stdev are skipped, and log10 of the mean is mapped to
	/// clamp((6 − log)/12, 0, 1). A mean of 1 gives a half bar, 1e6 gives an empty bar, and a mean
	/// of 0 gives a full one.
	/// </summary>
	float showSlider(bool canBeDisabled, ref bool enabled, float value, float min, float max, string label, string minLabel, string maxLabel, Type goalType=null, FieldInfo errorField = null, FieldInfo stdevField = null) {
		// Wraps the row once it holds slidersPerRow sliders.
		if (sliderAreaIndex>=slidersPerRow) {
			sliderAreaIndex = 0;
			GUILayout.EndHorizontal ();
			GUILayout.BeginHorizontal ();
		}
		sliderAreaIndex++;
		GUILayout.BeginHorizontal (styleSliderArea);
		if (canBeDisabled) {
			enabled = GUILayout.Toggle (enabled, label, toggleStyle);
		} else {
			GUILayout.Label (label + "", styleSliderLabel);
		}
		GUILayout.Label (minLabel + "", styleSliderMinLabel);
		value = GUILayout.HorizontalSlider (value, min, max, GUILayout.Width (100));
		GUILayout.Label (maxLabel + "", styleSliderMaxLabel);
		GUILayout.EndHorizontal ();
		if (goalType!=null) {
			Rect rect = GUILayoutUtility.GetLastRect ();
			float errVal = 0;
			int nOfGoalType = 0;
			foreach (MotionGoal goal in optimizer.goals) {
				if (goalType.IsInstanceOfType(goal)) {
					float uncertaintyVal, stdev;
					if (errorField==null) {
						uncertaintyVal = goal.previousBestError;
						stdev = goal.errorDisplayStdev;
					} else {
						uncertaintyVal = (float)errorField.GetValue(goal);
						stdev = (float)stdevField.GetValue(goal);
					}
					if (stdev==0) {
						continue;
					}
					stdev *= goal.stdMultiplier;
					errVal += uncertaintyVal*uncertaintyVal/(stdev*stdev);
					nOfGoalType += 1;
				}
			}
			if (nOfGoalType>0) {
				errVal /= nOfGoalType;
				errVal = Mathf.Log10 (errVal);
				float threshold = 6.0f;
				//High values means poor performance, converge to zero when close at threshold
				float progressBarVal = Mathf.Clamp ((threshold - errVal) / (2.0f * threshold), 0.0f, 1.0f);
				DrawProgress (new Vector2 (rect.x + 10, rect.y + rect.height - 6), new Vector2 (rect.width - 20, 2), progressBarVal);
			}
		}
		return value;
	}

	/// <summary>
	/// First pose goal with exactly this mode, or null.
	/// </summary>
	MotionGoalPoseNew getPoseGoal(PoseTargetMode mode) {
		foreach (MotionGoal goal in optimizer.goals) {
			MotionGoalPoseNew poseGoal = goal as MotionGoalPoseNew;
			if (poseGoal==null) {
				continue;
			}
			if (poseGoal.mode==mode) {
				return poseGoal;
			}
		}
		return null;
	}


	/// <summary>
	/// Writes the sample count, then one value per line, which is the format loadAnimation reads.
	/// </summary>
	void saveAnimation(String fileName, float[] sample) {
		FileStream filestream = new FileStream(fileName, FileMode.Create);
		StreamWriter writer = new StreamWriter(filestream);
		writer.WriteLine (sample.Length);
		for (int i=0;i<sample.Length;i++) {
			writer.WriteLine (sample[i]);
		}


		writer.Close();
		filestream.Close();
	}


	/// <summary>
	/// Throws if the file holds fewer values than its count line says.
	/// </summary>
	float[] loadAnimation(String fileName) {
		FileStream filestream = new FileStream(fileName, FileMode.Open);
		StreamReader reader = new StreamReader(filestream);
		int len = Int32.Parse (reader.ReadLine());
		float[] ret = new float[len];
		for (int i=0;i<len;i++) {
			ret[i] = float.Parse (reader.ReadLine());
		}
		reader.Close();
		filestream.Close();
		return ret;
	}



	/// <summary>
	/// Draws a black track and then a white fill scaled by progress. Bars taller than 2 pixels get
	/// a 1-pixel inset, so the 5-pixel bottom bar fills a band 3 pixels high. The colour is set
	/// back to white so later GUI is not tinted.
	/// </summary>
	void DrawProgress (Vector2 location, Vector2 size, float progress)
	{
		GUI.color = Color.black;
		GUI.DrawTexture (new Rect (location.x, location.y, size.x, size.y), whiteTexture);
		GUI.color = Color.white;
		if (size.y > 2) {
			GUI.DrawTexture (new Rect (location.x + 1, location.y + 1, (size.x - 2) * progress, size.y - 2), whiteTexture);
		} else {
			GUI.DrawTexture (new Rect (location.x, location.y, (size.x) * progress, size.y), whiteTexture);
		}

		GUI.color = Color.white;
	}
			
}
