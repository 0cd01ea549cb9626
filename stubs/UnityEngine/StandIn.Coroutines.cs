// The engine's coroutine runner: StartCoroutine steps at once; yields resume as Unity does (next frame, after seconds, end of frame, nested routines, operations).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class StandIn
    {
        /// <summary>
        /// Every resume happens in a RunCoroutines pass, either the frame pass or the end-of-frame
        /// pass; there is no fixed-update pass. A yield that Unity would resume after physics
        /// therefore falls to the next-frame rule.
        /// </summary>
        static readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, routine = routine };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var co in coroutines.Where(c => c.owner == owner && which(c)).ToList()) { co.done = true; coroutines.Remove(co); }
        }

        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0) { Finish(co); return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (co.done) return;
                if (!more) { co.stack.Pop(); continue; }
                var yielded = top.Current;
                if (yielded is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waitFor = yielded;
                co.yieldFrame = Time.frameCount;
                if (yielded is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
                return;
            }
        }

        static void Finish(Coroutine co)
        {
            co.done = true;
            coroutines.Remove(co);
            foreach (var waiting in coroutines.Where(c => c.waitFor == co).ToList()) if (!waiting.done) Step(waiting);
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.waitFor)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case Coroutine other: return !endOfFrame && other.done;
                case AsyncOperation op: return !endOfFrame && op.isDone;
                case WaitForSeconds _: return !endOfFrame && Time.frameCount > co.yieldFrame && Time.time >= co.resumeAt;
                default: return !endOfFrame && Time.frameCount > co.yieldFrame;
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
                if (!co.done && Ready(co, endOfFrame)) Step(co);
        }
    }
}
