/*
 * Records indicator show/hide requests and checks whether an indicator is already present. Each
 * Add/Remove helper creates a fresh entity through the supplied command wrapper and attaches one
 * request component, with Show set to true or false. A remove request therefore deletes nothing
 * itself; whichever system reads IndicatorRequest or UiIndicatorRequest acts on it. The two Has*
 * helpers are read-only lookups on the entity held by an IndicatorReference.
 */
using Components;
using Components.RawComponents;
using Utility.EnumsStorage;
using Utility.EntityCommands;
using Unity.Entities;
using Unity.Mathematics;
using UI.HelpersStorage;

namespace Systems.IndicatorsSystems
{
    public static class IndicatorsUtility
    {
        /// <summary>
        /// Queues a request to show a world indicator of the given type on the target. Calling it
        /// twice queues two separate request entities.
        /// </summary>
        public static void AddIndicator<T>(T commands, IndicatorType type, Entity target) where T : IEntityCommands
        {
            var eIndicator = commands.CreateEntity();
            commands.AddComponent(eIndicator, new IndicatorRequest
            {
                Show = true,
                Target = target,
                Type = type
            });
        }

        /// <summary>
        /// Same request shape as AddIndicator, but with Show false so the consumer hides the
        /// indicator instead.
        /// </summary>
        public static void RemoveIndicator<T>(T commands, IndicatorType type, Entity target) where T : IEntityCommands
        {
            var eIndicator = commands.CreateEntity();
            commands.AddComponent(eIndicator, new IndicatorRequest
            {
                Show = false,
                Target = target,
                Type = type
            });
        }

        /// <summary>
        /// additionalData defaults to 0 and is passed through unchanged to the request constructor.
        /// </summary>
        public static void AddUiIndicator<T>(T commands, UIIndicatorType uiIndicatorType, Entity target, int additionalData = 0) where T : IEntityCommands
        {
            var eIndicator = commands.CreateEntity();

            var request = new UiIndicatorRequest(uiIndicatorType, target, additionalData, true);
            commands.AddComponent(eIndicator, request);
        }

        public static void RemoveUiIndicator<T>(T commands, UIIndicatorType uiIndicatorType, Entity target, int additionalData = 0) where T : IEntityCommands
        {
            var eIndicator = commands.CreateEntity();
            var request = new UiIndicatorRequest(uiIndicatorType, target, additionalData, false);
            commands.AddComponent(eIndicator, request);
        }


        /// <summary>
        /// This overload anchors the UI indicator to a world position rather than an entity and
        /// carries a cooldown value instead of additional data.
        /// </summary>
        public static void AddUiIndicator<T>(T commands, UIIndicatorType uiIndicatorType, float2 worldPosition, float cooldown) where T : IEntityCommands
        {
            var eIndicator = commands.CreateEntity();
            var request = new UiIndicatorRequest(uiIndicatorType, worldPosition, cooldown, true);
            commands.AddComponent(eIndicator, request);
        }

        /// <summary>
        /// Returns true when a child of the indicator entity has an IndicatorViewType equal to the
        /// requested type. Returns false if the indicator entity has no LinkedEntityGroup.
        /// </summary>
        public static bool HasIndicatorBuilding(IndicatorType indicator, IndicatorReference indicatorReference, BufferFromEntity<LinkedEntityGroup> linkedEntityGroupData, ComponentDataFromEntity<IndicatorViewType> indicatorViewTypeData)
        {
            var indicatorEntity = indicatorReference.IndicatorEntity;
            if (!linkedEntityGroupData.HasComponent(indicatorEntity))
                return false;

            var groups = linkedEntityGroupData[indicatorEntity];
            // Starts at 1 because element 0 of a LinkedEntityGroup is the root entity itself, not
            // a spawned view.
            for (int i = 1; i < groups.Length; i++)
            {
                if (indicatorViewTypeData.HasComponent(groups[i].Value) && indicatorViewTypeData[groups[i].Value].Value == indicator)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the indicator entity's IndicatorPool buffer holds an element of the
        /// requested type. A missing buffer counts as not present.
        /// </summary>
        public static bool HasIndicatorUnit(IndicatorType indicator, IndicatorReference indicatorReference, BufferFromEntity<IndicatorPool> indicatorsPoolData)
        {
            var indicatorEntity = indicatorReference.IndicatorEntity;
            if (!indicatorsPoolData.HasComponent(indicatorEntity))
                return false;
            var pools = indicatorsPoolData[indicatorEntity];
            for (int i = 0; i < pools.Length; i++)
            {
                if (pools[i].Type == indicator)
                    return true;
            }
            return false;
        }
    }
}
