// Stand-in for Unity's yield instructions: Coroutine, WaitForSeconds, WaitUntil, WaitWhile, WaitForEndOfFrame, WaitForFixedUpdate,
// CustomYieldInstruction, AsyncOperation.
using System;
using System.Collections;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal readonly System.Collections.Generic.Stack<IEnumerator> stack = new System.Collections.Generic.Stack<IEnumerator>();
        internal object waitFor;
        internal int yieldFrame;
        internal float resumeAt;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Resumes with the next frame (the loop has one fixed step a frame).
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    // An operation that completes over frames (scene loads); `yield return` waits for isDone.
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Only isDone is kept. Unity's AsyncOperation also has progress, allowSceneActivation,
        /// priority and a completed event.
        /// </summary>
        bool isDoneValue;
        public bool isDone => isDoneValue;

        internal void Complete() => isDoneValue = true;
    }
}
