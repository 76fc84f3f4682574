/*
 * Turns the disease configurations into save records. Each record copies a disease's resource name
 * and its runtime storage, fetched from the Simulation singleton, into a list supplied by the
 * caller.
 */
using Components;
using GameManaging;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using Unity.Mathematics;
using ScriptableObjectDefinitions.Structs;
using System.Linq;
using Utility;
using UnityEngine.UI;
using System;
using System.Collections.Concurrent;
using Components.PeopleTag;
using Random = Unity.Mathematics.Random; // Fully-qualify UnityEngine.Random
using UnityEngine.Rendering;

namespace Systems
{
    /// <summary>
    /// Saving and loading system.
    /// </summary>
    public partial class SaveLoadSystem : SystemBase
    {
        /// <summary>
        /// The caller owns both collections. Records are added to the end of diseasesList without
        /// clearing it, in the same order as the diseases array.
        /// </summary>
        private void SaveLoadSystem_LambdaJob_23_Execute(ref NativeList<Utility.DiseaseSaveData> diseasesList, ref NativeArray<ScriptableObjectDefinitions.Structs.DiseaseConfiguration> diseases) {
            for (int i = 0; i < diseases.Length; i++)
            {
                // FakeNews entries get no record, so four configurations that include one FakeNews
                // entry yield three records.
                if (diseases[i].type == DiseaseType.FakeNews)
                {
                    continue;
                }
                // The state enum is stored as its int value, and expiredInDays is copied with
                // ToArray, so the record holds a managed array.
                diseasesList.Add(new Utility.DiseaseSaveData
                {
                    name = diseases[i].resource.name,
                    expiredInDays = Simulation.Instance.GetDiseaseStorage(diseases[i]).expiredInDays.ToArray(),
                    spreadingRange = Simulation.Instance.GetDiseaseStorage(diseases[i]).spreadingRange,
                    score = Simulation.Instance.GetDiseaseStorage(diseases[i]).score,
                    state = (int)Simulation.Instance.GetDiseaseStorage(diseases[i]).state,
                    invincibilityDays = Simulation.Instance.GetDiseaseStorage(diseases[i]).invincibilityDays,
                    effectDay = Simulation.Instance.GetDiseaseStorage(diseases[i]).effectDay,
                });
            }
        }
    }
}
