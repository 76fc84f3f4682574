/*
 * Keeps a single persistent instance that records whether the application currently has focus, as
 * reported by Unity's OnApplicationFocus callback.
 */
using UnityEngine;

namespace DataProcessors
{
    public class FocusDetector : MonoBehaviour   
    {
        public static FocusDetector Instance;
    
        /// <summary>
        /// Stays false until Unity first calls OnApplicationFocus.
        /// </summary>
        public bool HasFocus { get; private set; }
        
        private void Start()
        {
            // A later instance destroys its own GameObject at once, so Instance keeps pointing at
            // the first one.
            if (Instance)
            {
                DestroyImmediate(gameObject);
                return;
            }
            
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            HasFocus = hasFocus;
        }
    }
}
