/*
 * Keeps input events as latched flags that stay readable until a clear is both requested and
 * applied. Trigger sets the flag, and the generic form also stores its payload. Refresh only marks
 * a pending clear and ApplyRefresh performs it, so RefreshAllTriggers must be followed by
 * ApplyRefresh on each trigger before any flag drops.
 */
using System;
using Unity.Mathematics;

namespace Systems.InputSystems.Interactions
{
    [Serializable]
    public struct InteractionTriggers
    {
        public EventTrigger<float2> firstTapTrigger;
        public EventTrigger<(float2 pos, bool start)> downMouseTrigger;
        public EventTrigger betweenTapTrigger;

        public void RefreshAllTriggers()
        {
            firstTapTrigger.Refresh();
            downMouseTrigger.Refresh();
            betweenTapTrigger.Refresh();
        }
        
        [Serializable]
        public struct EventTrigger
        {
            private bool _trigger;
            private bool _refresh;

            public void Trigger()
            {
                _trigger = true;
            }

            public void Refresh()
            {
                _refresh = true;
            }

            /// <summary>
            /// A trigger raised between Refresh and ApplyRefresh is cleared too; one raised after
            /// ApplyRefresh survives until the next pair of calls.
            /// </summary>
            public void ApplyRefresh()
            {
                if (_refresh)
                    _trigger = false;

                _refresh = false;
            }

            public static implicit operator bool(EventTrigger trigger)
            {
                return trigger._trigger;
            }
        }

        [Serializable]
        public struct EventTrigger<T> where T : struct
        {
            private bool _trigger;
            private bool _refresh;

            private T _data;
            /// <summary>
            /// The payload is not cleared with the flag, so Data still returns the last triggered
            /// value after a refresh.
            /// </summary>
            public T Data => _data;

            public void Trigger(T data)
            {
                _data = data;
                _trigger = true;
            }

            public void Refresh()
            {
                _refresh = true;
            }

            public void ApplyRefresh()
            {
                if (_refresh)
                    _trigger = false;

                _refresh = false;
            }

            public static implicit operator bool(EventTrigger<T> trigger)
            {
                return trigger._trigger;
            }
        }
    }
}
