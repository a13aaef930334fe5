/*
 * Records (fitness, guess, feature) samples into a save-to database and trains a sampling prior
 * from the load-from databases, which it then queries for candidate guesses for the motion
 * optimizer. initML reads dimensions from the ReferenceMotionOptimizer, builds the prior from the
 * load-from list and opens the save-to database. TrainSample appends rows, saves every Nth new
 * sample and can rebuild the prior from the saved file. FixedUpdate rebuilds the prior when
 * inspector parameters differ from the snapshot taken at the last build, and copies diagnostics.
 * addMLGuesses turns the character's current state into a feature vector, queries the prior and
 * passes sampled guesses to the optimizer.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class LearnedGuesses : MonoBehaviour
{
	public bool reloadWhenChanged = true;
	public string saveToDatabaseName = "Database";
	
	/// <summary>
	/// Number of samples requested from the prior per addMLGuesses call; with 0 and no
	/// product-distribution sampling, addMLGuesses does nothing.
	/// </summary>
	public int nMachineLearningGuesses = 10;
	public float learningFitnessThreshold = 0.1f;
	public int saveToFileEveryNth = 50;
	
	private MotionGoalLocomotion motionGoalLocomotion;
	
	private ReferenceMotionOptimizer motionOptimizer = null;
	private LearnedRawData learnedRawDataLoadFrom;
	public List<string> loadFromDatabaseNames = new List<string>();
	private LearnedRawData learnedRawDataSaveTo;
	public bool isLearning = false;

	/// <summary>
	/// Length of the feature vector, set once in initML from getFeatureAmount.
	/// </summary>
	[HideInInspector]
	public int featureDim;
	int nPoseParams;
	int guessDim;
	int nExtraParams;
	
	public bool initialized = false;
	/// <summary>
	/// Sample count at the last save, so the save rule in TrainSample counts only rows added since
	/// then.
	/// </summary>
	int lastSavedCount = 0;
	
	/// <summary>
	/// These four values are overwritten by every extractFeatures call.
	/// </summary>
	public float lastDeltaHorAngle;
	public Vector3 lastDeltaVelocity;
	public float lastHorAngle;
	public Vector3 lastLocalVelocity;
	
	public enum SamplingPriorType {FLANN, LWR, MOR, MORFactorized, SOM};
	public SamplingPriorType samplingPriorType = SamplingPriorType.LWR;

	private SamplingPrior samplingPrior = null;
	
	// LWR parameters:
	public float kernelWidth = 0.0001f;
	public bool diagonalCovariance = false;
	public float regularization = 0.01f;
	public float minEigenValue = 1.0f;
	public int posePCADimensions = 15;
	public int resultsBufferSize = 100;
	public bool doSampleFromProductDistribution = true;
	
	// MOR parameters
	public bool exactSampling = false;
	public int clusters = 20;
	public int iterations = 1;
	public bool regressors = true;
	
	//SOM parameters
	public SOMGridType somGridType = SOMGridType.HEXAGONAL;
	public bool somLearnInteractive = false;
	public int somRows = 40;
	public int somCols = 40;
	public float somKernelWidth = 100.0f;
	public float somT1 = 4.0f;
	public float somT2 = 40.0f;
	
	// parameters used for last learning
	private float lastKernelWidth;
	private bool lastDiagonalCovariance;
	private float lastRegularization;
	private float lastMinEigenValue;
	private SamplingPriorType lastSamplingPriorType;
	private int lastResultsBufferSize;
	private int lastPosePCADimensions;
	private int lastClusters;
	private int lastIterations;
	private bool lastRegressors;
	private bool lastExactSampling;
	
	private int lastSOMRows;
	private int lastSOMCols;
	private SOMGridType lastSOMGridType;
	private float lastSomKernelWidth;
	private float lastSomT1;
	private float lastSomT2;
	
	/// <summary>
	/// Diagnostic values copied out of the prior in FixedUpdate and addMLGuesses for display only.
	/// </summary>
	public int resultsInLastQueryDisplay;
	public float lwrLastQueryMinKernelWeightDisplay;
	public float lwrLastQueryMaxKernelWeightDisplay;
	public int morMostProbableCluster;
	public float morMaxLogLikelihood;
	public float morClassProbability1;
	public float morClassProbability2;
	public float morClassProbability3;
	
	void Start () {
		init();
	}

	public void init () {
		if(initialized) return;
		initML();
		initialized = true;
	}
	void initML() {
		if(learnedRawDataSaveTo != null)
			return;
		
		motionGoalLocomotion = GetComponent<MotionGoalLocomotion>();
		motionOptimizer = GetComponent<ReferenceMotionOptimizer>();
		// The optimizer must be initialized before its rig, nInputs and nExtraParams are read
		// below.
		motionOptimizer.initialize();
		nPoseParams = motionOptimizer.rig.GetRigNumFreedoms();
		guessDim = motionOptimizer.nInputs;
		nExtraParams = motionOptimizer.nExtraParams;
		// Must run after nPoseParams is set, because getFeatureAmount adds it in.
		featureDim = getFeatureAmount();
		
		loadLoadFromDatabase();
		
		loadSaveToDatabase();
	}
	
	void loadSaveToDatabase() {
		if(!string.IsNullOrEmpty(saveToDatabaseName)) {
			learnedRawDataSaveTo = new LearnedRawData();
			Debug.Log("Loading database '" + saveToDatabaseName + "'");
			learnedRawDataSaveTo.loadFromFile(saveToDatabaseName);
			// Starting from the count already on disk means the first save waits for
			// saveToFileEveryNth new samples, not for the loaded ones.
			lastSavedCount = learnedRawDataSaveTo.getSamplesAmount();
		}
	}
	
	/// <summary>
	/// Each row stores fitness at index 0 followed by the guess, so a row is 1+guessDim long;
	/// addMLGuesses reads guesses back from offset 1 for this reason.
	/// </summary>
	public void TrainSample (ref float[] guess, ref float[] feature, float fitness) {

		PinnedArray<float> feature_py = new PinnedArray<float>(featureDim);
		Array.Copy(feature, feature_py.arr, featureDim);
		PinnedArray<float> guess_py = new PinnedArray<float>(1+guessDim);
		guess_py[0] = fitness;
		Array.Copy(guess, 0, guess_py.arr, 1, guessDim);
        learnedRawDataSaveTo.learn(1, featureDim, feature_py, 1+guessDim, guess_py);

		// save to file only every nth sample
		if(learnedRawDataSaveTo.getSamplesAmount()-lastSavedCount >= saveToFileEveryNth) {
			if(!string.IsNullOrEmpty(saveToDatabaseName)) {
				Debug.Log("Saving learned guesses (size " + learnedRawDataSaveTo.getSamplesAmount() + ") as '" + saveToDatabaseName + "'");
				if(!learnedRawDataSaveTo.saveToFile(saveToDatabaseName)) {
					Debug.LogError("Failed to save learned guesses.");
				}
			}

			// Updated even when no name is set or the save fails, so the next attempt waits
			// another saveToFileEveryNth samples.
			lastSavedCount = learnedRawDataSaveTo.getSamplesAmount();
			
			// Rebuilds the prior only when the file just saved is also one of the load-from
			// databases, so new samples reach the prior.
			if(reloadWhenChanged && loadFromDatabaseNames.IndexOf(saveToDatabaseName) != -1) 
				loadLoadFromDatabase();
		}
        
	}
	
	/// <summary>
	/// Pose parameters, one ground distance per bone, local COM velocity (3), the up component of
	/// each root axis (3), the heading delta (1) and the velocity delta (3). For example, 30 pose
	/// parameters and 15 bones give 30+15+10 = 55.
	/// </summary>
	public int getFeatureAmount() {
		return nPoseParams + motionOptimizer.rig.bones.Count
			+ 3 + 3 + 1 + 3;
	}
	
	public void extractFeatures(float[] features, bool predicted) {
		int idx = 0;
		
		// currentPose also holds nExtraParams trailing values, but only the first nPoseParams are
		// copied into the features.
		Array.Copy(currentPose(), features, nPoseParams);
		idx += nPoseParams;
		
		for(int i = 0; i != motionOptimizer.rig.bones.Count; ++i) {
			Vector3 curPos = motionOptimizer.rig.bones[i].rb.position;
			Vector3 surfacePos = curPos;
			float raydist = 10;
			UnityOde.odeRaycast(curPos.x, curPos.y, curPos.z, 0, -1.0f, 0, 10, out surfacePos, out raydist);
			
			// Clamped so a bone at or below the hit point counts as distance 0.
			float distanceToGround = Math.Max(0.0f, curPos.y - surfacePos.y);
			features[idx++] = distanceToGround;
		}
		
		// Local-space COM velocity
		Quaternion rootRot = motionOptimizer.rig.bones[0].rb.rotation;
		Vector3 worldVelocity = motionOptimizer.rig.getCOMVelocity();
		Vector3 localVelocity = Quaternion.Inverse(rootRot) * worldVelocity;
		idx = pushVector(idx, features, localVelocity);
		
		// Local-space root unit velocities
		float x = (rootRot * new Vector3(1,0,0)).y;
		float y = (rootRot * new Vector3(0,1,0)).y;
		float z = (rootRot * new Vector3(0,0,1)).y;
		idx = pushVector(idx, features, new Vector3(x,y,z));
		
		// Delta rotations
		// Get rotation of the chest, not the root
		int chestIdx = motionOptimizer.rig.getChestIndex();
		Quaternion curRotChest = motionOptimizer.rig.bones[chestIdx].rb.physicsToUnityRotation(motionOptimizer.rig.bones[chestIdx].rb.rotation);
		float actual = curRotChest.eulerAngles.y;
		lastHorAngle = actual;
		lastLocalVelocity = localVelocity;

		float targetRot;
		Vector3 targetVel;	
		if(predicted) {
			// DeltaAngle gives the signed shortest difference, e.g. actual 350 and target 10 give
			// 20, not -340.
			targetRot = Mathf.DeltaAngle(actual, motionOptimizer.predictedHorAngle);
			targetVel = motionOptimizer.predictedLocalVelocity - localVelocity;
		} else {
			// Without a MotionGoalLocomotion component the target deltas are zero.
			if (motionGoalLocomotion != null)
			{
				targetRot = Mathf.DeltaAngle(actual, motionGoalLocomotion.dampedHorizontalAngleTarget);
				Vector3 targetVelocityWorld = (motionGoalLocomotion.dampedVelocityTarget);
				Vector3 targetVelocityLocal = Quaternion.Inverse(rootRot) * targetVelocityWorld;
				targetVel = targetVelocityLocal - localVelocity;
			}
			else 
			{
				targetRot = 0;
				targetVel = Vector3.zero;
			}
		}
		features[idx++] = targetRot;
		idx = pushVector(idx, features, targetVel);	
		lastDeltaHorAngle = targetRot;
		lastDeltaVelocity = targetVel;
		
		if(idx != featureDim)
			Debug.LogError("idx != getFeatureAmount() - 1");
		
	}
	
	private float[] currentPose() {
		float[] pose = new float[nPoseParams + nExtraParams];
		motionOptimizer.rig.getCurrentSteppedPoseFromCharacter(ref pose);
		return pose;
	}
	/// <summary>
	/// Writes the three components at idx onward and returns the next free index.
	/// </summary>
	private int pushVector(int idx, float[] features, Vector3 v) {
		features[idx] = v.x;
		features[idx+1] = v.y;
		features[idx+2] = v.z;
		return idx + 3;
	}

	private void loadLoadFromDatabase() {
		// A fresh object on every call, so reloading replaces the earlier data rather than adding
		// to it; each listed database is loaded into this one object in list order.
		learnedRawDataLoadFrom = new LearnedRawData();
		foreach(string path in loadFromDatabaseNames)
		  learnedRawDataLoadFrom.loadFromFile(path);
		processRawLoadedData();
	}
	
	void processRawLoadedData() {
		// With no samples, the existing prior and parameter snapshot are left as they are, so a
		// never-built prior stays null.
		if(learnedRawDataLoadFrom.getSamplesAmount() == 0) {
			return;
		}
		
		if(samplingPriorType == SamplingPriorType.SOM) {
			samplingPrior = new SamplingSpaceSOM(posePCADimensions, somGridType, somRows, somCols,
				iterations, somKernelWidth, somT1, somT2);
			// In interactive mode the map is only initialized; somInteractiveStep then advances
			// training one iteration at a time.
			if(somLearnInteractive) {
				((SamplingSpaceSOM)samplingPrior).initOnly(learnedRawDataLoadFrom);
			} else {
				((SamplingSpaceSOM)samplingPrior).learn(learnedRawDataLoadFrom);
			}
		} else {
			if(samplingPriorType == SamplingPriorType.FLANN)
				samplingPrior = new SamplingPriorFLANN();
			else if(samplingPriorType == SamplingPriorType.LWR) {
				samplingPrior = new SamplingPriorLWR(kernelWidth, diagonalCovariance, regularization,
					resultsBufferSize, posePCADimensions);
			} else if(samplingPriorType == SamplingPriorType.MOR) {
				samplingPrior = new SamplingPriorMOR(posePCADimensions, clusters, regularization, 
					minEigenValue, iterations, regressors, exactSampling);
			} else if(samplingPriorType == SamplingPriorType.MORFactorized) {
				samplingPrior = new SamplingPriorMORFactorized(posePCADimensions, clusters, regularization, 
					minEigenValue, iterations, regressors);
			}
			samplingPrior.learn(learnedRawDataLoadFrom);
		}
		// Taken after every rebuild so FixedUpdate stops rebuilding until a parameter changes
		// again.
		lastSamplingPriorType = samplingPriorType;
		lastKernelWidth = kernelWidth;
		lastDiagonalCovariance = diagonalCovariance;
		lastRegularization = regularization;
		lastMinEigenValue = minEigenValue;
		lastResultsBufferSize = resultsBufferSize;
		lastPosePCADimensions = posePCADimensions;
		lastClusters = clusters;
		lastIterations = iterations;
		lastRegressors = regressors;
		lastExactSampling = exactSampling;
		lastSOMRows = somRows;
		lastSOMCols = somCols;
		lastSOMGridType = somGridType;
		lastSomKernelWidth = somKernelWidth;
		lastSomT1 = somT1;
		lastSomT2 = somT2;
	}
	
	public void FixedUpdate() {
		if(samplingPrior == null) return;
		if(kernelWidth != lastKernelWidth || 
			samplingPriorType != lastSamplingPriorType ||
			diagonalCovariance != lastDiagonalCovariance || 
			regularization != lastRegularization ||
			minEigenValue != lastMinEigenValue ||
			resultsBufferSize != lastResultsBufferSize ||
			posePCADimensions != lastPosePCADimensions ||
			clusters != lastClusters ||
			iterations != lastIterations ||
			regressors != lastRegressors ||
			exactSampling != lastExactSampling ||
			somRows != lastSOMRows ||
			somCols != lastSOMCols ||
			somGridType != lastSOMGridType ||
			somKernelWidth != lastSomKernelWidth ||
			somT1 != lastSomT1 ||
			somT2 != lastSomT2) {
			processRawLoadedData();
		}
		
		// GetType matches the exact class, so a subclass of these priors would not get its
		// diagnostics copied.
		if(samplingPrior.GetType() == typeof(SamplingPriorLWR)) {
			SamplingPriorLWR prior = (SamplingPriorLWR)samplingPrior;
			if(prior != null) {
				lwrLastQueryMinKernelWeightDisplay = prior.lastQueryMinKernelWeight();
				lwrLastQueryMaxKernelWeightDisplay = prior.lastQueryMaxKernelWeight();
			}
		}
		
		if(samplingPrior.GetType() == typeof(SamplingPriorMOR)) {
			SamplingPriorMOR prior = (SamplingPriorMOR)samplingPrior;
			if(prior != null) {
				morMostProbableCluster = prior.mostProbableCluster();
				morMaxLogLikelihood = prior.maxLogLikelihood();
				morClassProbability1 = prior.probabilityOfTopCluster(0);
				morClassProbability2 = prior.probabilityOfTopCluster(1);
				morClassProbability3 = prior.probabilityOfTopCluster(2);
			}
		}
		
	}
	
	/// <summary>
	/// True only when enabled and the prior is one of the three classes that
	/// sampleFromProductDistribution dispatches to.
	/// </summary>
	public bool canSampleFromProductDistribution() {
		
		if(!doSampleFromProductDistribution) {
			return false;
		}
		
		if(samplingPrior == null) {
			return false;
		}

		return samplingPrior.GetType() == typeof(SamplingPriorLWR)
			|| samplingPrior.GetType() == typeof(SamplingPriorMOR)
			|| samplingPrior.GetType() == typeof(SamplingPriorMORFactorized);
	}
	
	/// <summary>
	/// The prior must exist; if it is not one of the three handled classes, outSample is left
	/// unchanged, so callers check canSampleFromProductDistribution first.
	/// </summary>
	public void sampleFromProductDistribution (PinnedArray<float> mean,
		PinnedArray<float> std, PinnedArray<float> outSample) {
		if(samplingPrior.GetType() == typeof(SamplingPriorLWR)) {
			((SamplingPriorLWR) samplingPrior).sampleFromProductDistribution(mean, std, outSample);
		} else if(samplingPrior.GetType() == typeof(SamplingPriorMOR)) {
			((SamplingPriorMOR) samplingPrior).sampleFromProductDistribution(mean, std, outSample);
		} else if(samplingPrior.GetType() == typeof(SamplingPriorMORFactorized)) {
			((SamplingPriorMORFactorized) samplingPrior).sampleFromProductDistribution(mean, std, outSample);
		}
	}
	
	/// <summary>
	/// Without a factorized MOR prior the next segment equals the previous one; next must be at
	/// least as long as previous.
	/// </summary>
	public void estimateNextSegment(PinnedArray<float> previous, PinnedArray<float> next) {
		if(samplingPrior != null && samplingPrior.GetType() == typeof(SamplingPriorMORFactorized)) {
			((SamplingPriorMORFactorized) samplingPrior).estimateNextSegment(previous, next);
		} else {
			Array.Copy(previous.arr, next.arr, previous.arr.Length);
		}
	}
	
	public bool somSampling() {
		return samplingPriorType == SamplingPriorType.SOM;
	}
	public void somSample(float x, float y, PinnedArray<float> outSample) {
		// Builds the prior on demand; the cast that follows requires samplingPriorType to be SOM.
		if(samplingPrior == null) processRawLoadedData();
		
		((SamplingSpaceSOM) samplingPrior).sample(x, y, outSample);
	}
	public float somUMatrix(int row, int col) {
		return ((SamplingSpaceSOM) samplingPrior).uMatrix(row, col);
	}
	public void somInteractiveStep() {
		// Passed to the SOM to control how much of the node adjustment a single iteration applies.
		float shareOfTotalNodeAdjustment = 0.5f;         // percentage drawn from [0.0 ... 1.0]
		((SamplingSpaceSOM) samplingPrior).fullIteration(shareOfTotalNodeAdjustment);
	}
	
	/// <summary>
	/// Buffers kept between addMLGuesses calls and reallocated only when their required length
	/// changes.
	/// </summary>
	PinnedArray<float> query;
	PinnedArray<float> output;
	PinnedArray<float> outputFull;
	
	public void addMLGuesses() {
		if(samplingPrior == null || (!canSampleFromProductDistribution() && nMachineLearningGuesses == 0)) {
			return;
		}
		
		// query pre-processed sample space
		int outputSamples = somSampling() ? 2 : guessDim+1;
		
		if(query == null || query.arr.Length != featureDim)
			query = new PinnedArray<float>(featureDim);
		extractFeatures(query.arr, false);
		int outputLength = nMachineLearningGuesses * outputSamples;
		if(output == null || output.arr.Length != outputLength)
			output = new PinnedArray<float>(outputLength);
		
		// The query is issued even on the product-distribution path, where sampling is left to
		// sampleFromProductDistribution with the prior already conditioned on the current
		// features.
		samplingPrior.query(query);
		
		if(canSampleFromProductDistribution()) {
			return;
		}

		// The prior may return fewer samples than requested; only that many rows are passed to the
		// optimizer.
		int queryResultSamples = samplingPrior.sample(nMachineLearningGuesses, output);
		resultsInLastQueryDisplay = queryResultSamples;
		
		// Parse results and load into motion optimizer
		for(int i = 0; i < queryResultSamples; ++i) {
			int begin = i*outputSamples;
			if(somSampling()) {
				if(outputFull == null) outputFull = new PinnedArray<float>(guessDim);
				float x = output[i*2], y = output[i*2+1];
				if(x > 0.1f) x -= 0.001f;
				if(y > 0.1f) y -= 0.001f;
				// Each map coordinate is expanded into a full guessDim guess before evaluation.
				somSample(x, y, outputFull);
				Array.ConstrainedCopy(outputFull.arr, 0, motionOptimizer.tempSampleBuffer, 0, guessDim);
				motionOptimizer.addSampleToSimulateAndEvaluateSOM(x, y, motionOptimizer.tempSampleBuffer);
			} else {
				// begin+1 skips the fitness value stored at the start of each row.
				Array.ConstrainedCopy(output.arr, begin+1, motionOptimizer.tempSampleBuffer, 0, guessDim);
				motionOptimizer.addSampleToSimulateAndEvaluate(motionOptimizer.tempSampleBuffer);
			}
		}
	}
}

namespace MachineLearningWrapper {
  /// <summary>
  /// Factory helper for creating pairs.
  /// </summary>
  static class Tuple {
    /// <summary>
    /// Lets the two type arguments be inferred from the items passed in.
    /// </summary>
    public static Tuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2) {
      return new Tuple<T1, T2>(item1, item2);
    }
  }
}
