// Stand-in for uGUI's EventSystem (UnityEngine.EventSystems): tracks the current system and the selected object; of the
// input module's work it sends only the cancel (Escape, the default Cancel button) to the selected object.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> _systems = new List<EventSystem>();

        private GameObject _currentSelected;
        private bool _selectionGuard;

        /// <summary>The most recently enabled event system, or null when none is enabled.</summary>
        public static EventSystem current => _systems.Count > 0 ? _systems[_systems.Count - 1] : null;

        public bool alreadySelecting => _selectionGuard;

        protected override void OnEnable()
        {
            base.OnEnable();
            _systems.Remove(this);
            _systems.Add(this);
        }

        protected override void OnDisable()
        {
            _systems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        /// <summary>
        /// Sends OnDeselect to the handlers of the old selection and OnSelect to those of the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (_selectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }

            _selectionGuard = true;
            try
            {
                if (selected == _currentSelected)
                {
                    return;
                }

                if (_currentSelected != null)
                {
                    foreach (var handler in _currentSelected.GetComponents<IDeselectHandler>())
                    {
                        handler.OnDeselect(pointer);
                    }
                }

                _currentSelected = selected;
                if (_currentSelected != null)
                {
                    foreach (var handler in _currentSelected.GetComponents<ISelectHandler>())
                    {
                        handler.OnSelect(pointer);
                    }
                }
            }
            finally
            {
                _selectionGuard = false;
            }
        }

        /// <summary>
        /// As the standalone input module of the current system does: when Escape goes down, the selected object's cancel
        /// handlers get OnCancel.
        /// </summary>
        protected virtual void Update()
        {
            if (current != this || _currentSelected == null || !Input.GetKeyDown(KeyCode.Escape))
                return;
            var data = new BaseEventData(this);
            foreach (var handler in _currentSelected.GetComponents<ICancelHandler>())
            {
                if (!(handler is Behaviour behaviour) || behaviour.isActiveAndEnabled)
                    handler.OnCancel(data);
            }
        }

        /// <summary>No pointer is tracked over UI in the stand-in, so nothing is under it.</summary>
        public bool IsPointerOverGameObject()
        {
            return false;
        }
    }
}
