/*
 * Serializable tooltip content: a hint type, a sprite, several text fields, an optional price, a
 * time and up to three hotkeys. It supplies a compact debug string and value equality. GetHashCode
 * mixes exactly the fields that Equals compares, so equal hints hash alike when used as keys.
 */
using System;
using JetBrains.Annotations;
using ScriptableObjectDefinitions.Input;
using UnityEngine;
using Attributes;

namespace UI.HelpersStorage
{
    [Serializable]
    public struct HintData:IEquatable<HintData>
    {
        [BetterEnum(typeof(HintType))]public HintType type;
        public Sprite sprite;
        public string Tittle;
        public string TitleAdditional;
        public string Comment;
        public string Description;
        public string Restrictions;
        public Components.Structs.PriceBaseData? price;
        public int time;
        /// <summary>
        /// [CanBeNull] marks each hotkey as optional; Equals and GetHashCode both handle null here.
        /// </summary>
        [CanBeNull]public PlayerHotkey hotKey;
        [CanBeNull]public PlayerHotkey hotKeyAdditional;
        [CanBeNull]public PlayerHotkey hotKeySecondAdditional;

        /// <summary>
        /// Parts after the title are added only when non-empty; price is added only when it has a
        /// value, and time only when it is positive.
        /// </summary>
        public override string ToString() => $"Type:{type}|Tittle:{Tittle}" +
                                             (!string.IsNullOrEmpty(TitleAdditional) ?"|TitleAdditional:"+Tittle:"")+
                                             (!string.IsNullOrEmpty(Comment)?"|Comment:"+Comment:"")+
                                             (!string.IsNullOrEmpty(Restrictions)? "|Restrictions:"+Restrictions:"")+
                                             (price!=null?$"|Price:{price}":"")+
                                             (time>0?$"|Time:{time}":"");
        
        
        
        public bool Equals(HintData other)
        {
            // String fields compare with ordinal ==, price through Nullable equality (null equals
            // only null), and sprites and hotkeys through Object.Equals; hotKeySecondAdditional
            // takes no part.
            return type == other.type && Equals(sprite, other.sprite) && Tittle == other.Tittle && TitleAdditional == other.TitleAdditional && Comment == other.Comment && Description == other.Description && Restrictions == other.Restrictions && price.Equals(other.price) && time == other.time && Equals(hotKey, other.hotKey) && Equals(hotKeyAdditional, other.hotKeyAdditional);
        }

        public override bool Equals(object obj)
        {
            // The boxed comparison succeeds only for another HintData.
            return obj is HintData other && Equals(other);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-xor chain wrap on overflow instead of throwing in a
            // checked build.
            unchecked
            {
                var hashCode = (int)type;
                hashCode = (hashCode * 397) ^ (sprite != null ? sprite.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Tittle != null ? Tittle.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (TitleAdditional != null ? TitleAdditional.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Comment != null ? Comment.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Description != null ? Description.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Restrictions != null ? Restrictions.GetHashCode() : 0);
                // Nullable GetHashCode yields 0 when price has no value.
                hashCode = (hashCode * 397) ^ price.GetHashCode();
                hashCode = (hashCode * 397) ^ time;
                // ReferenceEquals avoids any overloaded == on PlayerHotkey when testing for null.
                hashCode = (hashCode * 397) ^ (!ReferenceEquals(hotKey, null) ? hotKey.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (!ReferenceEquals(hotKeyAdditional, null) ? hotKeyAdditional.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
