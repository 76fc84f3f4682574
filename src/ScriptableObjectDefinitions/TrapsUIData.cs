/*
 * Serializable trap UI entry: an index, an icon, a name and a description, plus a table string.
 */
using System;
using UnityEngine;

namespace ScriptableObjectDefinitions {
    [Serializable]
    public struct TrapsUIData {
        public int index;
        public Sprite icon;
        public string name;
        public string description;
        public string table;
    }
}
