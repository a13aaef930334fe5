using UnityEngine;
using System.Linq;
using RennoVex;

/// <summary>
/// Pose-to-pose editor: drives PoseMotionOptimizer from a starting pose to the ending pose that its
/// MotionGoalGenericPose goals target. The poses come from the posing characters
/// (PosingFromAnimation: a clip at a normalized time) or from a simulation round file: the
/// starting and then the ending pose, in the pose layout of WalkingAnimationEditor's save. With a
/// DataRuns on the object, its collection runs pick the rounds, and its recordings are processed
/// when the collection is finished.
/// </summary>
public class PoseAnimationEditor : MonoBehaviour {
	public PoseMotionOptimizer optimizer;
	public PosingFromAnimation startingPosing, endingPosing;
	/// <summary>A round to simulate instead of the posing characters' poses (not with DataRuns).</summary>
	public string simulationRoundFilename = string.Empty;

	DataRuns dataRuns;
	Pose startingPose, endingPose;
	int posingsLeft;
	bool started;

	void Start () {
		optimizer.initialize();
		// Nothing is simulated before the poses are set.
		optimizer.stopSimulation();
		dataRuns = GetComponent<DataRuns>();
		if (dataRuns != null) {
			optimizer.SimulationRunFinished += () => dataRuns.startNewSimulationRound(optimizer, this, false);
		}
		optimizer.SimulationFinished += onSimulationFinished;
		foreach (PosingFromAnimation posing in new[] { startingPosing, endingPosing }) {
			if (posing == null) continue;
			posing.poser = posing.GetComponent<Poser>();
			posing.poser.initialize();
			posing.physicsRig = optimizer.rig;
			posing.physicsRigTranslation = optimizer.targetCharacter.position - posing.transform.position;
			posing.StartingCalculationsDone += onPosingDone;
			posing.init();
			posingsLeft++;
		}
	}

	/// <summary>Once the posing characters are posed (every component has started), the simulation starts.</summary>
	void Update () {
		if (started || posingsLeft > 0) return;
		started = true;
		if (dataRuns != null) {
			if (!dataRuns.startNewSimulation(optimizer, this, true)) onSimulationFinished();
			return;
		}
		if (simulationRoundFilename.Length > 0) {
			loadToSimulation(simulationRoundFilename);
		} else {
			setPoses(startingPose, endingPose);
		}
		restartSimulation(false);
	}

	void onPosingDone(PosingFromAnimation posing) {
		Pose pose = Pose.getFromRig(posing.poser.rig, optimizer.rig, posing.physicsRigTranslation);
		posing.applyVelocities(pose, optimizer.rig, false);
		if (posing == startingPosing) {
			startingPose = pose;
			optimizer.smoothFromRig = posing.poser.rig;
		} else {
			endingPose = pose;
			optimizer.smoothToRig = posing.poser.rig;
		}
		posingsLeft--;
	}

	void onSimulationFinished() {
		if (dataRuns != null && dataRuns.startNewSimulation(optimizer, this, false)) return;
		optimizer.stopSimulation();
		if (dataRuns != null) optimizer.processRecordedData();
	}

	/// <summary>Reads a simulation round: the starting pose, then the ending pose.</summary>
	public void loadToSimulation(string filename) {
		Pose[] poses = WalkingAnimationEditor.load(filename).Values.ToArray();
		setPoses(poses[0], poses[1]);
	}

	/// <summary>
	/// The optimizer's starting and ending pose and its pose goals' target; the physics character
	/// takes the starting pose, which becomes the saved state that every sample starts from.
	/// </summary>
	void setPoses(Pose starting, Pose ending) {
		foreach (Pose pose in new[] { starting, ending }) {
			// A pose without velocities is at rest.
			if (pose.bodyVelocities == null) pose.getVelocitiesFromDifferenceTo(pose, 1, optimizer.rig);
		}
		optimizer.startingPose = starting;
		optimizer.endingPose = ending;
		foreach (MotionGoal goal in optimizer.goals) {
			MotionGoalGenericPose poseGoal = goal as MotionGoalGenericPose;
			if (poseGoal != null) poseGoal.targetPose = ending;
		}
		UnityOde.setCurrentOdeContext(0);
		for (int i = 0; i < optimizer.rig.bones.Count; i++) {
			OdeBody body = optimizer.rig.bones[i].rb;
			body.position = starting.jointBodyPositions[i];
			body.rotation = starting.jointBodyRotations[i];
			body.velocity = starting.bodyVelocities[i];
			body.angularVelocity = starting.bodyAngularVelocities[i];
			body.updateTransfromFromPhysics();
		}
		UnityOde.saveOdeState();
	}

	public void restartSimulation(bool keepOptimizerState) {
		optimizer.restartSimulation(keepOptimizerState);
		optimizer.paused = false;
	}
}
