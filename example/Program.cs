// The host's part: what the Unity player would do. Builds the named scene, runs the frame loop
// for the given simulated seconds with input commands from standard input, and prints, once per
// simulated second, where the character, the main camera and the balls are.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        Queue<string> rest = new Queue<string>(args.Skip(1));
        if (args.Length == 0 || !Scenes.Build(args[0], rest))
        {
            Console.WriteLine("Scenes: " + string.Join(", ", Scenes.Names));
            return 1;
        }
        float seconds = rest.Count > 0 ? float.Parse(rest.Dequeue(), CultureInfo.InvariantCulture) : 10f;
        TextReader input = Console.IsInputRedirected ? Console.In : TextReader.Null;
        int printed = 0;
        FrameLoop.FrameEnded += () =>
        {
            int second = (int)Math.Floor(Time.time + 1e-4f);
            if (second > printed)
            {
                printed = second;
                Console.WriteLine(Report());
            }
        };
        FrameLoop.Run(seconds, input);
        FrameLoop.Quit();
        // The player's process ends here, and with it the optimizers' worker threads.
        Environment.Exit(0);
        return 0;
    }

    static string Report()
    {
        string line = "t=" + Time.time.ToString("0.##", CultureInfo.InvariantCulture);
        Animator animator = Scenes.Character == null ? null : Scenes.Character.GetComponent<Animator>();
        if (animator != null)
        {
            line += " Hips=" + Format(animator.GetBoneTransform(HumanBodyBones.Hips).position);
            line += " Head=" + Format(animator.GetBoneTransform(HumanBodyBones.Head).position);
        }
        if (Camera.main != null) line += " Main Camera=" + Format(Camera.main.transform.position);
        foreach (GameObject ball in GameObject.FindGameObjectsWithTag("Ball"))
            line += " Ball=" + Format(ball.transform.position);
        // The Goals scene's MotionGoalTargetPos: its target and the bone it pulls there.
        MotionGoalTargetPos targetPos = Scenes.Character == null ? null : Scenes.Character.GetComponent<MotionGoalTargetPos>();
        if (targetPos != null && animator != null)
            line += " " + targetPos.targetBone + "=" + Format(animator.GetBoneTransform(targetPos.targetBone).position) + " Target=" + Format(targetPos.target.position);
        return line;
    }

    static string Format(Vector3 v)
    {
        return string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);
    }
}
