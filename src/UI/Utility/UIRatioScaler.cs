/*
 * Rescales the first child whenever the screen size changes, choosing a factor from the
 * width-to-height ratio.
 */
using UnityEngine;

namespace UI.Utility
{
    public class UIRatioScaler:MonoBehaviour
    {
        [SerializeField] private float _ratio16x10Factor;
        [SerializeField] private float _ratio4x3Factor;

        private Vector2 _lastScreenSize;

        public void Update()
        {
            var size = new Vector2(Screen.width, Screen.height);
            if (_lastScreenSize != size)
            {
                _lastScreenSize = size;
                var factor = 1f;
                var currentRatio = Screen.width * 1f / Screen.height;
                // Ratios strictly between 1.4 and 1.7 use the 16x10 factor, ratios below 1.4 use
                // the 4x3 factor, and ratios of 1.7 or more use 1. For example, 1920x1200 gives
                // 1.6 and 1920x1080 gives about 1.78.
                if (currentRatio > 1.4 && currentRatio < 1.7f)
                {
                    factor = _ratio16x10Factor;
                }
                else if (currentRatio < 1.4f)
                {
                    factor = _ratio4x3Factor;
                }
                
                transform.GetChild(0).localScale = Vector3.one * factor;
            }
        }
    }
}
