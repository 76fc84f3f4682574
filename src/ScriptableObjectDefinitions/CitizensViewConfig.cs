/*
 * Checks citizen prefab overrides in the editor. Unity calls OnValidate when the asset changes,
 * and it walks overrides in order, logging an error for each conflicting entry. It only reports
 * problems; the overrides array is left as it is.
 */
using System.Collections.Generic;
using UnityEngine;
using Utility.EnumsStorage;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "CitizensViewConfigDefinition", menuName = "DNO/Settings/Citizens View Config", order = 0)]
    public class CitizensViewConfig : ScriptableObject
    {
        public CitizenPrefabOverride[] overrides;
        private void OnValidate()
        {
            HashSet<CitizenType> added = new HashSet<CitizenType>();
            for (int i = 0; i < overrides.Length; i++)
            {
                if (added.Contains(overrides[i].typeToOverride))
                {
                    Debug.LogError($"{overrides[i].typeToOverride} already have override! Multiple overrides makes no sense!");
                    continue;
                }

                var overrideType = overrides[i].typeToOverride;
                // InnKeeper, WorkShopWorker, Doctor and Researcher form one group. Once any of
                // them has been accepted, a later entry for another member is rejected. Example:
                // Doctor followed by Researcher logs this error for Researcher, while a second
                // Doctor is caught by the duplicate check above instead.
                if ((overrideType == CitizenType.InnKeeper || overrideType == CitizenType.WorkShopWorker || overrideType == CitizenType.Doctor || overrideType == CitizenType.Researcher)
                     && (added.Contains(CitizenType.InnKeeper) || added.Contains(CitizenType.WorkShopWorker) || added.Contains(CitizenType.Doctor) || added.Contains(CitizenType.Researcher)))
                {
                    Debug.LogError("InnKeeper, WorkShopWorker, Doctor, Researcher use the same skin, override any of them only once to apply override to all of them!");
                    continue;
                }

                added.Add(overrides[i].typeToOverride);
            }
        }
    }
}
