/*
 * Pairs a hint title and description with a table string.
 */
using System;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct UIIndicatorHintText
    {
        public string title;
        public string description;
        public string table;
    }
}
