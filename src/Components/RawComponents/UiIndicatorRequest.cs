/*
 * Component asking for a UI indicator to be shown or hidden, either tied to a target entity or
 * placed at a position with a cooldown.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine.Serialization;
using UI.HelpersStorage;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct UiIndicatorRequest : IComponentData
    {
        public Entity target;
        public UIIndicatorType uiIndicatorType;
        public bool show;
        public int additionalData;
        public float2 positionOverride;
        public float cooldown;

        /// <summary>
        /// True for any non-null target, so the position constructor never makes a referenced
        /// indicator, and neither does the entity constructor given Entity.Null.
        /// </summary>
        public bool IsReferencedIndicator => target != Entity.Null;

        public UiIndicatorRequest(UIIndicatorType uiIndicatorType, Entity target, int additionalData, bool show)
        {
            this.uiIndicatorType = uiIndicatorType;
            this.show = show;
            this.target = target;
            this.additionalData = additionalData;
            // The entity form does not use these fields, so position gets -999 on both components
            // and cooldown gets -1.
            positionOverride = -999.0f;
            cooldown = -1.0f;
        }

        public UiIndicatorRequest(UIIndicatorType uiIndicatorType, float2 position, float cooldown, bool show)
        {
            this.uiIndicatorType = uiIndicatorType;
            this.show = show;
            target = Entity.Null;
            additionalData = 0;
            positionOverride = position;
            this.cooldown = cooldown;
        }
    }
}
