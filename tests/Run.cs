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

    public static Vector3 Bone(HumanBodyBones bone)
    {
        return Scenes.Character.GetComponent<Animator>().GetBoneTransform(bone).position;
    }

    static void Assert(bool condition, string message)
    {
        if (!condition) throw new System.InvalidOperationException(message);
    }
}
