/*
 * Drives the mouse cursor from a cursor-view singleton and from scene-loading state each frame, in
 * the initialization group ahead of GameWorldLoaderSystem. Other code writes the wanted view type
 * into GameCursorSingleton. This system makes sure that singleton exists, reads it, and applies
 * the matching texture and hotspot from the current settings singleton. While a scene load or
 * unload runs, it instead cycles through the loading animation frames, with elapsed time kept in
 * _animationTime. When loading stops, it restores the view from the singleton.
 */
using Components.SingletonComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UI;
using Unity.Transforms;
using UnityEngine;
using Utility.EnumsStorage;
using Utility.InterfacesStorage;
using Attributes;
using ScriptableObjectDefinitions;

namespace Systems
{
    [UpdateBefore(typeof(GameWorldLoaderSystem))]
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class GameCursorSystem : SystemBase, IReloadableSystem
    {
        /// <summary>
        /// Last view applied from the singleton; the idle path compares against it so SetCursor is
        /// called only when the wanted view changes.
        /// </summary>
        private CursorViewType _cursorViewType;

        private EntityQuery _loadSceneQuery;
        private EntityQuery _unloadSceneQuery;
        
        /// <summary>
        /// Elapsed seconds of the loading animation; a negative value (-1) means no animation is
        /// playing, and zero or more means it is running.
        /// </summary>
        private float _animationTime;

        /// <summary>
        /// Read-write query over GameCursorSingleton, used to write its initial value.
        /// </summary>
        private EntityQuery __query_0;
        /// <summary>
        /// Read-only query used every update to read the wanted view type.
        /// </summary>
        private EntityQuery __query_1;
        
        [ExcludeFromDocs]
        protected override void OnCreate()
        {
            base.OnCreate();
            // The system updates only while a settings singleton exists, so the GetSingleton calls
            // in OnStartRunning and OnUpdate can rely on it.
            RequireSingletonForUpdate<Components.SingletonComponents.CurrentSettingsSingleton>();
            InitializeCursorSingletonLazy();

            // Counts as loading while any entity carries both the load data and its in-progress
            // marker; the unload query works the same way.
            _loadSceneQuery = GetEntityQuery(typeof(Components.RawComponents.LoadSceneData), typeof(Components.RawComponents.LoadSceneInProgress));
            _unloadSceneQuery = GetEntityQuery(typeof(Components.RawComponents.UnloadSceneData), typeof(Components.RawComponents.UnloadSceneInProgress));
            
            // Start with no animation, so the first loading frame takes the start-animation
            // branch.
            _animationTime = -1f;
        }

        /// <summary>
        /// Creates the cursor singleton with the Default view if none exists; it is also called
        /// every update, so the singleton is recreated if it has been removed.
        /// </summary>
        private void InitializeCursorSingletonLazy()
        {
            if (!HasSingleton<Components.SingletonComponents.GameCursorSingleton>())
            {
                EntityManager entityManager = EntityManager;
                entityManager.CreateEntity(typeof(Components.SingletonComponents.GameCursorSingleton));
                
                __query_0.SetSingleton(new Components.SingletonComponents.GameCursorSingleton() { cursorViewType = CursorViewType.Default });
            }
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            base.OnStartRunning();

            GameWorldSettings gameWorldSettings = this.GetSingleton<Components.SingletonComponents.CurrentSettingsSingleton>().globalSettings.data;
            // Shows the default cursor as soon as the system starts running, before any view has
            // been requested.
            Cursor.SetCursor(gameWorldSettings.defaultCursor, gameWorldSettings.defaultCursorHotspot, CursorMode.Auto);
        }

        [ExcludeFromDocs]
        protected override void OnUpdate()
        {
            InitializeCursorSingletonLazy();

            // && binds tighter than ||, so this reads as (begin-loading singleton present and
            // progress bar in progress) or any scene load in progress or any scene unload in
            // progress.
            bool isLoading = HasSingleton<Components.SingletonComponents.BeginGameWorldLoadingSingleton>() && LoadingProgressBar.inProgress ||
                             !_loadSceneQuery.IsEmpty || !_unloadSceneQuery.IsEmpty;

            bool hasAnimation = this._animationTime >= 0.0f;

            // Packs the two flags into 0..3: loading adds 1 and a running animation adds 2. For
            // example, loading with the animation already running gives 3, and loading just
            // finished while animating gives 2.
            int casePicker = (isLoading ? 1 : 0) + 2 * (hasAnimation ? 1 : 0);
            
            Components.SingletonComponents.GameCursorSingleton gameCursorSingleton = __query_1.GetSingleton<Components.SingletonComponents.GameCursorSingleton>();

            GameWorldSettings gameWorldSettings = this.GetSingleton<Components.SingletonComponents.CurrentSettingsSingleton>().globalSettings.data;
            
            // Invoke custom cursor
            switch (casePicker)
            {
                // No load, no animation. Cursor changed
                case 0:

                    // Nothing changed since the last applied view, so the cursor is left as is.
                    if (_cursorViewType == gameCursorSingleton.cursorViewType)
                        return;
                    
                    // A view type not listed here leaves the cursor unchanged, but it is still
                    // recorded below.
                    switch (gameCursorSingleton.cursorViewType)
                    {
                        case CursorViewType.Default:
                            Cursor.SetCursor(gameWorldSettings.defaultCursor, gameWorldSettings.defaultCursorHotspot, CursorMode.Auto);
                            break;
                        case CursorViewType.Target:
                            Cursor.SetCursor(gameWorldSettings.targetCursor, gameWorldSettings.targetCursorHotspot, CursorMode.Auto);
                            break;
                        case CursorViewType.InputTower:
                            Cursor.SetCursor(gameWorldSettings.inputTowerCursor, gameWorldSettings.inputTowerCursorHotspot, CursorMode.Auto);
                            break;
                        case CursorViewType.Load:
                            Cursor.SetCursor(gameWorldSettings.loadCursor, gameWorldSettings.loadCursorHotspot, CursorMode.Auto);
                            break;
                        case CursorViewType.Interaction:
                            Cursor.SetCursor(gameWorldSettings.interactionCursor, gameWorldSettings.interactionCursorHotspot, CursorMode.Auto);
                            break;
                    }

                    _cursorViewType = gameCursorSingleton.cursorViewType;
                    
                    break;
                
                // Has load and no animation. Start Animation
                case 1:

                    // Time zero marks the animation as running, so the next loading frame goes to
                    // case 3. The first frame is shown at once, and _cursorViewType is left
                    // untouched.
                    this._animationTime = 0.0f;
                    Cursor.SetCursor(gameWorldSettings.loadCursorAnimations[0], gameWorldSettings.loadCursorHotspot, CursorMode.Auto);
                    
                    break;
                
                // No load and has animation. End Animation
                case 2:

                    // Stops the animation. The singleton's view is applied without the change
                    // check, because the load frames replaced the cursor whatever _cursorViewType
                    // held.
                    this._animationTime = -1.0f;
                    switch (gameCursorSingleton.cursorViewType)
                    {
                        case CursorViewType.Default:
                            Cursor.SetCursor(gameWorldSettings.defaultCursor, gameWorldSettings.defaultCursorHotspot, CursorMode.Auto);
                            break;
                        case CursorViewType.Target:
                            Cursor.SetCursor(gameWorldSettings.targetCursor, gameWorldSettings.targetCursorHotspot, CursorMode.Auto);
                            break;
                        case CursorViewType.InputTower:
                            Cursor.SetCursor(gameWorldSettings.inputTowerCursor, gameWorldSettings.inputTowerCursorHotspot, CursorMode.Auto);
                            break;
                        case CursorViewType.Load:
                            Cursor.SetCursor(gameWorldSettings.loadCursor, gameWorldSettings.loadCursorHotspot, CursorMode.Auto);
                            break;
                        case CursorViewType.Interaction:
                            Cursor.SetCursor(gameWorldSettings.interactionCursor, gameWorldSettings.interactionCursorHotspot, CursorMode.Auto);
                            break;
                    }

                    _cursorViewType = gameCursorSingleton.cursorViewType;
                    
                    break;
                
                // has load and has animation. Update Animation
                case 3:

                    this._animationTime += Time.DeltaTime;
                    // Whole frames elapsed, wrapped by the frame count. With 0.1 s per frame and 4
                    // frames, 0.25 s gives floor(2.5) = 2, so frame 2. At 0.45 s, 4 % 4 = 0 loops
                    // back to the first frame.
                    int frame = ((int) math.floor(this._animationTime / gameWorldSettings.loadCursorAnimationTimePerFrame)) % gameWorldSettings.loadCursorAnimations.Count;
                    Cursor.SetCursor(gameWorldSettings.loadCursorAnimations[frame], gameWorldSettings.loadCursorHotspot, CursorMode.Auto);
                    break;
            }
        }
        
        /// <summary>
        /// Lets IReloadableSystem callers run the destroy step on demand.
        /// </summary>
        public void ManualDestroy()
        {
            this.OnDestroy();
        }

        /// <summary>
        /// Lets IReloadableSystem callers rerun creation, which rebuilds the scene queries, ensures
        /// the singleton and resets the animation.
        /// </summary>
        public void ManualCreate()
        {
            OnCreate();
        }

        /// <summary>
        /// Builds the two GameCursorSingleton queries used elsewhere: the first read-write for
        /// setting the initial value, the second read-only for per-frame reads.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            __query_0 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadWrite<GameCursorSingleton>(),
                },
                Any = new ComponentType[]
                {
                },
                None = new ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default
            });
            __query_1 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<GameCursorSingleton>(),
                },
                Any = new ComponentType[]
                {
                },
                None = new ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default
            });
        }
    }
}
