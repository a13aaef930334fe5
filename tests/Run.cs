// Test helper: builds a scene of the example and runs the frame loop on it, as the example does.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class Run
{
    public static void Scene(string name, params string[] args)
    {
        Assert(Scenes.Build(name, new Queue<string>(args)), "unknown scene " + name);
    }

    /// <summary>Runs the frame loop for that many simulated seconds with the given input commands.</summary>
    public static void For(float seconds, string commands = "")
    {
        FrameLoop.Run(seconds, new StringReader(commands));
    }

    /// <summary>
    /// Runs the frame loop a simulated second at a time until done, for at most that many seconds:
    /// for the scenes whose optimizer works on worker threads while the frames go on.
    /// </summary>
    public static void Until(System.Func<bool> done, float maxSeconds)
    {
        for (int i = 0; i < maxSeconds && !done(); i++) For(1);
    }

    /// <summary>Runs body in a fresh working directory, where the scenes write their files.</summary>
    public static void InTempDirectory(System.Action body)
    {
        string old = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        try { body(); }
        finally { Directory.SetCurrentDirectory(old); }
    }

    /// <summary>What the scripts log while body runs.</summary>
    public static string Logged(System.Action body)
    {
        TextWriter console = System.Console.Out;
        StringWriter log = new StringWriter();
        System.Console.SetOut(log);
        try { body(); }
        finally { System.Console.SetOut(console); }
        return log.ToString();
    }

    /// <summary>A result frame of the rig's bodies as they are in the current physics context.</summary>
    public static MotionGoal.ResultFrame Frame(RennoVex.Rig rig)
    {
        MotionGoal.ResultFrame frame = new MotionGoal.ResultFrame(rig.bones.Count, rig.GetRigNumFreedoms());
        frame.readGlobalState(rig);
        for (int i = 0; i < rig.bones.Count; i++) frame.readFrom(rig.bones[i], i, true);
        return frame;
    }

    public static Vector3 Bone(HumanBodyBones bone)
    {
        return Scenes.Character.GetComponent<Animator>().GetBoneTransform(bone).position;
    }

    static void Assert(bool condition, string message)
    {
        if (!condition) throw new System.InvalidOperationException(message);
    }
}
