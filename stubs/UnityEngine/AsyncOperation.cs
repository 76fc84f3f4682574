// Stands in for UnityEngine.AsyncOperation: done when the player loop has carried the work out; completed fires then.
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> _completed;

        public bool isDone { get; private set; }

        // A handler added after completion is called at once.
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                    value?.Invoke(this);
                else
                    _completed += value;
            }
            remove => _completed -= value;
        }

        internal void Complete()
        {
            if (isDone)
                return;
            isDone = true;
            Action<AsyncOperation> handlers = _completed;
            _completed = null;
            handlers?.Invoke(this);
        }

        internal static AsyncOperation Done()
        {
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }
    }
}
