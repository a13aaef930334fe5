/*
 * Runs a balance demo in which spheres are thrown as ODE bodies at a character whose
 * MotionOptimizer keeps it balanced. An on-screen toggle sets how many samples and learned guesses
 * the optimizer uses. Update records key presses and adds frame time to the stats. The optimizer's
 * between-frames callback then fires the Return-key shots, spawns balls on a timer during ML
 * training and drains pending body removals. Alt+Space starts a loop that throws balls at random
 * intervals until a non-leg bone touches the ground, then clears the balls, restarts the optimizer
 * and begins again. Ball creation and removal switch to the all-threads ODE context, save state
 * and return to context 0.
 */
using RennoVex;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BalanceDemo : MonoBehaviour
{
    /// <summary>
    /// Its root object must carry the MotionOptimizer, and its position is the spot that spawned
    /// balls are placed around.
    /// </summary>
    public GameObject targetCharacter;
    MotionOptimizer optimizer;
    /// <summary>
    /// The most recently created ball, tested each optimizer frame for contact with the rig's
    /// bones.
    /// </summary>
    OdeBody lastBall = null;
    /// <summary>
    /// Countdown in optimizer frames until the next automatic ball during ML training; it only
    /// ticks while resultFitnessDisplay is above 0.0001.
    /// </summary>
    int frameCount = 0;
    /// <summary>
    /// Set in Update and cleared in the between-frames callback, so a Return shot is created
    /// between optimizer frames.
    /// </summary>
    bool returnPressed = false;
    int ballCount = 0;
    bool simulating = false;
    public bool rtMode = true;
    /// <summary>
    /// Extra optimizer samples on top of the learned guesses; OnGUI sets it to 0 or 50.
    /// </summary>
    int nOptimizerSamples = 0;
    /// <summary>
    /// Toggled by Space; when false the simulation loop still runs its ground check but spawns no
    /// balls.
    /// </summary>
    public bool spheres = true;

    /// <summary>
    /// Holds the ball count and run time of each try; Update and CreateSphere add to the last
    /// entry, and while the list is empty current is null and nothing is counted.
    /// </summary>
    class SimulationStats
    {
        public class Iteration
        {
            public int ballCount;
            public TimeSpan duration = TimeSpan.Zero;

            public Iteration(int ballCount, TimeSpan duration) { this.ballCount = ballCount; this.duration = duration; }
        }

        public List<Iteration> iterations = new List<Iteration>();

        /// <summary>
        /// Totals over all tries, used by ToString.
        /// </summary>
        int ballCount   { get { return iterations.Sum(i => i.ballCount); } }
        double duration { get { return iterations.Sum(i => i.duration.TotalSeconds); } }

        public Iteration current { get { return iterations.LastOrDefault(); } }

        public Iteration AddIteration() { return AddIteration(0, TimeSpan.Zero); }
        public Iteration AddIteration(int ballCount, TimeSpan duration) { var item = new Iteration(ballCount, duration); iterations.Add(item); return item; }

        public override String ToString() {
            var t = TimeSpan.FromSeconds(this.duration);
            var s = String.Format("Total: (Balls: {0}) Run time: {1}\n", this.ballCount, String.Format("{0:00}:{1:00}:{2:00}", t.TotalHours, t.Minutes, t.Seconds));
            if (iterations.Count > 0) {
                var item = iterations.Last();
                s += String.Format("Try #{0}: Balls: {1}, Run time: {2:f1}s", iterations.Count, item.ballCount, item.duration.TotalSeconds);
            }
            return s;
        }
    }

    SimulationStats stats = new SimulationStats();

    private void Start()
    {
        if (targetCharacter == null)
        {
            Debug.LogError("Target character not set for BalanceDemo");
        }

        // Registers the callback so the per-frame ball and cleanup logic runs between optimizer
        // frames.
        optimizer = targetCharacter.transform.root.GetComponent<MotionOptimizer>();
        optimizer.betweenFrames = onBetweenOptimizerFrames;
    }

    void onBetweenOptimizerFrames()
    {
        // Keeps nSamples equal to the extra samples plus one plus the learned guesses, writing
        // only on change: learned mode gives 0+1+3=4 and plain mode gives 50+1+0=51.
        if (rtMode && nOptimizerSamples + 1 + optimizer.nMachineLearningGuesses != optimizer.nSamples)
            optimizer.nSamples = nOptimizerSamples + 1 + optimizer.nMachineLearningGuesses;

        if (optimizer.resultFitnessDisplay > 0.0001)
        {
            frameCount--;
        }

        if (returnPressed)
        {
            returnPressed = false;
            // Shift throws a 0.8-radius ball from a random direction; otherwise a 0.3-radius ball
            // comes from the camera's side.
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                CreateRandomSphere(targetCharacter.transform.position);
            else
                CreateSphereFromCamera(targetCharacter.transform.position);
        }
        
        if (optimizer.isMLTraining)
        {
            if (frameCount < 0)
            {
                // From the second ball on, training data for the elapsed period is gathered before
                // the next ball.
                if (optimizer.isMLTraining && ballCount > 0)
                    optimizer.GatherTrainingData(true);
                // One second's worth of optimizer frames, e.g. a timeStep of 0.02 gives 50.
                frameCount = (int)(1f / optimizer.timeStep);
                CreateRandomSphere(targetCharacter.transform.position);
                ballCount++;
            }
        }

        if (lastBall != null && CollidesWithCharacter(lastBall))
        {
        }

        // Each pending body is destroyed in the all-threads context with the ODE state saved after
        // it, then the context goes back to 0.
        while (bodiesToDestroy.Count > 0)
        {
            var b = bodiesToDestroy[0];
            bodiesToDestroy.RemoveAt(0);
            UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
            DestroyImmediate(b.gameObject);
            UnityOde.saveOdeState();
            UnityOde.setCurrentOdeContext(0);
        }
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return))
        {
            returnPressed = true;
        }

        if (Input.GetKey(KeyCode.LeftAlt) && Input.GetKeyDown(KeyCode.Space))
        {
            StartCoroutine(RunSimulation());
        } else if (Input.GetKeyDown(KeyCode.Space))
        {
            spheres = !spheres;
        }

		if(Input.GetKeyDown(KeyCode.Tab)){
			// Waits for optimizer threads before the balls are removed.
			optimizer.waitForThreadsDone();
			UnityOde.setCurrentOdeContext(0);
			DestroyAllBalls();
			UnityOde.saveOdeState();
		}
		
        if (stats.current != null)
            stats.current.duration += TimeSpan.FromSeconds(Time.deltaTime);
    }

    IEnumerator RunSimulation()
    {
        // Only one simulation loop runs at a time.
        if (simulating) yield break;
        simulating = true;
        // Training runs alongside, for as long as simulating stays true.
        StartCoroutine(TrainModel());

        while (simulating)
        {
            
            float waitSeconds = UnityEngine.Random.Range(1.5f, 4.0f);
            yield return new WaitForSeconds(waitSeconds);

            while (optimizer.paused)
                yield return null;

            // Ball creation, and after a fall ball removal, touch the bodies the optimizer threads
            // step.
            optimizer.waitForThreadsDone();
            if (spheres)
                CreateRandomSphere(targetCharacter.transform.position);

            // Bodies of every bone that is not a leg-support part; any of these touching the
            // ground ends the try.
            var bodyIds = optimizer.rig.bones.Where(b => !b.isLegSupportPart()).Select(b => b.rb.BodyId);
            
            if (CollidesWithGround(bodyIds))
            {
                simulating = false;
            }
        }

        // Stops TrainModel and the ball watchers, clears the balls, restarts the optimizer and
        // starts a fresh loop, so tries repeat one after another.
        StopAllCoroutines();
        DestroyAllBalls();
        optimizer.Restart(1);
        StartCoroutine(RunSimulation());
    }

    IEnumerator TrainModel()
    {
        while (simulating && optimizer.isMLTraining)
        {
            // Gathers training data every 10 seconds, holding off while the optimizer is paused.
            yield return new WaitForSeconds(10.0f);

            while (optimizer.paused)
                yield return null;

            optimizer.GatherTrainingData(true);
        }
    }

    /// <summary>
    /// Spawns the ball 5 units out and 1 unit up from the character at a random yaw, moving 5
    /// units/s back along the same line toward it, with radius 0.8.
    /// </summary>
    void CreateRandomSphere(Vector3 target)
    {
        var angle = UnityEngine.Random.Range(0.0f, 360.0f);
        var r = Quaternion.AngleAxis(angle, Vector3.up);
        var initPos = targetCharacter.transform.position + r * new Vector3(5, 1, 0);
        var initVel = r * new Vector3(-5, 0, 0);
        float size = UnityEngine.Random.Range(0.8f, 0.8f); 
        CreateSphere(initPos, initVel, size);
    }

    void CreateSphereFromCamera(Vector3 target)
    {
        // Horizontal unit direction from the target to the camera: with the camera at (0,y,-10)
        // and the target at the origin, cp=(0,0,-1), the ball starts at (0,2,-3) and moves at
        // (0,0,5).
        Vector3 cp = Camera.main.transform.position - target; cp.y = 0.0f; cp.Normalize();
        Vector3 initPos = targetCharacter.transform.position + cp * 3 + Vector3.up * 2.0f;
        Vector3 initVel = 5.0f * -cp;
        float size = 0.3f;
        CreateSphere(initPos, initVel, size);
    }

    /// <summary>
    /// Fixed shot: 2 units along -x and 2 up from the character, moving +x at 5 units/s, radius
    /// 0.2.
    /// </summary>
    void CreateSphere()
    {
        var v = targetCharacter.transform.position;
        v.x -= 2;
        v.y += 2;
        CreateSphere(v, new Vector3(5, 0, 0), 0.2f);
    }

    /// <summary>
    /// Builds a GameObject tagged "Ball" with an OdeBody and a sphere geom of density 400, then
    /// sets its position and linear velocity in the all-threads context. It saves ODE state and
    /// returns to context 0; the tag is how DestroyAllBalls finds it.
    /// </summary>
    void CreateSphere(Vector3 position, Vector3 velocity, float radius)
    {
        if (stats.current != null)
            stats.current.ballCount++;

        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        var g = new GameObject();
        g.tag = "Ball";
        var ob = g.AddComponent<OdeBody>();
        var og = g.AddComponent<OdeGeomSphere>();
        og.radius = radius;
        og.SetDensity(400);
        ob.position = position;
        ob.updateTransfromFromPhysics();
        UnityOde.odeBodySetLinearVel(ob.BodyId, velocity.x, velocity.y, velocity.z);
        UnityOde.saveOdeState();
        lastBall = ob;

        // Yields every frame until the ball reference becomes null.
        StartCoroutine(CheckForDestroyBall(ob));


        UnityOde.setCurrentOdeContext(0);
    }

    bool CollidesWithGround(params int[] bodyIds)
    {
        return CollidesWithGround((IEnumerable<int>)bodyIds);
    }

    /// <summary>
    /// Body id 0 counts as ground; it returns true at the first current contact between ground and
    /// any listed body, e.g. a contact (0,17) with 17 in the list.
    /// </summary>
    bool CollidesWithGround(IEnumerable<int> bodyIds)
    {
        int contacts = UnityOde.odeGetContactCount();

        for (int i = 0; i < contacts; i++)
        {
            int body1; int body2; Vector3 pos; Vector3 normal; Vector3 vel;

            UnityOde.odeGetContactInfo(i, out body1, out body2, out pos, out normal, out vel);
            int groundId = 0;
            bool hasGround = body1 == groundId || body2 == groundId;
            bool hasOther = bodyIds.Any(b => b != groundId && (b == body1 || b == body2));
            bool collide = hasGround && hasOther;
            if (collide)
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when some current contact pairs the given body with any rig bone's body.
    /// </summary>
    bool CollidesWithCharacter(OdeBody body)
    {
        int contacts = UnityOde.odeGetContactCount();

        for (int i = 0; i < contacts; i++)
        {
            int body1; int body2; Vector3 pos; Vector3 normal; Vector3 vel;

            UnityOde.odeGetContactInfo(i, out body1, out body2, out pos, out normal, out vel);
            if (body1 == body.BodyId || body2 == body.BodyId)
            {

                foreach (var b in optimizer.rig.bones)
                {
                    if (body1 == b.rb.BodyId || body2 == b.rb.BodyId)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    IEnumerator CheckForDestroyBall(OdeBody ball)
    {
        while (true)
        {
            if (ball == null)
            {
                yield break;
            }
            yield return null;
        }
    }

    /// <summary>
    /// Removes every object tagged "Ball" inside the all-threads context, then saves state.
    /// </summary>
    void DestroyAllBalls()
    {
        UnityOde.setCurrentOdeContext(UnityOde.ALLTHREADS);
        var balls = GameObject.FindGameObjectsWithTag("Ball");
        foreach (var b in balls)
        {
            DestroyImmediate(b);
        }
        UnityOde.saveOdeState();
        UnityOde.setCurrentOdeContext(0);
    }

    List<OdeBody> bodiesToDestroy = new List<OdeBody>();
    bool useLearned = true;
    /// <summary>
    /// A failed parse leaves 0 in newValue before clamping, so text like "abc" with range 1..10
    /// yields 1.
    /// </summary>
    int labelAndIntBox(int prevValue, String label, int minValue, int maxValue)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label);
        String res = GUILayout.TextField(prevValue.ToString());
        int newValue = prevValue;
        Int32.TryParse(res, out newValue);
        newValue = Mathf.Clamp(newValue, minValue, maxValue);
        GUILayout.EndHorizontal();
        return newValue;
    }

    private void OnGUI()
    {
        if (!rtMode) return;

        GUILayout.BeginVertical();
        GUILayout.Label("Press enter to shoot a sphere.");
        GUILayout.Label("Use left and right arrows to rotate camera.");

        // Learned mode uses 3 ML guesses, no extra samples and a fitness multiplier of 5; plain
        // mode uses 50 samples with the balancing guess. The choice is reapplied on every GUI
        // pass.
        useLearned = GUILayout.Toggle(useLearned, "Real-time mode based on learned results");
        if (useLearned)
        {
            nOptimizerSamples = 0;
            optimizer.nMachineLearningGuesses = 3;
            optimizer.useBalancingGuess = false;
            optimizer.predictedSampleFitnessMultiplier = 5;
        }
        else
        {
            nOptimizerSamples = 50;
            optimizer.nMachineLearningGuesses = 0;
            optimizer.useBalancingGuess = true;
            optimizer.predictedSampleFitnessMultiplier = 1;
        }

        if (GUILayout.Button("Reset"))
        {
            optimizer.Restart(1);
        }

        GUILayout.EndVertical();
    }
}
