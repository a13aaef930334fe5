// The engine's own part of the stand-in: the frame loop that sends the scripts their messages and
// advances simulated time, as the Unity player does.
using System;
using System.Collections;

namespace UnityEngine
{
    public static class FrameLoop
    {
        /// <summary>Resumes a coroutine unless it waits: null waits a frame, WaitForSeconds simulated time.</summary>
        internal static void StepCoroutine(Coroutine c)
        {
            if (c.done || Time.time < c.waitUntil) return;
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
            if (wait != null) c.waitUntil = Time.time + wait.seconds;
        }
    }
}
