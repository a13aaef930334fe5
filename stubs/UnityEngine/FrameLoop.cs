// The engine's own part of the stand-in: the frame loop that sends the scripts their messages and
// advances simulated time, as the Unity player does, and the input device that drives it.
// One frame is one fixed step of Time.fixedDeltaTime. Per frame: FixedUpdate, Update, coroutines,
// animators, LateUpdate, OnRenderObject, OnGUI; Start before a script's first FixedUpdate or Update.
// Input commands, one a line: "[<seconds>] <command>", applied at the first frame at or after that
// simulated time (with no time, at the next frame):
//   key K [K ...]   the keys go down together for one frame and up the next
//   hold K          keep a key down          release K   let it go
//   mouse X Y       move the pointer to pixel X, Y (origin bottom-left)
//   click TEXT      the next GUI button, toggle or toolbar entry drawn with that text is clicked
//   slider N V      the N-th slider drawn in a frame takes value V
//   type N TEXT     the N-th text field drawn in a frame takes TEXT
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class FrameLoop
    {
        struct Command
        {
            public float time;
            public string text;
        }

        static readonly List<Command> pending = new List<Command>();
        static readonly HashSet<KeyCode> releaseNextFrame = new HashSet<KeyCode>();
        static bool quitSent = true;

        /// <summary>Called after each frame, with simulated time already advanced.</summary>
        public static event Action FrameEnded;

        /// <summary>Reads input commands; their times are simulated seconds since the scene began.</summary>
        public static void LoadCommands(TextReader commands)
        {
            if (commands == null) return;
            string line;
            while ((line = commands.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                float time = float.NegativeInfinity;
                int space = line.IndexOf(' ');
                float t;
                if (space > 0 && float.TryParse(line.Substring(0, space), NumberStyles.Float, CultureInfo.InvariantCulture, out t))
                {
                    time = t;
                    line = line.Substring(space + 1).Trim();
                }
                pending.Add(new Command { time = time, text = line });
            }
            // Stable: commands of the same time keep their order.
            Command[] sorted = pending.OrderBy(c => c.time).ToArray();
            pending.Clear();
            pending.AddRange(sorted);
        }

        /// <summary>Runs the frame loop for that many simulated seconds, reading commands first.</summary>
        public static void Run(float seconds, TextReader commands)
        {
            LoadCommands(commands);
            float end = Time.time + seconds;
            while (Time.time < end - 1e-5f) Step();
        }

        /// <summary>One frame.</summary>
        public static void Step()
        {
            quitSent = false;
            BeginInput();
            StartPending();
            Send("FixedUpdate");
            StartPending();
            Send("Update");
            foreach (MonoBehaviour mb in Behaviours(false))
                foreach (Coroutine c in mb.coroutines.ToArray())
                {
                    if (c.startedFrame != Time.frameCount) StepCoroutine(c);
                    if (c.done) mb.coroutines.Remove(c);
                }
            foreach (Animator animator in Object.FindObjectsOfType<Animator>())
                if (animator.enabled) animator.Update(Time.deltaTime);
            Send("LateUpdate");
            Camera.s_Current = Camera.main;
            Send("OnRenderObject");
            Camera.s_Current = null;
            GUI.BeginFrame();
            Send("OnGUI");
            Scene.FlushDestroyed();
            Time.time += Time.fixedDeltaTime;
            Time.frameCount++;
            if (FrameEnded != null) FrameEnded();
        }

        /// <summary>OnApplicationQuit to every active script, once, as when the player stops.</summary>
        public static void Quit()
        {
            if (quitSent) return;
            quitSent = true;
            Send("OnApplicationQuit");
        }

        /// <summary>Ends the run and empties the scene: a new scene starts at time zero.</summary>
        public static void Reset()
        {
            Quit();
            foreach (GameObject go in Scene.objects.ToArray())
                if (go.transform.parent == null) Object.DestroyImmediate(go);
            Scene.objects.Clear();
            Scene.pendingDestroy.Clear();
            pending.Clear();
            releaseNextFrame.Clear();
            Input.held.Clear();
            Input.wentDown.Clear();
            Input.wentUp.Clear();
            Input.s_MousePosition = Vector3.zero;
            GUI.ResetDevice();
            Time.time = 0;
            Time.frameCount = 0;
            Time.fixedDeltaTime = 0.02f;
            FrameEnded = null;
        }

        static void BeginInput()
        {
            Input.wentDown.Clear();
            Input.wentUp.Clear();
            foreach (KeyCode k in releaseNextFrame) Release(k);
            releaseNextFrame.Clear();
            while (pending.Count > 0 && pending[0].time <= Time.time + 1e-5f)
            {
                Apply(pending[0].text);
                pending.RemoveAt(0);
            }
        }

        static void Press(KeyCode k)
        {
            if (Input.held.Add(k)) Input.wentDown.Add(k);
        }

        static void Release(KeyCode k)
        {
            if (Input.held.Remove(k)) Input.wentUp.Add(k);
        }

        static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }

        static void Apply(string command)
        {
            string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string rest = command.Substring(words[0].Length).Trim();
            try
            {
                switch (words[0])
                {
                    case "key":
                        foreach (string k in words.Skip(1))
                        {
                            Press(Key(k));
                            releaseNextFrame.Add(Key(k));
                        }
                        break;
                    case "hold":
                        foreach (string k in words.Skip(1)) Press(Key(k));
                        break;
                    case "release":
                        foreach (string k in words.Skip(1)) Release(Key(k));
                        break;
                    case "mouse":
                        Input.s_MousePosition = new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), 0);
                        break;
                    case "click":
                        GUI.pendingClicks.Add(rest);
                        break;
                    case "slider":
                        GUI.pendingSliders[int.Parse(words[1])] = float.Parse(words[2], CultureInfo.InvariantCulture);
                        break;
                    case "type":
                        GUI.pendingTexts[int.Parse(words[1])] = rest.Substring(words[1].Length).Trim();
                        break;
                    default:
                        Debug.LogWarning("Unknown input command: " + command);
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Bad input command '" + command + "': " + e.Message);
            }
        }

        /// <summary>The scripts that get this frame's messages: enabled, on active objects.</summary>
        static List<MonoBehaviour> Behaviours(bool enabledOnly = true)
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject go in Scene.objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                {
                    MonoBehaviour mb = c as MonoBehaviour;
                    if (mb != null && !mb.m_Destroyed && (mb.enabled || !enabledOnly)) list.Add(mb);
                }
            }
            return list;
        }

        static void StartPending()
        {
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.m_Started || !mb.m_Awoken) continue;
                mb.m_Started = true;
                Scene.SendMessage(mb, "Start");
            }
        }

        static void Send(string message)
        {
            foreach (MonoBehaviour mb in Behaviours())
                if (!mb.m_Destroyed && mb.enabled && mb.gameObject.activeInHierarchy && (mb.m_Started || message == "OnApplicationQuit"))
                    Scene.SendMessage(mb, message);
        }

        /// <summary>Resumes a coroutine unless it waits: null waits a frame, WaitForSeconds simulated time.</summary>
        internal static void StepCoroutine(Coroutine c)
        {
            if (c.done || Time.time < c.waitUntil - 1e-5f) return;
            bool more;
            try
            {
                more = c.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more)
            {
                c.done = true;
                return;
            }
            WaitForSeconds wait = c.routine.Current as WaitForSeconds;
            c.waitUntil = wait != null ? Time.time + wait.seconds : float.NegativeInfinity;
        }
    }
}
