/*
 * Recomputes game statistics on each rare tick by running several main-thread entity queries that
 * add values into local totals. It then writes the population count, daily spirit production and
 * army capacity into GameDataHandler.Instance.GameStatistics. Each total starts at zero on every
 * call, so nothing carries over between ticks.
 */
using System;
using Components;
using Components.RawComponents;
using Components.Structs;
using Components.StructurePartsComponents;
using Components.SummonComponents;
using Components.SummonComponents.Summons;
using Components.SummonComponents.Tags;
using Components.Tags;
using Controllers.UpdateBehaviours;
using Data;
using Document;
using Manager;
using Systems.ComponentSystemGroups;
using Systems.ConstructionSystems;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;
using Utility;
using Utility.EnumsStorage;
using Pair = Utility.Pair;
using Random = Unity.Mathematics.Random;

namespace Systems.GameStateSystems
{
   [UpdateInGroup(typeof(GameplayInitializationSystemsGroup))]
   [UpdateAfter(typeof(ConstructionSystem))]
   public partial class GameStateUpdateHandler : SystemBaseSimulation
   {
      protected override void OnDoingRareTick()
      {
         #region Unit Counter

         int armyUnitsCount = 0;
         
         // Run executes the lambda synchronously on the main thread, which lets it add into the
         // captured local counter.
         Entities.ForEach((Entity e, in PriceBase priceBase, in ObjectId objectId) =>
         {
            if (objectId.value == 330)
            {
               return;
            }

            // Population adds each unit's people price, not one per entity, so a unit costing 2
            // people adds 2.
            armyUnitsCount += priceBase.Value(false).peoplePrice;
         }).Run();

         int inTrainingCount = 0;

         Entities.ForEach((Entity e, DynamicBuffer<UnitTrainingProcess> unitTrainingProcess) =>
         {
            for (int i = 0; i < unitTrainingProcess.Length; i++)
            {
               // Each queued training entry counts itself plus its ghosts, so an entry with
               // GhostsLength 3 adds 4.
               inTrainingCount += 1 + unitTrainingProcess[i].GhostsLength;
            }
         }).Run();

         // Units already present and units still in training are added into one population figure.
         GameDataHandler.Instance.GameStatistics.AlivePopulationCount = armyUnitsCount + inTrainingCount;

         #endregion

         #region Daily Calculation

         float spiritProduceValue = 0;
         
         Entities.ForEach((Entity e, in ProducerBase producer) =>
         {
            if (producer.value.Value.type == ResourceType.Spirit)
            {
               // Each spirit producer adds its minimum output divided by its produce speed; for
               // example, 10 over 2 adds 5.
               spiritProduceValue += producer.value.Value.minimumProduceCount / producer.value.Value.produceSpeed;
            }
         }).Run();

         GameDataHandler.Instance.GameStatistics.DailySpiritProductionValue = spiritProduceValue;

         #endregion

         #region Army Limit

         int armyLimit = 0;
         
         Entities.ForEach((Entity e, in UndeadArmyLimiter limiter) =>
         {
            armyLimit += limiter.capacity;
         }).Run();
         
         // The summed capacity of every UndeadArmyLimiter is stored under AwakenedSkeletonCount.
         GameDataHandler.Instance.GameStatistics.AwakenedSkeletonCount = armyLimit;

         #endregion

         #region Spreader Limit

         int spreaderLimit = 0;
         
         Entities.ForEach((Entity e, in CursedSpreaderLimiter curseSpreaderLimit) =>
         {
            spreaderLimit += curseSpreaderLimit.Limit;
         }).Run();

         #endregion

         #region Army Limit Recount

         Entities.ForEach((Entity e, in UndeadArmyLimiter limiter) =>
         {
            armyLimit += limiter.capacity;
         }).Run();

         #endregion
      }
   }
}
