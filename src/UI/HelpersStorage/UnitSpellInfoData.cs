/*
 * Serializable description of a unit spell, which GetSkillButton turns into GridButtonData with
 * localized hint text.
 */
using System;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Mathematics;
using UnityEngine;
using Utility.EnumsStorage;

namespace UI.HelpersStorage
{
    [Serializable]
    public struct UnitSpellInfoData
    {
        public Sprite Sprite;
        public Sprite StatusSprite;
        public string Title;
        public string TitleAdditional;
        public string Description;
        public int ButtonIndex;
        public bool hasHotkeys;
        
        /// <summary>
        /// Title and Description pass through LocalizationStrings.GetHintsString, with args
        /// forwarded to the description. TitleAdditional is localized only when hasHotkeys is set
        /// and it is non-empty; otherwise it is the empty string. The hint type is Mouse, and
        /// PressedIcon, Text, ShowSkillFrame and HoldTime stay at their defaults.
        /// </summary>
        public GridButtonData GetSkillButton(GridButtonState state,
            PlayerActionCallback? onClick,
            PlayerActionCallback? onRightClick,
            float3 cooldown, bool showFrame, params object[] args)
        {
            var result = new GridButtonData()
            {
                HintData = new HintData()
                {
                    Tittle = LocalizationStrings.GetHintsString(Title),
                    TitleAdditional = hasHotkeys && !string.IsNullOrEmpty(TitleAdditional)
                        ? LocalizationStrings.GetHintsString(TitleAdditional):"",
                    Description = LocalizationStrings.GetHintsString(Description,args),
                    type = HintType.Mouse
                },
                Icon = Sprite,
                Index = ButtonIndex,
                State = state,
                CooldownValue = cooldown,
                ShowAnimatedFrame = showFrame
            };
            result.OnClickAction = onClick;
            result.OnRightClickAction = onRightClick;
            return result;
        }
    }
}
