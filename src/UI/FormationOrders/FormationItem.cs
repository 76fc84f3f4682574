/*
 * A row in the formation orders UI. It passes on events from its FormationItemDrag handle and adds
 * itself as the item in the drag events. It also runs an align toggle whose sprite and hint text
 * show the wide or normal group type. Initialize must run first, because it wires the drag
 * listeners and the toggle callback. SetToggleValue sets the toggle from code without side
 * effects, while a user click goes through OnToggleChangeCallback, which also plays a sound and
 * raises onAlignClick.
 */
using System.Collections.Generic;
using Audio;
using ScriptableObjectDefinitions.Structs;
using UI.InterfacesStorage;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.FormationOrders
{
    [System.Serializable]
    public class FormationItem : MonoBehaviour, IScrollHandler, ILocalizationUpdateHandler
    {
        [SerializeField] private HintableElement     hintableElement;
        [SerializeField] private FormationItemDrag formationItemDrag;
        [SerializeField] private FormationUnitPanel formationUnitPanel;

        [SerializeField] private Sprite alignBackground;
        [SerializeField] private Sprite alignCheckMark;
        
        
        public Toggle alignToggle;
        /// <summary>
        /// Casts the transform, so it throws InvalidCastException if this object has a plain
        /// Transform.
        /// </summary>
        public RectTransform Rect => (RectTransform)transform;
        public FormationUnitPanel UnitPanel => formationUnitPanel;

        [HideInInspector] public UnityEvent onAlignClick;
        [HideInInspector] public UnityEvent onRightClick;

        /// <summary>
        /// The drag events carry the item along with the pointer data, so one listener can serve
        /// several items and tell them apart.
        /// </summary>
        [HideInInspector] public UnityEvent<PointerEventData, FormationItem> onBeginDrag;

        [HideInInspector] public UnityEvent<PointerEventData, FormationItem> onDrag;

        [HideInInspector] public UnityEvent<PointerEventData, FormationItem> onEndDrag;

        public void Initialize(Color dragActive, Color dragNormal, List<HintableElement> hintableElements)
        {
            formationItemDrag.Initialize(dragActive, dragNormal, hintableElements);
            // The lambdas read this item's events only when the handle fires, so listeners added
            // to them after Initialize still receive the events.
            formationItemDrag.onRightClick.AddListener(() => { onRightClick.Invoke(); });
            formationItemDrag.onBeginDrag.AddListener(e => { onBeginDrag.Invoke(e, this); });
            formationItemDrag.onDrag.AddListener(e => { onDrag.Invoke(e, this); });
            formationItemDrag.onEndDrag.AddListener(e => { onEndDrag.Invoke(e, this); });

            alignToggle.onValueChanged.AddListener(OnToggleChangeCallback);

            // This description is replaced by the checkbox description as soon as SetToggleValue
            // or the toggle callback runs.
            hintableElement.data.Description = LocalizationStrings.GetHintsString("formation_order_group_type_description");
        }

        /// <summary>
        /// Toggles only whether the user can change the toggle; its current value stays as it is.
        /// </summary>
        public void SetAlignToggleActive(bool isAlignActive) { alignToggle.interactable = isAlignActive; }

        public void SetToggleValue(bool isOn)
        {
            // Setting the value without notification keeps OnToggleChangeCallback from running, so
            // no click sound plays and onAlignClick is not raised.
            alignToggle.SetIsOnWithoutNotify(isOn);
            alignToggle.image.sprite = isOn ? alignCheckMark : alignBackground;
            string tittleText = isOn ? "formation_order_group_type_wide" : "formation_order_group_type_normal";
            hintableElement.data.Tittle = LocalizationStrings.GetHintsString(tittleText);
            hintableElement.data.Description = LocalizationStrings.GetHintsString("formation_order_group_type_checkbox_description");
            // Refreshing only while the hint is open makes a visible hint show the new title at
            // once; a closed hint picks up the data when it next opens.
            if (hintableElement.IsShowing)
            {
                hintableElement.Refresh();
            }
        }

        public void CleanState()
        {
            formationItemDrag.CleanState();
        }
        
        public void OnScroll(PointerEventData eventData)
        {
            // Marks the scroll event as used and passes it on to the unit panel, so scrolling over
            // the row drives the panel.
            eventData.Use();
            formationUnitPanel.OnScroll(eventData);
        }

        private void OnToggleChangeCallback(bool isOn)
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            // Repeats the sprite and hint updates of SetToggleValue for a user click, then
            // notifies listeners through onAlignClick.
            alignToggle.image.sprite = isOn ? alignCheckMark : alignBackground;
            string tittleText = isOn ? "formation_order_group_type_wide" : "formation_order_group_type_normal";
            hintableElement.data.Tittle = LocalizationStrings.GetHintsString(tittleText);
            hintableElement.data.Description = LocalizationStrings.GetHintsString("formation_order_group_type_checkbox_description");
            if (hintableElement.IsShowing)
            {
                hintableElement.Refresh();
            }
            onAlignClick.Invoke();
        }

        public void OnLocalizationUpdate()
        {
            // The title key is chosen from the toggle's current isOn state, the same way as in
            // SetToggleValue.
            string tittleText = alignToggle.isOn ? "formation_order_group_type_wide" : "formation_order_group_type_normal";
            hintableElement.data.Tittle = LocalizationStrings.GetHintsString(tittleText);
            hintableElement.data.Description = LocalizationStrings.GetHintsString("formation_order_group_type_checkbox_description");
        }
    }
}
