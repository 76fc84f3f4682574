/*
 * Managed singleton holding two int-keyed dictionaries, one of per-object UI data and one of map
 * indicators, each indicator pairing a sprite with a colour.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;

namespace Components.SingletonComponents
{
    [Serializable]
    public class
        ObjectsUIDataMapSingleton : IComponentData //для хранения инфы по сущностям и их отображению на интерфейсе
    {
        public Dictionary<int, ObjectUiData> ObjectsUIDataMap;
        public Dictionary<int, MapIndicatorData> MapIndicators;
    }

    [Serializable]
    public struct MapIndicatorData
    {
        public Sprite Sprite;
        public Color Color;

        /// <summary>
        /// Combines both the sprite and the colour into one hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(Sprite, Color);
        }
    }
}
