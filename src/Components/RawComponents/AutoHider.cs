using System;
using UnityEngine;

namespace Components.RawComponents
{
    /// <summary>
    /// Screen cover that hides the world scene while it loads or unloads. Hide takes it away;
    /// Show puts it back and then runs the callback.
    /// </summary>
    public class AutoHider : MonoBehaviour
    {
        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void Show(Action showCallback)
        {
            gameObject.SetActive(true);
            showCallback?.Invoke();
        }
    }
}
