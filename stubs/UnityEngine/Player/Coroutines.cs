// Steps the coroutines of MonoBehaviours: each runs to its first yield when started, then once a frame after Update.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityStubs
{
    internal static class Coroutines
    {
        private static readonly List<Coroutine> s_running = new List<Coroutine>();

        public static void Start(Coroutine coroutine)
        {
            s_running.Add(coroutine);
            Step(coroutine);
        }

        public static void Stop(Coroutine coroutine)
        {
            coroutine._finished = true;
            coroutine._owner._coroutines?.Remove(coroutine);
            s_running.Remove(coroutine);
        }

        public static void RunFrame()
        {
            foreach (Coroutine c in s_running.ToArray())
            {
                if (c._finished)
                    continue;
                if (c._resumeFrame > Time.frameCount)
                    continue;
                if (c._waitUntil != null && !c._waitUntil())
                    continue;
                Step(c);
            }
        }

        // Runs the coroutine until it yields something to wait for, or ends.
        private static void Step(Coroutine c)
        {
            c._waitUntil = null;
            while (!c._finished)
            {
                IEnumerator top = c._stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop(c);
                    return;
                }
                if (c._finished)
                    return;
                if (!moved)
                {
                    c._stack.Pop();
                    if (c._stack.Count == 0)
                    {
                        Stop(c);
                        return;
                    }
                    continue;
                }
                switch (top.Current)
                {
                    case Coroutine other:
                        c._waitUntil = () => other._finished;
                        return;
                    case AsyncOperation operation:
                        c._waitUntil = () => operation.isDone;
                        return;
                    case IEnumerator nested:
                        c._stack.Push(nested);
                        continue;
                    // A yielded value matched by no case above waits exactly one frame here,
                    // whatever it is, while Unity waits according to the instruction's kind, such
                    // as the set seconds for WaitForSeconds.
                    default:
                        // null and anything else: resume on the next frame.
                        c._resumeFrame = Time.frameCount + 1;
                        return;
                }
            }
        }
    }
}
