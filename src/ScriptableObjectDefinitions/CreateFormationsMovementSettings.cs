/*
 * Asset that lists army formation groups, their subgroups and display names for group ids.
 * GameWorldSettings refers to it.
 */
using System;
using Attributes;
using UnityEngine;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions
{
    [Serializable, CreateAssetMenu(fileName = "armyMoveSettings", menuName = "DNO/Settings/Army Move Settings", order = 1)]
    public class FormationGroupMoveSettings : ScriptableObject
    {
        /// <summary>
        /// These FormerlySerializedAs names, which contain spaces, let older assets saved under
        /// those names load into the renamed fields.
        /// </summary>
        [FormerlySerializedAs("Formation Groups")]
        public ArmyFormationGroup[] formationGroups;
        
        [FormerlySerializedAs("Formation sub Groups")]
        public FormationSubGroup[] formationSubGroups;

        [FormerlySerializedAs("Friendly Names")]
        public FormationGroupFriendlyName[] friendlyNames;
    }

    /// <summary>
    /// Pairs a groupId with a display string; nothing here enforces unique ids.
    /// </summary>
    [Serializable]
    public class FormationGroupFriendlyName
    {
        public int groupId;
        public string friendlyName;
    }
}
