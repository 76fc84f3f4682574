/*
 * Describes a mission's scripted content as an editor asset: a list of target events, a list of
 * character messages each fired by an EventTrigger, and the mission title and description. The
 * small structs give value equality over their fields. EventTrigger also overrides object.Equals
 * and GetHashCode, so equal triggers hash alike and can serve as dictionary keys. MissionTarget
 * tracks progress by comparing its counter with the count the target requires.
 */
using System;
using System.Collections.Generic;
using Attributes;
using UnityEngine;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "MissionEventsDefinition", menuName = "DNO/Settings/Create Mission Events Definition", order = 0)]
    public class MissionEventsDefinition : ScriptableObject 
    {
        public List<MissionTargetEventData> targets;

        public List<CharacterMessageData> characterMessages;

        public string missionTittle;
        public string missionDescription;
    }

    [Serializable]
    public struct CharacterMessageData : IEquatable<CharacterMessageData>
    {
        public EventTrigger eventTrigger;
        public CharacterMessageContainer data;
                
        public float timeDelay;
        public int showCount;

        /// <summary>
        /// Compares the trigger and the message through their typed Equals; timeDelay uses exact
        /// float comparison.
        /// </summary>
        public bool Equals(CharacterMessageData other)
        {
            return eventTrigger.Equals(other.eventTrigger) && data.Equals(other.data) && timeDelay.Equals(other.timeDelay) && showCount == other.showCount;
        }
    }

    [Serializable]
    public struct CharacterMessageContainer : IEquatable<CharacterMessageContainer>
    {
        public Sprite sprite;
        public string text;
        public string title;
        public Sprite textImage;

        [Header("Fill only if needs to be not in Missions Localization Table")]
        public string localizationTableKey;

        /// <summary>
        /// Uses Unity's overloaded null test, so a destroyed sprite also counts as no image.
        /// </summary>
        public bool hasImage => textImage != null;

        public bool Equals(CharacterMessageContainer other)
        {
            // Sprites are compared with the static object.Equals, so two null sprites are equal.
            // localizationTableKey takes part in the comparison, while hasImage does not, because
            // it is derived from textImage.
            return Equals(sprite, other.sprite) && text == other.text && title == other.title && localizationTableKey == other.localizationTableKey && Equals(textImage, other.textImage);
        }
    }

    [Serializable]
    public class MissionTarget
    {
        public MissionTargetEventData data;
        public int currentCount;

        /// <summary>
        /// Done once the counter reaches the required count: with a count of 5, a currentCount of 5
        /// or more is done, and a count of 0 is done from the start.
        /// </summary>
        public bool IsDone => currentCount >= data.count;
    }

    [Serializable]
    public struct EventTrigger : IEquatable<EventTrigger>
    {
        public EventTriggerType type;
        public float time;
        public int value;
        public int objectCount;
        
        [EventTriggerObjectTagSet]
        public int objectTagSetId;

        public bool Equals(EventTrigger other)
        {
            return type == other.type && time.Equals(other.time) && value == other.value && objectCount == other.objectCount && objectTagSetId == other.objectTagSetId;
        }

        public override bool Equals(object obj)
        {
            // Boxed values of other types, and null, compare unequal.
            return obj is EventTrigger other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Mixes the fields with multiplier 397 and XOR in unchecked arithmetic, so overflow
            // wraps around instead of throwing. It uses the same five fields as Equals, so equal
            // triggers give equal hashes.
            return ((((((int)type * 397) ^ time.GetHashCode()) * 397 ^ value) * 397 ^ objectCount) * 397) ^ objectTagSetId;
        }

        public override string ToString()
        {
            return $"Type:{type} | time:{time} | value:{value} | objectCount:{objectCount} | objectTagSetId:{objectTagSetId}";
        }
    }
}
