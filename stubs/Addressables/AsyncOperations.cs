// Stand-in for Unity's UnityEngine.ResourceManagement (AsyncOperationHandle, AsyncOperationHandle<T>, AsyncOperationStatus, IResourceLocation): operations that complete on the next frame of the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    /// <summary>
    /// Only three members are declared here; Addressables' IResourceLocation also has provider,
    /// data and dependency members.
    /// </summary>
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }

    internal sealed class ResourceLocation : IResourceLocation
    {
        public string InternalId { get; set; }
        public string PrimaryKey { get; set; }
        public Type ResourceType { get; set; }
        public override string ToString() => InternalId;
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>The shared state of an operation; its work runs on the next frame (StandIn.FrameUpdate).</summary>
    internal sealed class AsyncOp
    {
        static readonly List<AsyncOp> pending = new List<AsyncOp>();
        static bool hooked;

        readonly Func<object> work;
        readonly string key;
        readonly List<KeyValuePair<Delegate, Action>> callbacks = new List<KeyValuePair<Delegate, Action>>();
        public object result;
        public AsyncOperationStatus status;
        Exception exception;
        public bool done, released;

        public AsyncOp(string key, Func<object> work)
        {
            this.key = key;
            this.work = work;
            pending.Add(this);
            if (!hooked) { hooked = true; StandIn.FrameUpdate += CompletePending; }
        }

        static void CompletePending()
        {
            if (pending.Count == 0) return;
            var now = pending.ToArray();
            pending.Clear();
            foreach (var op in now) op.Complete();
        }

        void Complete()
        {
            if (!done)
            {
                try { result = work(); }
                catch (Exception e) { exception = e; }
                if (result == null && exception == null) exception = new Exception("Addressables: no asset at key " + key);
                status = exception == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
                done = true;
                if (status == AsyncOperationStatus.Failed) Debug.LogError(exception.Message);
            }
            var now = callbacks.ToArray();
            callbacks.Clear();
            foreach (var c in now) c.Value();
        }

        // As in Addressables, a callback added to a finished operation runs on the next frame.
        public void AddCallback(Delegate key, Action call)
        {
            callbacks.Add(new KeyValuePair<Delegate, Action>(key, call));
            if (done && !pending.Contains(this)) pending.Add(this);
        }
        public void RemoveCallback(Delegate key) => callbacks.RemoveAll(c => c.Key == key);
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        internal readonly AsyncOp op;
        internal AsyncOperationHandle(AsyncOp op) { this.op = op; }

        public bool IsValid() => op != null && !op.released;
        public bool IsDone => !IsValid() || op.done;
        /// <summary>
        /// A released or default handle gives None here and null from Result, where Addressables
        /// throws on use of an invalid handle.
        /// </summary>
        public AsyncOperationStatus Status => IsValid() ? op.status : AsyncOperationStatus.None;
        public object Result => IsValid() ? op.result : null;

        public event Action<AsyncOperationHandle> Completed
        {
            add { var self = this; op?.AddCallback(value, () => value(self)); }
            remove { op?.RemoveCallback(value); }
        }

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal readonly AsyncOp op;
        internal AsyncOperationHandle(AsyncOp op) { this.op = op; }

        public bool IsValid() => op != null && !op.released;
        public bool IsDone => !IsValid() || op.done;
        /// <summary>
        /// As with the untyped handle, a released or default handle gives None here instead of the
        /// exception Addressables throws.
        /// </summary>
        public AsyncOperationStatus Status => IsValid() ? op.status : AsyncOperationStatus.None;
        /// <summary>
        /// After release this gives default rather than throwing as Addressables does.
        /// </summary>
        public TObject Result => IsValid() && op.result is TObject result ? result : default;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { var self = this; op?.AddCallback(value, () => value(self)); }
            remove { op?.RemoveCallback(value); }
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.op);

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}
