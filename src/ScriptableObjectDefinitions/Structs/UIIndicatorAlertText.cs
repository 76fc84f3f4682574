/*
 * Pairs an alert text string with a table string.
 */
using System;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct UIIndicatorAlertText
    {
        public string text;
        public string table;
    }
}
