/*
 * Keeps a static set of objects that consume game-state updates and calls each one whenever the
 * game-state update flag is positive. When the system starts running, it gathers every active
 * MonoBehaviour in the scene that implements the consumer interface, initialises and registers
 * each one, and then creates UIInitedSingleton. Other code can add or remove consumers through the
 * static methods.
 */
using System.Collections.Generic;
using System.Linq;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Systems.ComponentSystemGroups;
using Unity.Entities;
using Unity.Entities.UniversalDelegates;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

namespace Systems.GameStateSystems
{
    [UpdateInGroup(typeof(GameplayInitializationSystemsGroup))]
    [UpdateAfter(typeof(GameStateUpdateHandler))]
    public partial class UIUpdateHandler : SystemBaseSimulation
    {
        private UI.New.UIViewManager _uiViewManager;


        /// <summary>
        /// Static and shared by every caller of the add/remove methods. It is null until
        /// OnCreateSimulation runs, so registering earlier throws.
        /// </summary>
        private static HashSet<IGameStateUpdateConsumer> _updateConsumers;



        protected override void OnCreateSimulation()
        {
            _updateConsumers = new HashSet<IGameStateUpdateConsumer>();

            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<BuildingCacheSingleton>();
            RequireSingletonForUpdate<UILoadedSingleton>();
            RequireSingletonForUpdate<CurrentWood>();
            RequireSingletonForUpdate<CurrentStone>();
            RequireSingletonForUpdate<CurrentIron>();
            RequireSingletonForUpdate<CurrentMoney>();
            RequireSingletonForUpdate<CurrentFood>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<MainCameraRoot>();
        }

        protected override void OnStartRunning()
        {
            // Cleared on every start so that consumers from a previous run are not kept.
            _updateConsumers.Clear();

            var initList = GameObject.FindObjectsOfType<MonoBehaviour>().OfType<IGameStateUpdateConsumer>();
            GridButtonCreator.Init();
            
            foreach (var consumer in initList)
            {
                // Each consumer is initialised before it is registered. A HashSet ignores any
                // duplicate registration.
                consumer.StartInit();
                GameStateUpdateAddConsumer(consumer);
            }

            // This is created only after every scene consumer has been initialised, so systems
            // waiting on it see a ready UI.
            EntityManager.CreateEntity(typeof(Components.SingletonComponents.UIInitedSingleton));
        }

        
        

        protected override void OnUpdateSimulation()
        {
            // A zero or negative flag means nothing changed, so no consumer is called this frame.
            if (GameState.UpdateFlag <= 0)
                return;

            foreach (var updateConsumer in _updateConsumers)
            {
                updateConsumer.GameStateUpdateConsume();
            }
        }

       
       

        public static void GameStateUpdateAddConsumer(IGameStateUpdateConsumer consumer)
        {
            _updateConsumers.Add(consumer);
        }

        
        /// <summary>
        /// Removing an unregistered consumer does nothing.
        /// </summary>
        public static void GameStateUpdateRemoveConsumer(IGameStateUpdateConsumer consumer)
        {
            if(_updateConsumers.Contains(consumer))
                _updateConsumers.Remove(consumer);
        }
    }
}
