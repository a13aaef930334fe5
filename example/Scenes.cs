// The host's part: the objects of each scene, with the fields a Unity scene would set on them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class Scenes
{
    /// <summary>The character the example reports on.</summary>
    public static GameObject Character;

    static readonly Dictionary<string, Action<Queue<string>>> builders = new Dictionary<string, Action<Queue<string>>>
    {
        { "Props", Props },
        { "SplineTest", SplineTestScene },
        { "PoseSetFromAnimations", PoseSetFromAnimationsScene },
        { "BalanceDemo_s2015", BalanceDemo2015 },
        { "ControlledLocomotion", ControlledLocomotionScene },
        { "BalanceOnBall", BalanceOnBallScene },
        { "Juggle", JuggleScene },
        { "Twister", TwisterScene },
        { "BalanceDemo", BalanceDemoScene },
        { "BalanceDemoStatistics", BalanceDemoStatisticsScene },
        { "StairDismount", StairDismountScene },
        { "StairDismount2", StairDismount2Scene },
        { "StairDismount3", StairDismount3Scene },
        { "DimensionReductionEditor", DimensionReductionEditorScene },
        { "WalkingAnimationEditor", WalkingAnimationEditorScene },
        { "ControlSplineFromAnimation", ControlSplineFromAnimationScene },
        { "Goals", GoalsScene },
        { "LearnedGuesses", LearnedGuessesScene },
        { "ViewSavedDump", ViewSavedDumpScene },
        { "Locomotion", LocomotionScene },
        { "PoseAnimationEditor", PoseAnimationEditorScene },
        { "DataRuns", DataRunsScene },
    };

    public static IEnumerable<string> Names { get { return builders.Keys; } }

    /// <summary>Empties the scene and builds the named one; scene arguments are taken from args.</summary>
    public static bool Build(string name, Queue<string> args)
    {
        Action<Queue<string>> build;
        if (!builders.TryGetValue(name, out build)) return false;
        FrameLoop.Reset();
        Character = null;
        build(args);
        return true;
    }

    /// <summary>A data file of the repository (data/), found from the working directory or the program's.</summary>
    public static string Data(string file)
    {
        foreach (string start in new[] { System.IO.Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            for (System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(start); d != null; d = d.Parent)
            {
                string path = System.IO.Path.Combine(d.FullName, "data", file);
                if (System.IO.File.Exists(path)) return path;
            }
        }
        return System.IO.Path.Combine("data", file);
    }

    static GameObject MainCamera(Vector3 position, Vector3 lookAt)
    {
        GameObject cam = new GameObject("Main Camera");
        cam.AddComponent<Camera>();
        cam.transform.position = position;
        cam.transform.LookAt(lookAt);
        return cam;
    }

    /// <summary>The scripts that need nothing else: props, camera controls, the opacity control, the transition stub.</summary>
    static void Props(Queue<string> args)
    {
        Character = Placeholder.Character("Character", Vector3.zero);
        Character.AddComponent<CharacterOpacityControl>();
        Transform hips = Placeholder.Bone(Character, HumanBodyBones.Hips);

        GameObject cam = MainCamera(new Vector3(0, 1.4f, 4), new Vector3(0, 1.2f, 0));
        cam.AddComponent<EditorCameraControls>().target = hips;

        GameObject arena = new GameObject("Arena Camera");
        arena.transform.position = new Vector3(4, 1.5f, 0);
        arena.AddComponent<ArenaAnimatorCamera>().target = hips;

        GameObject simulation = new GameObject("SimulationCamera");
        simulation.transform.position = new Vector3(0, 1.5f, 5);
        simulation.AddComponent<BalanceDemoCamera>().target = hips;

        GameObject source = Placeholder.Character("Source", new Vector3(-2, 0, 0));
        GameObject destination = Placeholder.Character("Destination", new Vector3(2, 0, 0));
        GameObject poses = new GameObject("Pose Camera");
        poses.transform.position = new Vector3(0, 2, 6);
        poses.AddComponent<MultiPoseEditorCameraControls>().targets = new[] { source.transform, destination.transform };

        TransitionGenerator_runtime transition = new GameObject("TransitionGenerator").AddComponent<TransitionGenerator_runtime>();
        transition.srcCharacter = source;
        transition.dstCharacter = destination;
        transition.srcClip = Placeholder.Clip("Source clip", 1);
        transition.dstClip = Placeholder.Clip("Destination clip", 1);

        new GameObject("Rotator").AddComponent<Rotate>();
        GameObject test = new GameObject("Test");
        new GameObject("Child 1").transform.parent = test.transform;
        new GameObject("Child 2").transform.parent = test.transform;
        test.AddComponent<Test>();
        new GameObject("Instructions").AddComponent<ZombieInstructionScript>();
    }

    /// <summary>The spline test with its keys (value, time) as a scene sets them.</summary>
    static void SplineTestScene(Queue<string> args)
    {
        SplineTest test = new GameObject("Spline").AddComponent<SplineTest>();
        test.t = 0;
        test.linearMix = 0;
        test.step = 10;
        test.valuesAndTimes = new[] { new Vector2(0, 0), new Vector2(0, 80), new Vector2(200, 100), new Vector2(100, 200), new Vector2(300, 300), new Vector2(0, 500) };
    }

    /// <summary>A character sampling two blank clips into a pose set, written to poseset.txt.</summary>
    static void PoseSetFromAnimationsScene(Queue<string> args)
    {
        Character = Placeholder.Character("Character", Vector3.zero);
        PoseSetFromAnimations sampler = Character.AddComponent<PoseSetFromAnimations>();
        sampler.clips = new[] { Placeholder.Clip("Walk", 1), Placeholder.Clip("Run", 0.5f) };
        sampler.outputFileName = "poseset.txt";
        MainCamera(new Vector3(0, 1.4f, 4), new Vector3(0, 1.2f, 0));
    }

    /// <summary>The 2015 interactive balance demo: MotionOptimizer3 with its balance, damage and reach goals. Arguments: [seconds] [state file to start from].</summary>
    static void BalanceDemo2015(Queue<string> args)
    {
        MotionOptimizer3 optimizer = Optimizer3Character(Vector3.zero);
        if (args.Count > 1) optimizer.stateFileName = args.ToArray()[1];
        Character.AddComponent<MG_BalanceInPose_s2015>().poseFile = Data("standing_pose.txt");
        Character.AddComponent<MG_AvoidDamage_s2015>().headVelThresh = 1;
        Character.AddComponent<MG_Reach_s2015>();
        Character.AddComponent<BalanceDemoHeadfix>();

        GameObject arrow = new GameObject("arrow");
        BalanceDemo_s2015 demo = new GameObject("BalanceDemo").AddComponent<BalanceDemo_s2015>();
        demo.targetCharacter = Placeholder.Bone(Character, HumanBodyBones.Hips).gameObject;
        demo.arrow = arrow;

        GameObject simulationCamera = new GameObject("SimulationCamera");
        simulationCamera.transform.position = new Vector3(0, 1.5f, 5);
        simulationCamera.AddComponent<BalanceDemoCamera>().target = Placeholder.Bone(Character, HumanBodyBones.Hips);
        new GameObject("AvoidSphere");
        MainCamera(new Vector3(0, 1.35f, 4), new Vector3(0, 1.35f, 0));
    }

    /// <summary>The character at that position with MotionOptimizer3 as the 2015 scenes set it: velocity control, a one-second horizon.</summary>
    static MotionOptimizer3 Optimizer3Character(Vector3 position)
    {
        Character = Placeholder.Character("Character", position);
        MotionOptimizer3 optimizer = Character.AddComponent<MotionOptimizer3>();
        optimizer.controlType = MotionOptimizer3.ControlTypes.Velocity;
        optimizer.planningHorizonSeconds = 1;
        return optimizer;
    }

    /// <summary>A ball of that diameter for the physics world (AddOdeGeom), tagged "Ball" so that the example reports it.</summary>
    static GameObject Ball(Vector3 position, float diameter, float density)
    {
        GameObject ball = new GameObject("Ball");
        ball.tag = "Ball";
        ball.transform.position = position;
        ball.transform.localScale = Vector3.one * diameter;
        ball.AddComponent<AddOdeGeom>().density = density;
        return ball;
    }

    /// <summary>Steered locomotion: the arrow keys or WASD set the wanted velocity and heading, Fire1 is turbo.</summary>
    static void ControlledLocomotionScene(Queue<string> args)
    {
        Optimizer3Character(Vector3.zero);
        Character.AddComponent<MG_BalanceInPose_s2015>().poseFile = Data("standing_pose.txt");
        Character.AddComponent<MG_ControlledLocomotion_s2015>();
        MainCamera(new Vector3(0, 1.35f, 4), new Vector3(0, 1.35f, 0));
    }

    /// <summary>The character standing on a ball of one metre.</summary>
    static void BalanceOnBallScene(Queue<string> args)
    {
        GameObject ball = Ball(new Vector3(0, 0.5f, 0), 1, 400);
        Optimizer3Character(new Vector3(0, 1, 0));
        Character.AddComponent<MG_BalanceOnBall_s2015>().ball = ball;
        MainCamera(new Vector3(0, 1.8f, 5), new Vector3(0, 1.5f, 0));
    }

    /// <summary>Heading a light ball dropped from above the head.</summary>
    static void JuggleScene(Queue<string> args)
    {
        GameObject ball = Ball(new Vector3(0, 2.3f, 0), 0.3f, 50);
        Optimizer3Character(Vector3.zero);
        Character.AddComponent<MG_BalanceInPose_s2015>().poseFile = Data("standing_pose.txt");
        Character.AddComponent<MG_Juggle_s2015>().ball = ball;
        MainCamera(new Vector3(0, 1.6f, 4), new Vector3(0, 1.6f, 0));
    }

    /// <summary>Twister: keys 1-4 with the pointer on the floor set the target of the left foot, right foot, left hand, right hand.</summary>
    static void TwisterScene(Queue<string> args)
    {
        Optimizer3Character(Vector3.zero);
        MG_Twister_s2015 twister = Character.AddComponent<MG_Twister_s2015>();
        twister.headTargetY = 1.72f;
        twister.hipAngVelSd = 1;
        MainCamera(new Vector3(0, 2.5f, 4), new Vector3(0, 0.5f, 0));
    }

    /// <summary>
    /// The character with MotionOptimizer (not paused) and the goals of the older balance demos;
    /// with a goal type, that goal is attached too and the goals' fitnesses multiply.
    /// </summary>
    static MotionOptimizer BalanceDemoCharacter(Type goal = null)
    {
        Character = Placeholder.Character("Character", Vector3.zero);
        // Inactive while its fields are set, as a scene is loaded: Awake comes after them.
        Character.SetActive(false);
        MotionOptimizer optimizer = Character.AddComponent<MotionOptimizer>();
        optimizer.paused = false;
        optimizer.physicsPaused = false;
        Character.AddComponent<FeatureExtractor>();
        Character.AddComponent<MotionGoalBalanceInPose>().poseFile = Data("standing_pose.txt");
        Character.AddComponent<MotionGoalBalance2>().poseFile = Data("standing_pose.txt");
        Character.AddComponent<MotionGoalMinFMax>().categoryWeights = new float[] { 1, 1, 1, 1 };
        Character.AddComponent<MotionGoalSmoothness>();
        Character.AddComponent<MotionGoalAvoidDamage>();
        if (goal == null) Character.AddComponent<MotionGoalCombinerBalanceDemo4>();
        else Character.AddComponent(goal);
        if (goal == typeof(MotionGoalBalance)) Character.AddComponent<MotionGoalCombinerBalanceDemo>();
        Character.SetActive(true);
        GameObject cam = MainCamera(new Vector3(0, 1.35f, 4), new Vector3(0, 1.35f, 0));
        cam.AddComponent<BalanceDemoCamera>().target = Placeholder.Bone(Character, HumanBodyBones.Hips);
        return optimizer;
    }

    /// <summary>The ball-throw balance demo.</summary>
    static void BalanceDemoScene(Queue<string> args)
    {
        BalanceDemoCharacter();
        new GameObject("BalanceDemo").AddComponent<BalanceDemo>().targetCharacter = Character;
    }

    /// <summary>The balance benchmark, with iterations short enough for a run of a minute or two.</summary>
    static void BalanceDemoStatisticsScene(Queue<string> args)
    {
        BalanceDemoCharacter();
        BalanceDemoStatistics statistics = new GameObject("BalanceDemoStatistics").AddComponent<BalanceDemoStatistics>();
        statistics.targetCharacter = Character;
        statistics.numIterations = 2;
        statistics.iterationDuration = 40;
        statistics.earlyExitFrame = 35;
    }

    /// <summary>"Wrestler" with MotionOptimizer, the get-up balance goal and the effort goals, feet at position.</summary>
    static void Wrestler(Vector3 position)
    {
        Character = Placeholder.Character("Wrestler", position);
        Character.SetActive(false);
        MotionOptimizer optimizer = Character.AddComponent<MotionOptimizer>();
        optimizer.paused = false;
        optimizer.physicsPaused = false;
        Character.AddComponent<FeatureExtractor>();
        Character.AddComponent<MotionGoalBalanceInPose2>().poseFile = Data("standing_pose.txt");
        Character.AddComponent<MotionGoalMinFMax>().categoryWeights = new float[] { 1, 1, 1, 1 };
        // MotionGoalMinTorque sets no fitness of its own (only outputs for the sampler): without a
        // bias it would zero the goals' product.
        Character.AddComponent<MotionGoalMinTorque>().fitnessBias = 1;
        Character.SetActive(true);
        MainCamera(position + new Vector3(3.5f, 1, -2.5f), position + new Vector3(0, 0.2f, -1));
    }

    static void Box(Vector3 position, Vector3 size)
    {
        GameObject box = new GameObject("SceneBox");
        box.transform.position = position;
        box.transform.localScale = size;
        box.AddComponent<SceneBox>();
    }

    /// <summary>The Wrestler on a landing 1.2 m high with three steps of 0.3 m down toward -z.</summary>
    static void Stairs()
    {
        Box(new Vector3(0, 0.6f, 0), new Vector3(2, 1.2f, 2));
        for (int i = 1; i <= 3; i++)
        {
            float height = 1.2f - 0.3f * i;
            Box(new Vector3(0, height / 2, -0.8f - 0.4f * i), new Vector3(2, height, 0.4f));
        }
        Wrestler(new Vector3(0, 1.2f, 0));
    }

    /// <summary>Space pushes the chest down the stairs.</summary>
    static void StairDismountScene(Queue<string> args)
    {
        Stairs();
        new GameObject("StairDismount").AddComponent<StairDismount>();
    }

    /// <summary>A left drag on a bone pulls it, a right click pushes it along the view ray.</summary>
    static void StairDismount2Scene(Queue<string> args)
    {
        Stairs();
        new GameObject("StairDismount2").AddComponent<StairDismount2>();
    }

    /// <summary>Uneven ground; the arrow aims a push, the right or middle button sets off an explosion.</summary>
    static void StairDismount3Scene(Queue<string> args)
    {
        Wrestler(new Vector3(0, 0.3f, 0));
        new GameObject("arrow");
        StairDismount3 dismount = new GameObject("StairDismount3").AddComponent<StairDismount3>();
        dismount.unevenTerrain = true;
        // Blank placeholders for the explosion effect and the label font.
        dismount.explosionTemplate = new GameObject("Explosion");
        dismount.fontTemplate = new Font();
    }

    /// <summary>The pose-space editor: the physics character, a posing one beside it, and the pose set of data/.</summary>
    static void DimensionReductionEditorScene(Queue<string> args)
    {
        MotionOptimizer optimizer = BalanceDemoCharacter();
        // The editor starts the optimizer when Simulate is switched on.
        optimizer.paused = true;
        GameObject posing = Placeholder.Character("Poser", new Vector3(1.5f, 0, 0));
        RennoVex.Poser poser = posing.AddComponent<RennoVex.Poser>();
        poser.targetCharacter = posing.transform;
        DimensionReductionEditor editor = new GameObject("DimensionReductionEditor").AddComponent<DimensionReductionEditor>();
        editor.optimizer = optimizer;
        editor.poser = poser;
        editor.targetCharacter = Character.transform;
        editor.standaloneSetupName = Data("dimred_full.txt");
    }

    /// <summary>The walk-cycle editor: the physics character with BackgroundMotionOptimizer, a posing one beside it.</summary>
    static void WalkingAnimationEditorScene(Queue<string> args)
    {
        Character = Placeholder.Character("Character", Vector3.zero);
        Character.SetActive(false);
        BackgroundMotionOptimizer optimizer = Character.AddComponent<BackgroundMotionOptimizer>();
        // The gait length, from which the editor sets the loop's time bounds.
        optimizer.minTimeS = 0.8f;
        // The goal poses of the two keyframes the editor sets in half-loop mode.
        Character.AddComponent<MotionGoalPoseNew>().mode = PoseTargetMode.MirroredEnd;
        Character.AddComponent<MotionGoalPoseNew>().mode = PoseTargetMode.MidPassingPosition;
        Character.AddComponent<MotionGoalGaitMatch>();
        Character.AddComponent<MotionGoalDistanceMoved>();
        MotionGoalStayStraight straight = Character.AddComponent<MotionGoalStayStraight>();
        straight.bone = Placeholder.Bone(Character, HumanBodyBones.Chest);
        straight.relativeToBone = Placeholder.Bone(Character, HumanBodyBones.Hips);
        Character.AddComponent<MotionGoalMinTorque>();
        Character.AddComponent<MotionGoalMinFMax>().categoryWeights = new float[] { 1, 1, 1, 1 };
        Character.AddComponent<MotionGoalStableVelocity>();
        // Only the pose goals' fitness enters the product; the others give the sampler outputs and
        // targets (and MotionGoalMinFMax starts switched off).
        foreach (MotionGoal goal in Character.GetComponents<MotionGoal>())
            if (!(goal is MotionGoalPoseNew)) goal.fitnessBias = 1;
        Character.SetActive(true);
        GameObject posing = Placeholder.Character("Poser", new Vector3(0, 0, 2));
        posing.AddComponent<RennoVex.Poser>().targetCharacter = posing.transform;
        optimizer.playbackCamera = MainCamera(new Vector3(1, 1.2f, 5), new Vector3(1, 0.9f, 0)).GetComponent<Camera>();
        GameObject front = new GameObject("Front Camera");
        front.transform.position = new Vector3(5, 1.2f, 0);
        front.transform.LookAt(new Vector3(0, 0.9f, 0));
        optimizer.playbackFrontCamera = front.AddComponent<Camera>();
        optimizer.playbackCamera.gameObject.AddComponent<EditorCameraControls>();
        front.AddComponent<EditorCameraControls>();
        optimizer.playbackStopper = new GameObject("Playback stopper").transform;
        optimizer.playbackStopper.position = new Vector3(20, 0, 0);
        WalkingAnimationEditor editor = new GameObject("WalkingAnimationEditor").AddComponent<WalkingAnimationEditor>();
        editor.optimizer = optimizer;
        editor.targetCharacter = posing.transform;
        editor.styleSliderArea = new GUIStyle();
        editor.styleMenuArea = new GUIStyle();
        editor.styleSliderLabel = new GUIStyle();
        editor.styleSliderMinLabel = new GUIStyle();
        editor.styleSliderMaxLabel = new GUIStyle();
        editor.styleSliderCheckbox = new GUIStyle();
        editor.warningStyle = new GUIStyle();
        editor.whiteTexture = new Texture2D(1, 1, TextureFormat.RGB24, false);
    }

    /// <summary>
    /// The character re-creating a blank clip of 2 s on ReferenceMotionOptimizer; "frames" after
    /// the seconds picks the frame-by-frame mode.
    /// </summary>
    static void ControlSplineFromAnimationScene(Queue<string> args)
    {
        ControlSplineFromAnimationCharacter(args.Count > 1 && args.ToArray()[1] == "frames");
    }

    static ControlSplineFromAnimation ControlSplineFromAnimationCharacter(bool frameByFrame)
    {
        Character = Placeholder.Character("Character", Vector3.zero);
        Character.SetActive(false);
        ReferenceMotionOptimizer optimizer = Character.AddComponent<ReferenceMotionOptimizer>();
        optimizer.nSamples = 16;
        optimizer.maxTimeS = 1;
        Character.AddComponent<MotionGoalReferenceAnimation>();
        Character.AddComponent<ResultsGUI>();
        ControlSplineFromAnimation controller = Character.AddComponent<ControlSplineFromAnimation>();
        controller.clip = Placeholder.Clip("Reference", 2);
        controller.saveToFile = true;
        controller.maxIterations = 5;
        controller.singleTrajectory = !frameByFrame;
        Character.SetActive(true);
        MainCamera(new Vector3(0, 1.2f, 4), new Vector3(0, 0.9f, 0)).AddComponent<ReferenceAnimationCamera>().target = Placeholder.Bone(Character, HumanBodyBones.Hips);
        return controller;
    }

    /// <summary>"Goals &lt;goal class&gt; [seconds]": the BalanceDemo character with that goal attached.</summary>
    static void GoalsScene(Queue<string> args)
    {
        Type goal = typeof(MotionGoal).Assembly.GetType(args.Count > 0 ? args.Dequeue() : "");
        if (goal == null || !goal.IsSubclassOf(typeof(MotionGoal))) throw new ArgumentException("Goals needs the class name of a goal");
        BalanceDemoCharacter(goal);
        MotionGoalTargetPos targetPos = Character.GetComponent<MotionGoalTargetPos>();
        if (targetPos != null)
        {
            targetPos.target = new GameObject("Target").transform;
            targetPos.target.position = new Vector3(0.35f, 1.2f, -0.3f);
        }
        MotionGoalSidewaysTurn sideways = Character.GetComponent<MotionGoalSidewaysTurn>();
        if (sideways != null) sideways.boneId = 2;
    }

    /// <summary>
    /// ControlSplineFromAnimation's scene, frame by frame, with LearnedGuesses learning into and
    /// guessing from "Database"; the prior type (FLANN, LWR, MOR, MORFactorized, SOM) may follow
    /// the seconds.
    /// </summary>
    static void LearnedGuessesScene(Queue<string> args)
    {
        ControlSplineFromAnimationCharacter(true);
        Character.SetActive(false);
        LearnedGuesses guesses = LearnedGuessesOn(args);
        guesses.isLearning = true;
        guesses.saveToFileEveryNth = 10;
        Character.SetActive(true);
    }

    /// <summary>LearnedGuesses guessing from "Database" with the prior named after the seconds, or the given one.</summary>
    static LearnedGuesses LearnedGuessesOn(Queue<string> args, LearnedGuesses.SamplingPriorType prior = LearnedGuesses.SamplingPriorType.LWR)
    {
        LearnedGuesses guesses = Character.AddComponent<LearnedGuesses>();
        guesses.loadFromDatabaseNames.Add("Database");
        // The guesses are drawn from the prior itself, as for FLANN and SOM, not from its product with the sampler's.
        guesses.doSampleFromProductDistribution = false;
        guesses.samplingPriorType = args.Count > 1 ? (LearnedGuesses.SamplingPriorType)Enum.Parse(typeof(LearnedGuesses.SamplingPriorType), args.ToArray()[1]) : prior;
        return guesses;
    }

    /// <summary>
    /// The dumps and "Database" that LearnedGuesses writes, browsed with the slider; SOM unless
    /// another prior follows the seconds.
    /// </summary>
    static void ViewSavedDumpScene(Queue<string> args)
    {
        Character = Placeholder.Character("Character", Vector3.zero);
        Character.SetActive(false);
        ReferenceMotionOptimizer optimizer = Character.AddComponent<ReferenceMotionOptimizer>();
        optimizer.nSamples = 16;
        optimizer.maxTimeS = 1;
        LearnedGuessesOn(args, LearnedGuesses.SamplingPriorType.SOM);
        Character.AddComponent<SOMVisualizer>();
        Character.AddComponent<ViewSavedDump>();
        Character.SetActive(true);
        MainCamera(new Vector3(0, 1.2f, 4), new Vector3(0, 0.9f, 0));
    }

    /// <summary>Steering the walking direction with MotionGoalLocomotion, PoseProbability keeping the poses of two blank clips.</summary>
    static void LocomotionScene(Queue<string> args)
    {
        ControlSplineFromAnimationCharacter(true);
        Character.SetActive(false);
        Character.AddComponent<MotionGoalLocomotion>().changeDirectionInteractively = true;
        Character.AddComponent<PoseProbability>().clips = new List<AnimationClip> { Placeholder.Clip("Walk", 1), Placeholder.Clip("Run", 1) };
        Character.SetActive(true);
    }

    /// <summary>
    /// The pose-to-pose editor: the character with PoseMotionOptimizer, its pose goal at the end of
    /// the motion and the results graph, and the two posing characters (blank clips).
    /// </summary>
    static PoseAnimationEditor PoseEditorCharacter()
    {
        Character = Placeholder.Character("Character", Vector3.zero);
        Character.SetActive(false);
        PoseMotionOptimizer optimizer = Character.AddComponent<PoseMotionOptimizer>();
        optimizer.paused = false;
        optimizer.nSamples = 6;
        optimizer.maxTimeS = 1.5f;
        optimizer.nProcessorsNotAllocated = 0;
        optimizer.maxRoundCount = 3;
        optimizer.runsLeft = 2;
        optimizer.resultsFile = "results.txt";
        MotionGoalGenericPose poseGoal = Character.AddComponent<MotionGoalGenericPose>();
        poseGoal.targetRelativeTime = 1;
        Character.AddComponent<MotionGoalCombinerEndPoseSelected>().poseGoal = poseGoal;
        optimizer.resultsGui = Character.AddComponent<PhysicalInterpolationResultsGUI>();
        PoseAnimationEditor editor = Character.AddComponent<PoseAnimationEditor>();
        editor.optimizer = optimizer;
        editor.startingPosing = Posing("Starting pose", new Vector3(-1.5f, 0, 0));
        editor.endingPosing = Posing("Ending pose", new Vector3(1.5f, 0, 0));
        Character.SetActive(true);
        MainCamera(new Vector3(0, 1.5f, 6), new Vector3(0, 0.9f, 0)).AddComponent<MultiPoseEditorCameraControls>().targets =
            new[] { editor.startingPosing.transform, Character.transform, editor.endingPosing.transform };
        return editor;
    }

    /// <summary>A posing character with its clip (blank) at a normalized time, and the rig its speed is sampled on.</summary>
    static PosingFromAnimation Posing(string name, Vector3 position)
    {
        GameObject posing = Placeholder.Character(name, position);
        posing.AddComponent<RennoVex.Poser>();
        posing.AddComponent<CharacterOpacityControl>();
        GameObject speed = Placeholder.Character(name + " speed", position);
        speed.AddComponent<CharacterOpacityControl>();
        PosingFromAnimation posingFromAnimation = posing.AddComponent<PosingFromAnimation>();
        posingFromAnimation.clip = Placeholder.Clip(name, 1);
        posingFromAnimation.normalizedTime = 0.25f;
        posingFromAnimation.speedPosingRig = speed.transform;
        return posingFromAnimation;
    }

    /// <summary>"PoseAnimationEditor [seconds] [round file]": two runs of a round, by default standing to crouched.</summary>
    static void PoseAnimationEditorScene(Queue<string> args)
    {
        PoseAnimationEditor editor = PoseEditorCharacter();
        editor.simulationRoundFilename = args.Count > 1 ? args.ToArray()[1] : Data("round_stand_to_crouch.txt");
        editor.optimizer.simulationContext = System.IO.Path.GetFileName(editor.simulationRoundFilename);
    }

    /// <summary>
    /// DataRuns with two collection runs over the two rounds of data/ (copied into the working
    /// directory, where rounds are looked for), each sweeping a field of the pose goal.
    /// </summary>
    static void DataRunsScene(Queue<string> args)
    {
        string[] rounds = { "round_stand_to_crouch.txt", "round_stand_to_arm_raised.txt" };
        foreach (string round in rounds)
            if (!System.IO.File.Exists(round)) System.IO.File.Copy(Data(round), round);
        PoseAnimationEditor editor = PoseEditorCharacter();
        Character.SetActive(false);
        Character.AddComponent<DataRuns>();
        foreach (string field in new[] { "jointLocStd", "rootLocStd" })
        {
            DataCollectionRun run = Character.AddComponent<DataCollectionRun>();
            run.simulationRoundFilenames = rounds;
            run.numRuns = 2;
            run.modifiedMotionGoalClass = "MotionGoalGenericPose";
            run.modifiedMotionGoalField = field;
            run.motionGoalPropertyLowerLimit = 0.1f;
            run.motionGoalPropertyUpperLimit = 0.3f;
            run.motionGoalPropertySteps = 2;
        }
        Character.SetActive(true);
    }
}
