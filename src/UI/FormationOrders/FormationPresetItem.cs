/*
 * Drives one preset slot button. Clicks and right-clicks are re-raised with the slot's presetId,
 * and Select swaps the sprite. AnimateStore plays a radial fill that UIUpdater advances on each UI
 * update until animationDuration has passed. After that, Clean hides the radial image in a later
 * late update.
 */
using System;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UI.Utility;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI.FormationOrders
{
    [Serializable]
    public class FormationPresetItem : MonoBehaviour, IUIUpdateHandler
    {
        [SerializeField] private Image image;
        [SerializeField] private Image radialImage;
        [SerializeField] private Sprite activeSprite;
        [SerializeField] private Sprite unActiveSprite;
        [SerializeField] private Transform rotateLine;
        [SerializeField] private ExtendedButton button;
        [SerializeField] public int presetId;
        
        [SerializeField] public float animationDuration;
        [SerializeField] public HintableElement Hintable;
        private float _animationLeftTime;
        private DelayedTask _cleanTask;

        [HideInInspector] public UnityEvent<int> onClick;
        [HideInInspector] public UnityEvent<int, FormationPresetItem> onRightClick;

        /// <summary>
        /// Each call adds listeners again, so it is meant to run once; FormationPanel calls it from
        /// StartInit.
        /// </summary>
        public void Initialize()
        {
            button.onClick.AddListener(() => onClick.Invoke(presetId));
            button.onRightClick.AddListener(() => onRightClick.Invoke(presetId, this));
        }

        public void Select(bool state)
        {
            image.sprite = state ? activeSprite : unActiveSprite;
        }

        public void OnUiUpdate()
        {
            if (_animationLeftTime >= animationDuration)
            {
                // The ??= schedules a single clean task after the animation ends instead of one
                // per update.
                _cleanTask ??= UIUpdater.CreateDelayedTaskForNextLateUpdate(Clean);
                
                return;
            }
            
            radialImage.gameObject.SetActive(true);

            // The fill runs from 1 down to 0 on unscaled time. Example: with a duration of 0.5 and
            // 0.25 elapsed, the fill is 0.5 and the line is rotated 180 degrees.
            radialImage.fillAmount = 1 - _animationLeftTime / animationDuration;
            rotateLine.rotation = Quaternion.Euler(0f, 0f, radialImage.fillAmount * 360);

            _animationLeftTime += Time.unscaledDeltaTime;
        }

        public void AnimateStore()
        {
            UIUpdater.AddElementToUpdate(this);
            // Restarts the animation from a full fill.
            _animationLeftTime = 0;
        }

        private void Clean()
        {
            if (_cleanTask != null)
            {
                UIUpdater.RemoveDelayedTask(_cleanTask);
            }

            _cleanTask = null;
            radialImage.gameObject.SetActive(false);
        }
    }
}
