/*
 * Value that carries what is needed to draw and wire one grid button, with a debug string and
 * field-by-field equality so two button descriptions can be compared.
 */
using System;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Mathematics;
using UnityEngine;
using Utility.EnumsStorage;

namespace UI.HelpersStorage
{
    public struct GridButtonData: IEquatable<GridButtonData>
    {
        public PlayerActionCallback? OnClickAction;
        public PlayerActionCallback? OnRightClickAction;
        public Sprite Icon;
        public Sprite PressedIcon;

        public HintData HintData;
        public int Index;
        public GridButtonState State;
        public string Text;
        public float3 CooldownValue;
        public bool ShowSkillFrame;
        public bool ShowAnimatedFrame;
        public float? HoldTime;
        
        /// <summary>
        /// Optional parts appear only when set; for example an empty Text, a CooldownValue.x of 0,
        /// both flags false and a null HoldTime leave just the index, hint and state.
        /// </summary>
        public override string ToString() => $"Index:{Index}\nHint:{HintData}\n|State:{State}"+
                                          (!string.IsNullOrEmpty(Text)?"|Text:"+Text:"")+
                                          (CooldownValue.x>0?$"|Cooldown:{CooldownValue}":"")+
                                          (ShowSkillFrame?"|ShowSkillFrame":"")+
                                          (ShowAnimatedFrame?"|ShowAnimatedFrame":"")+
                                          (HoldTime!=null?"|Pinch in "+HoldTime:"");

        public bool Equals(GridButtonData other)
        {
            // Nullable.Equals treats two absent callbacks as equal, sprites compare through
            // Object.Equals, and a null HoldTime matches only another null.
            return Nullable.Equals(OnClickAction, other.OnClickAction) && Nullable.Equals(OnRightClickAction, other.OnRightClickAction) && Equals(Icon, other.Icon) && Equals(PressedIcon, other.PressedIcon) && HintData.Equals(other.HintData) && Index == other.Index && State == other.State && Text == other.Text && CooldownValue.Equals(other.CooldownValue) && ShowSkillFrame == other.ShowSkillFrame && ShowAnimatedFrame == other.ShowAnimatedFrame && HoldTime == other.HoldTime;
        }
    }
}
