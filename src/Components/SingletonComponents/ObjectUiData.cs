/*
 * UI data for an object: a sprite icon, a description and a name, all managed references.
 */
using UnityEngine;

namespace Components.SingletonComponents
{
    public struct ObjectUiData
    {
        public Sprite Icon;
        public string Description;
        public string Name;
    }
}
