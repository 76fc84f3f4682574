/*
 * Drains a cooldown fill on an Image each UI update. SetCooldown stores the remaining and total
 * time and registers with UIUpdater when the total is positive, or unregisters and hides the image
 * otherwise. OnUiUpdate subtracts scaled or unscaled frame time and sets the fill to remaining
 * over total.
 */
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;
using UnityEngine.UI;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace UI
{
    public class CooldownProcessor : MonoBehaviour, IUIUpdateHandler
    {
        private Image _cooldown;
        
        /// <summary>
        /// x holds the remaining time and y the total time.
        /// </summary>
        private float2 _cooldownData;
        private bool _unscaled;

        private void Awake()
        {
            _cooldown = GetComponent<Image>();
        }

        public void SetCooldown(float leftTime, float totalTime, bool unscaled = false)
        {
            _cooldownData.x = leftTime;
            _cooldownData.y = totalTime;
            _unscaled = unscaled;

            bool active = totalTime > 0f;
            if (_cooldown != null)
            {
                _cooldown.enabled = active;
            }
            
            if (active)
            {
                UIUpdater.AddElementToUpdate(this);
            }
            else
            {
                UIUpdater.RemoveElementFromUpdate(this);
            }
        }

        public void OnUiUpdate()
        {
            if (_cooldown != null && _cooldownData.y > 0f)
            {
                // Remaining time is clamped to the range from 0 to the total, so the fill reaches
                // 0 and stays there until the next SetCooldown call.
                _cooldownData.x =
                    clamp(_cooldownData.x - (_unscaled ? Time.unscaledDeltaTime : Time.deltaTime), 0f, _cooldownData.y);
                // E.g. 3 s left of 6 s gives a fill of 0.5.
                _cooldown.fillAmount = clamp(_cooldownData.x / _cooldownData.y, 0f, 1f);
            }
        }
    }
}
