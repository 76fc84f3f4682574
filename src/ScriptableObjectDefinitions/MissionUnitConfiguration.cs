/*
 * An asset holding a list of object references for a mission's units; it carries data only and has
 * no behaviour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [Serializable]
    [CreateAssetMenu(fileName = "missionUnitConfiguration", menuName = "DNO/Settings/Mission Unit Configuration",
        order = 1)]
    public class MissionUnitConfiguration : ScriptableObject
    {
        public List<Structs.ObjectReference> unitReferences;
    }
}
