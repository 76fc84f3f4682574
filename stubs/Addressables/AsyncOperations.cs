// Stands in for UnityEngine.ResourceManagement's operation handles: an operation finishes at the start of the next
// frame, then Completed fires; a handler added after that is called at the start of the frame after.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityStubs;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None = 0,
        Succeeded = 1,
        Failed = 2
    }

    // The operation a handle and its copies share.
    internal sealed class ResourceOperation
    {
        private readonly List<Action<ResourceOperation>> _completed = new List<Action<ResourceOperation>>();

        public object Result;
        public AsyncOperationStatus Status;
        public Exception OperationException;
        public bool IsDone;
        public bool Released;

        // Runs work at the start of the next frame; its result (or its exception) ends the operation.
        public static ResourceOperation Start(Func<object> work)
        {
            var operation = new ResourceOperation();
            FrameQueue.Enqueue(() =>
            {
                try
                {
                    operation.Finish(work(), null);
                }
                catch (Exception e)
                {
                    operation.Finish(null, e);
                }
            });
            return operation;
        }

        public static ResourceOperation Done(object result, Exception exception)
        {
            var operation = new ResourceOperation();
            operation.Finish(result, exception);
            return operation;
        }

        private void Finish(object result, Exception exception)
        {
            Result = exception == null ? result : null;
            OperationException = exception;
            Status = exception == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            IsDone = true;
            if (exception != null)
                Debug.LogException(exception);
            Action<ResourceOperation>[] handlers = _completed.ToArray();
            _completed.Clear();
            foreach (Action<ResourceOperation> handler in handlers)
                Invoke(handler);
        }

        private void Invoke(Action<ResourceOperation> handler)
        {
            try
            {
                handler(this);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        public void AddCompleted(Action<ResourceOperation> handler)
        {
            if (handler == null)
                return;
            if (IsDone)
                FrameQueue.Enqueue(() => Invoke(handler));
            else
                _completed.Add(handler);
        }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal readonly ResourceOperation _operation;

        internal AsyncOperationHandle(ResourceOperation operation)
        {
            _operation = operation;
        }

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                AsyncOperationHandle<TObject> self = this;
                Action<AsyncOperationHandle<TObject>> handler = value;
                _operation?.AddCompleted(_ => handler?.Invoke(self));
            }
            // Removing a handler does nothing in this stub, so the handler still runs;
            // Addressables takes it off the event.
            remove
            {
            }
        }

        /// <summary>
        /// A handle with no operation gives default here, and None for Status, where Addressables
        /// throws for an invalid handle.
        /// </summary>
        public TObject Result => _operation != null && _operation.Result is TObject result ? result : default;

        public AsyncOperationStatus Status => _operation?.Status ?? AsyncOperationStatus.None;

        public Exception OperationException => _operation?.OperationException;

        public bool IsDone => _operation != null && _operation.IsDone;

        /// <summary>
        /// Only 0 or 1 in this stub; Addressables reports the progress in between while loading.
        /// </summary>
        public float PercentComplete => IsDone ? 1f : 0f;

        public bool IsValid() => _operation != null && !_operation.Released;

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) =>
            new AsyncOperationHandle(handle._operation);

        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext() => !IsDone;

        void IEnumerator.Reset()
        {
        }
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        internal readonly ResourceOperation _operation;

        internal AsyncOperationHandle(ResourceOperation operation)
        {
            _operation = operation;
        }

        public object Result => _operation?.Result;

        public AsyncOperationStatus Status => _operation?.Status ?? AsyncOperationStatus.None;

        public Exception OperationException => _operation?.OperationException;

        public bool IsDone => _operation != null && _operation.IsDone;

        public float PercentComplete => IsDone ? 1f : 0f;

        public bool IsValid() => _operation != null && !_operation.Released;

        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext() => !IsDone;

        void IEnumerator.Reset()
        {
        }
    }
}
