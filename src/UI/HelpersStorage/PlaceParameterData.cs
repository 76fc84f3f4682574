/*
 * Describes one parameter place: icon, hint, the owning object id and place index, a float value
 * and an enabled flag.
 */
using System;
using UnityEngine;

namespace UI.HelpersStorage
{
    [Serializable]
    public struct PlaceParameterData
    {
        public Sprite icon;
        public HintData hint;
        public int objectId;
        public int placeIndex;
        public float value;
        public bool enabled;
    }
}
