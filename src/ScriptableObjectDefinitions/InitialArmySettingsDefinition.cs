/*
 * Editor-created asset whose only content is an array of InitialArmyData entries, made from the
 * Initial Army Config menu.
 */
using ScriptableObjectDefinitions.Structs;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "initialArmySettingsDefinition", menuName = "DNO/Settings/Initial Army Config", order = 0)]
    public class InitialArmySettingsDefinition : ScriptableObject
    {
        public InitialArmyData[] initialArmy;
    }
}
