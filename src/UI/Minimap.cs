/*
 * Runs a minimap UI panel that shows a per-cell texture of the map, the camera's view footprint,
 * and pooled markers for alerts, wave components, wave fronts and entities. StartInit must run
 * first: it builds the pools, the texture and the shared pixel buffer, and sets the flag that lets
 * game-state updates through. On each game-state update, a camera change rotates the map and, one
 * frame later, re-projects the screen corners onto the ground. A minimap flag copies the shared
 * pixel buffer into the texture. Pointer events register the panel for per-frame UI updates,
 * publish the pointer's world position and hover state through static fields, and turn left clicks
 * and drags into queued player actions.
 */
using System.Collections.Generic;
using System.Linq;
using Components;
using Components.SingletonComponents;
using DG.Tweening;
using ScriptableObjectDefinitions;
using Systems;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;
using Systems.InputSystems.PlayerActionGroups;
using Debug = UnityEngine.Debug;

namespace UI
{
    public class Minimap : MonoBehaviour, IDragHandler, IResolutionUpdateHandler, IGameStateUpdateConsumer, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IUIUpdateHandler, IPointerUpHandler
    {
        /// <summary>
        /// Threshold compared against the squared distance the pointer moved between two drag
        /// events. A value of 4 means the pointer must move more than 2 pixels before a drag counts
        /// as a minimap click.
        /// </summary>
        public float minDrag;
     
        [SerializeField]
        private float _minDragTime = 0.4f;
        
        /// <summary>
        /// Pointer position over the minimap, converted to world units on the x/z ground axes, with
        /// y always 0. It is written by UpdatePosition and read by other code.
        /// </summary>
        public static float3 mousePosition;
        /// <summary>
        /// Set while the pointer is over the panel and cleared only when it has fully left it.
        /// </summary>
        public static bool isOver;
        
        [SerializeField]
        private MinimapAlertObject _minimapAlertObjectPrefab;
        [SerializeField]
        private MinimapObject _minimapWaveObjectPrefab;
        [SerializeField]
        private MinimapFrontObject _minimapWaveFrontObjectPrefab;
        [SerializeField]
        private MinimapImageObject _minimapImageObjectPrefab;
        
        [SerializeField]
        private Transform _container;
        [SerializeField]
        private Transform _nonMaskIndicatorsUnderMask;
        [SerializeField]
        private Transform _waveFrontsIndicators;
        [SerializeField]
        private Transform _alertIndicators;
        [SerializeField] 
        private Transform _nonMaskIndicatorOverMask;
        [SerializeField]
        private Transform _indicatorsMask;
        [SerializeField]
        private Button _northButton;
        [SerializeField]
        private RawImage _minimapImage;
        [SerializeField]
        private CustomVertexImage _customVertex;
        
        /// <summary>
        /// These fields stay unset until StartInit runs, and most public methods depend on them.
        /// </summary>
        private RectTransform _rectTransform;
        private EntityManager _entityManager;
        private Camera _camera;
        
        /// <summary>
        /// Side length of the playable map in world units, which is cellSize times
        /// playableMapCellSize. Position conversions map the range from minus half to plus half of
        /// this value onto the panel.
        /// </summary>
        private float _worldMapSize;
        private float _halfWorldMapSize;

        /// <summary>
        /// Cap, in world units, on how far each corner ray may reach when the view footprint is
        /// projected onto the ground.
        /// </summary>
        private const float MaxBorderRayLength = 400.0f;
        
        /// <summary>
        /// Ground-plane footprint of the last projected view as four x/z corners. It lets
        /// UpdateBounds skip rebuilding the outline when nothing moved.
        /// </summary>
        private float2x4 _lastBorderPoly;
        private Plane _groundPlane;
        
        private PointerEventData _eventData;
        private Vector2 _prevPos;

        private MinimapObjectsPool<MinimapAlertObject> _alertsPool;
        private MinimapObjectsPool<MinimapObject> _wavesPool;
        private MinimapObjectsPool<MinimapFrontObject> _waveFrontsPool;
        private MinimapObjectsPool<MinimapImageObject> _entityIndicatorsPool;

        /// <summary>
        /// Wave indicators and wave fronts are keyed by the pair (waveId, waveComponentId), so each
        /// wave component has at most one of each.
        /// </summary>
        Dictionary<int2, MinimapObject> _activeWavesIndicators;
        Dictionary<int2, MinimapFrontObject> _activeWaveFronts;
        private bool _inited;
        private bool _rotateMap;

        private Texture2D _minimapTexture;

        #region Setup

        /// <summary>
        /// Order matters here: the camera and the map sizes are needed by the position helpers, and
        /// the pools and dictionaries must exist before any Add or Remove call. _inited is set so
        /// game-state updates are processed only after setup.
        /// </summary>
        public void StartInit()
        {
            _entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            // The camera lives on the entity referenced by the MainCameraRoot singleton, so
            // exactly one such entity must exist when this runs.
            var query = ManualQueryCache.GetOrCacheQuery(_entityManager, new ComponentType[] { typeof(MainCameraRoot) });
            var cameraObj = _entityManager.GetComponentObject<Camera>(query.GetSingleton<MainCameraRoot>().camera);

            _rectTransform = transform as RectTransform;
            _camera = cameraObj;
            
            _eventData = new PointerEventData(EventSystem.current);
            _worldMapSize = GameState.CommonState.cellSize * GameState.CommonState.playableMapCellSize;
            _halfWorldMapSize = _worldMapSize / 2.0f;
            
            // Each pool is given the prefab, 10, and the parent transform its objects are placed
            // under. The parent decides whether a marker sits under or over the mask layer.
            _entityIndicatorsPool =
                MinimapObjectsPool<MinimapImageObject>.GetNewPool(_minimapImageObjectPrefab, 10,
                    _nonMaskIndicatorsUnderMask);
            
            _waveFrontsPool =
                MinimapObjectsPool<MinimapFrontObject>.GetNewPool(_minimapWaveFrontObjectPrefab, 10, _waveFrontsIndicators);
            
            _alertsPool =
                MinimapObjectsPool<MinimapAlertObject>.GetNewPool(_minimapAlertObjectPrefab, 10, _alertIndicators);
            
            _wavesPool =
                MinimapObjectsPool<MinimapObject>.GetNewPool(_minimapWaveObjectPrefab, 10, _nonMaskIndicatorOverMask);

            _activeWavesIndicators = new Dictionary<int2, MinimapObject>();
            _activeWaveFronts = new Dictionary<int2, MinimapFrontObject>();
            _inited = true;
            _rotateMap = true;
            _northButton.onClick.AddListener(OnNorthAlign);

            // Horizontal plane through the origin with an upward normal. UpdateBounds casts the
            // camera corner rays against it.
            _groundPlane = new Plane(math.up(), float3.zero);

            _minimapImage.gameObject.SetActive(false);
            _minimapImage.gameObject.SetActive(true);

            // The texture has one pixel per playable cell, so a 128-cell map gives a 128x128
            // texture. Point filtering keeps each cell a sharp square instead of blending
            // neighbours.
            int width = GameState.CommonState.playableMapCellSize;
            int height = GameState.CommonState.playableMapCellSize;
            _minimapTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            _minimapTexture.filterMode = FilterMode.Point;
            
            // The buffer is shared through GameState so other code can write cell colours into it.
            // Its length is width times height Color32 values, which matches the RGBA32 layout, so
            // UpdateTexture can load it as raw texture data unchanged. ClearMemory starts every
            // pixel at zero.
            GameState.MinimapPixelArray = 
                new NativeArray<Color32>(_minimapTexture.width * _minimapTexture.height, Allocator.Persistent, NativeArrayOptions.ClearMemory);

            _entityIndicatorHelper = MapIndicatorHelper<MinimapImageObject>.Initialize();
            
            _minimapImage.material.SetTexture("_BiomeTexture", _minimapTexture);
        }

        public void ToggleRotateState() => SetRotatesState(!_rotateMap);

        /// <summary>
        /// Turning rotation off snaps the map back to identity at once. Turning it on has no
        /// immediate effect, because the map only turns on the next camera update.
        /// </summary>
        public void SetRotatesState(bool value)
        {
            _rotateMap = value;
            if (!_rotateMap)
            {
                _container.rotation = quaternion.identity;
                UpdateMasksAndIndicatorsContainers(_container.position, _container.rotation);
            }
        }

        private void OnDestroy()
        {
            if (_alertsPool != null && _alertsPool.IsCreated)
                _alertsPool.Dispose();

            if (_wavesPool != null && _wavesPool.IsCreated)
                _wavesPool.Dispose();
            
            if(_entityIndicatorsPool is {IsCreated: true})
                _entityIndicatorsPool.Dispose();
        }

        #endregion

        /// <summary>
        /// Only the left button produces an action. The click is queued as a MinimapClick player
        /// action with -1 rather than handled here.
        /// </summary>
        private void MinimapHandle(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
                UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.MinimapClick, -1));
        }

        /// <summary>
        /// Only queues the CameraNorth action. The map itself turns later, when the resulting
        /// camera change arrives as a Camera update flag.
        /// </summary>
        void OnNorthAlign()
        {
            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.CameraNorth, -1);
        }

        /// <summary>
        /// Rotates the map about the screen axis by the camera's rotation, then copies the same
        /// transform to the overlay parents so they stay aligned with the map.
        /// </summary>
        private void Rotate()
        {
            _container.rotation = Quaternion.Euler(0,0, GameState.CommonState.cameraRotation);
            
            UpdateMasksAndIndicatorsContainers(_container.position, _container.rotation);
        }

        /// <summary>
        /// Converts a world length to panel units per axis, with a floor of minSize. For example,
        /// with a world size of 1000 and a panel width of 200, a 300-unit length becomes 60.
        /// </summary>
        private float2 WorldSizeToMinimap(float2 worldSize, float minSize = 0.0f)
        {
            var rect = _rectTransform.rect;
            var size = math.max((worldSize / _worldMapSize) * new float2(rect.width, rect.height), minSize);
            return size;
        }

        /// <summary>
        /// Maps a world position onto the whole panel rectangle, clamped to the map square. With a
        /// world size of 1000, the point (-500, 250) becomes (0, 0.75) of the panel size.
        /// </summary>
        private float2 WorldToMinimapRect(float2 worldPos)
        {
            var rect = _rectTransform.rect;
            var pos = math.clamp(worldPos + _halfWorldMapSize, 0.0f, _worldMapSize) / _worldMapSize;
            return pos * new float2(rect.width, rect.height);
        }

        /// <summary>
        /// Like WorldToMinimapRect, but it also pulls points back to a radius of 0.6 around the
        /// centre in normalised units. A map corner at (1, 1) lies about 0.707 from the centre, so
        /// it is moved to about (0.924, 0.924).
        /// </summary>
        private float2 WorldToMinimap(float2 worldPos)
        {
            var rect = _rectTransform.rect;
            var pos = math.clamp(worldPos + _halfWorldMapSize, 0.0f, _worldMapSize) / _worldMapSize;

            var fromCenter = pos - new float2(0.5f, 0.5f);
            if (math.length(fromCenter) > 0.6f)
                pos = new float2(0.5f, 0.5f) + math.normalize(fromCenter) * 0.6f;
            
            return pos * new float2(rect.width, rect.height);
        }

        /// <summary>
        /// Each call takes a new alert from the pool; alerts are not keyed or deduplicated. The
        /// callback given to Init puts the alert back into the pool when it fires.
        /// </summary>
        public void AddAlertIndicator(float2 worldPos)
        {
            var alert = _alertsPool.Get();
            var pos = WorldToMinimap(worldPos);
            alert.Init(worldPos, pos, (i) =>
            {
                _alertsPool.Return(i);
            });
        }

        /// <summary>
        /// Looks up the matching wave and component in the wave config. If no pair matches, the
        /// call does nothing.
        /// </summary>
        public void AddMinimapFront(float2 worldPos, int2 waveIdAndWaveComponentId)
        {
            for (var i = 0; i < GameState.WavesConfig.waves.Length; i++)
            {
                var wave = GameState.WavesConfig.waves[i];  
                if (wave.waveId != waveIdAndWaveComponentId.x)
                    continue;
                
                for (var j = 0; j < wave.waveComponents.Length; j++)
                {
                    var component = wave.waveComponents[j];
                    if (component.waveComponentId != waveIdAndWaveComponentId.y)
                        continue;
                    
                    var data = component.waveComponentDynamicData;
                    MinimapFrontObject front;

                    if (_activeWaveFronts.TryGetValue(waveIdAndWaveComponentId, out var found))
                    {
                        front = found;
                    }
                    else
                    {
                        front = _waveFrontsPool.Get();
                        _activeWaveFronts.Add(waveIdAndWaveComponentId, front);
                    }
                    
                    // The front's length is the component's point count times the cell size,
                    // converted to panel units. Only the x value is used as the front's size.
                    var size = WorldSizeToMinimap((data.pointsCount * (float)GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize));
                    // Fronts 50 panel units long or shorter return before Init, so they are not
                    // positioned or sized here.
                    if (size.x <= 50f)
                        return;
                    
                    float angle = 0;
                    // Turns the front according to the side its points come from. West, and any
                    // side not listed, keeps an angle of 0.
                    switch (data.pointGroupSide)
                    {
                        case WaveSide.North:
                            angle = -90;
                            break;
                        case WaveSide.South:
                            angle = 90;
                            break;
                        case WaveSide.East:
                            angle = 180;
                            break;
                        case WaveSide.West:
                            angle = 0;
                            break;
                    }

                    // With skipEdgeCheck set to true, ClampedToMinimap returns the position
                    // unchanged. The front is then placed with WorldToMinimapRect, so it is not
                    // pulled in by the radial limit.
                    worldPos = ClampedToMinimap(worldPos, true);

                    var pos = WorldToMinimapRect(worldPos);
                    front.Init(worldPos, pos, size.x, angle);
                    
                    return;
                }
            }
        }

        /// <summary>
        /// Unknown keys are ignored. A known key is taken out of the dictionary before its object
        /// goes back to the pool.
        /// </summary>
        public void RemoveMinimapFront(int2 waveIdAndWaveComponentId)
        {
            if(!_activeWaveFronts.ContainsKey(waveIdAndWaveComponentId))
                return;
            var front = _activeWaveFronts[waveIdAndWaveComponentId];
            _activeWaveFronts.Remove(waveIdAndWaveComponentId);
            _waveFrontsPool.Return(front);
        }
        
        /// <summary>
        /// Called repeatedly for the same key, this reuses and repositions one indicator. Corner
        /// positions are pulled inward first, then the radial limit of WorldToMinimap applies.
        /// </summary>
        public void TryAddWaveIndicator(float2 worldPos, int2 waveIdAndWaveComponentId)
        {
            worldPos = ClampedToMinimap(worldPos, false);
            
            MinimapObject indicator;

            if (_activeWavesIndicators.TryGetValue(waveIdAndWaveComponentId, out var found))
            {
                indicator = found;
            }
            else
            {
                indicator = _wavesPool.Get();
                _activeWavesIndicators.Add(waveIdAndWaveComponentId, indicator);
            }

            var pos = WorldToMinimap(worldPos);
            indicator.Init(worldPos, pos);
        }
        
        public void RemoveWaveIndicator(int2 waveIdAndWaveComponentId)
        {
            if(!_activeWavesIndicators.ContainsKey(waveIdAndWaveComponentId))
                return;
            var indicator = _activeWavesIndicators[waveIdAndWaveComponentId];
            _activeWavesIndicators.Remove(waveIdAndWaveComponentId);
            _wavesPool.Return(indicator);
        }

        /// <summary>
        /// The helper tracks which indicator belongs to each entity. BumpRefresh marks the pair as
        /// refreshed, which is what lets RemoveDestroyedEntityIndicators later tell stale entities
        /// apart.
        /// </summary>
        public void AddOrUpdateEntityIndicator(Entity entity, float2 worldPos, MapIndicatorData data)
        {
            MinimapImageObject indicator;
            bool exist = _entityIndicatorHelper.IndicatorExist(entity, out indicator);
            if (!exist)
            {
                indicator = _entityIndicatorsPool.Get();
            }

            var pos = WorldToMinimap(worldPos);
            indicator.Init(data, worldPos, pos);
            _entityIndicatorHelper.BumpRefresh(entity, indicator);
        }
        
        /// <summary>
        /// Builds the set of every (waveId, waveComponentId) pair in the current wave config. If
        /// the config is not created, the set is empty and every wave indicator is removed.
        /// </summary>
        public void RemoveObsoleteWaveIndicatorsAndFronts()
        {
            var actualIndicators = new NativeParallelHashSet<int2>(1, Allocator.Temp);
            if (GameState.WavesConfig.IsCreated && GameState.WavesConfig.waves.IsCreated)
            {
                for (int i = 0; i < GameState.WavesConfig.waves.Length; i++)
                {
                    var waveId = GameState.WavesConfig.waves[i].waveId;
                    var waveComponents = GameState.WavesConfig.waves[i].waveComponents;
                    for (int j = 0; j < waveComponents.Length; j++)
                    {
                        actualIndicators.Add(new int2(waveId, waveComponents[j].waveComponentId));
                    }
                }
            }

            // The keys are copied to an array because RemoveWaveIndicator changes the dictionary
            // inside the loop. Fronts are checked only for keys that also have a wave indicator.
            var wavesKeys = _activeWavesIndicators.Keys.ToArray();
            foreach (var waveId in wavesKeys)
            {
                if (!actualIndicators.Contains(waveId))
                {
                    RemoveWaveIndicator(waveId);
                    if (_activeWaveFronts.ContainsKey(waveId))
                    {
                        RemoveMinimapFront(waveId);
                    }
                }
            }
            actualIndicators.Dispose();
        }
        
        /// <summary>
        /// Keeps the indicators whose wave appears in GameState.ActiveWavesId and removes the rest,
        /// together with any front under the same key. The working set is a copy, so removing from
        /// the dictionary during the loop is allowed.
        /// </summary>
        public void RemoveAllNotActiveWavesInConfigIndicators()
        {
            var actualIndicators = _activeWavesIndicators.Keys.ToHashSet();
            
            foreach (var wave in GameState.WavesConfig.waves)
            {
                if (!GameState.ActiveWavesId.ContainsKey(wave.waveId))
                    continue;
                
                foreach (var waveComponent in wave.waveComponents)
                {
                    var key = new int2(wave.waveId, waveComponent.waveComponentId);
                    if (actualIndicators.Contains(key))
                        actualIndicators.Remove(key);
                }
            }

            foreach (var notActiveWave in actualIndicators)
            {
                RemoveWaveIndicator(notActiveWave);
                if (_activeWaveFronts.ContainsKey(notActiveWave))
                {
                    RemoveMinimapFront(notActiveWave);
                }
            }
        }

        /// <summary>
        /// Returns to the pool each indicator that the helper's GetDestroyed reports. A null result
        /// means nothing is done.
        /// </summary>
        public void RemoveDestroyedEntityIndicators()
        {
            var indicators = _entityIndicatorHelper.GetDestroyed();
            if(indicators is null)
                return;
            
            foreach (var obsoleteIndicator in indicators)
            {
                _entityIndicatorsPool.Return(obsoleteIndicator);
            }
        }

        /// <summary>
        /// _prevPos is updated on every drag event, so the distance test measures the movement
        /// since the previous event, not since the press.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            var curPos = _prevPos;
            _prevPos = eventData.position;
            _dragTimer = _minDragTime;
            
            if((eventData.position - curPos).sqrMagnitude <= minDrag || _dragTimer <= 0.0f)
                return;
            
            _eventData = eventData;
            MinimapHandle(_eventData);
        }
        
        public void OnResolutionUpdate()
        {
            UpdateMasksAndIndicatorsContainers(_container.position, _container.rotation);
        }

        /// <summary>
        /// Copies the map container's position and rotation to the unmasked overlay parents and to
        /// the mask, so markers under them turn with the map.
        /// </summary>
        private void UpdateMasksAndIndicatorsContainers(Vector3 pos, Quaternion rot)
        {
            _nonMaskIndicatorOverMask.position = pos;
            _nonMaskIndicatorOverMask.rotation = rot;
            
            _nonMaskIndicatorsUnderMask.position = pos;
            _nonMaskIndicatorsUnderMask.rotation = rot;
       
            _indicatorsMask.position = pos;
            _indicatorsMask.rotation = rot;
            
        }
        
        /// <summary>
        /// Acts only near a corner, where both x and y are within 10% of the map size from an edge.
        /// For a 1000-unit map (half 500, delta 100), the point (480, -450) is clamped to (400,
        /// -400). Points near only one edge are left unchanged. halfMapSize uses integer division.
        /// </summary>
        private float2 ClampedToMinimap(float2 worldPos, bool skipEdgeCheck)
        {
            int mapSize = GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize * GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
            int halfMapSize = mapSize/2;
            var delta = mapSize * 0.1f;
            if (!skipEdgeCheck)
            {
                if (math.abs(worldPos.y - halfMapSize) < delta || math.abs(-halfMapSize - worldPos.y) < delta)
                {
                    if (math.abs(worldPos.x - halfMapSize) < delta || math.abs(-halfMapSize - worldPos.x) < delta)
                    {
                        worldPos = math.clamp(worldPos, new float2(-halfMapSize, -halfMapSize) + delta, new float2(halfMapSize, halfMapSize) - delta);
                    }
                }
            }

            return worldPos;
        }
        
        /// <summary>
        /// Returns until StartInit has run. The camera flag rotates the map if rotation is enabled
        /// and schedules the outline update for the next frame. The minimap flag reloads the
        /// texture.
        /// </summary>
        public void GameStateUpdateConsume()
        {
            if (!_inited)
                return;
            
            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Camera))
            {
                if(_rotateMap)
                    Rotate();
                
                UIUpdater.CreateDelayedTaskForFrames(UpdateBounds,1);
            }
            
            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Minimap))
            {
                UpdateTexture();
            }
        }
        
        /// <summary>
        /// Copies the shared pixel buffer into the texture, and Apply uploads it to the GPU. If the
        /// buffer is not created, the texture keeps its previous contents.
        /// </summary>
        private void UpdateTexture()
        {
            if (!GameState.MinimapPixelArray.IsCreated)
                return;
            
            _minimapTexture.LoadRawTextureData(GameState.MinimapPixelArray);
            _minimapTexture.Apply();
        }

        private void UpdateBounds()
        {
            if (_groundPlane.Equals(null))
            {
                Debug.LogError("Ground plane is undefended.");
                return;
            }
            
            // Rays through the four viewport corners, in the order bottom-left, top-left,
            // top-right, bottom-right, which sets the vertex order of the outline.
            Ray ray0 = _camera.ViewportPointToRay(new float3(0.0f, 0.0f, 0.0f));
            Ray ray1 = _camera.ViewportPointToRay(new float3(0.0f, 1.0f, 0.0f));
            Ray ray2 = _camera.ViewportPointToRay(new float3(1.0f, 1.0f, 0.0f));
            Ray ray3 = _camera.ViewportPointToRay(new float3(1.0f, 0.0f, 0.0f));

            float dist0;
            _groundPlane.Raycast(ray0, out dist0);
            float dist1;
            _groundPlane.Raycast(ray1, out dist1);
            float dist2;
            _groundPlane.Raycast(ray2, out dist2);
            float dist3;
            _groundPlane.Raycast(ray3, out dist3);
            
            // A negative hit distance, which comes from a plane hit behind the camera, is replaced
            // by the cap. Every distance is then kept between 0 and 400 units, so rays near the
            // horizon end at a finite point.
            if (dist0 < 0) dist0 = MaxBorderRayLength;
            if (dist1 < 0) dist1 = MaxBorderRayLength;
            if (dist2 < 0) dist2 = MaxBorderRayLength;
            if (dist3 < 0) dist3 = MaxBorderRayLength;
            
            dist0 = math.clamp(dist0, 0.0f, MaxBorderRayLength);
            dist1 = math.clamp(dist1, 0.0f, MaxBorderRayLength);
            dist2 = math.clamp(dist2, 0.0f, MaxBorderRayLength);
            dist3 = math.clamp(dist3, 0.0f, MaxBorderRayLength);
            
            float2x4 newBorderPoly = new float2x4(((float3)ray0.GetPoint(dist0)).xz, 
                ((float3)ray1.GetPoint(dist1)).xz, 
                ((float3)ray2.GetPoint(dist2)).xz, 
                ((float3)ray3.GetPoint(dist3)).xz);

            // If all four corners match the previous frame, the mesh rebuild is skipped.
            if (math.all(_lastBorderPoly.c0 == newBorderPoly.c0)
                && math.all(_lastBorderPoly.c1 == newBorderPoly.c1)
                && math.all(_lastBorderPoly.c2 == newBorderPoly.c2)
                && math.all(_lastBorderPoly.c3 == newBorderPoly.c3))
            {
                return;
            }
            
            _lastBorderPoly = newBorderPoly;
            
            int cellSize = GameState.CommonState.cellSize;
            
            // Snaps each ground corner to a cell index. With a cell size of 10, the point (125,
            // -37) becomes (12, -4).
            float2 pos0 = new float2(math.floor(newBorderPoly.c0.x / cellSize), math.floor(newBorderPoly.c0.y / cellSize));
            float2 pos1 = new float2(math.floor(newBorderPoly.c1.x / cellSize), math.floor(newBorderPoly.c1.y / cellSize));
            float2 pos2 = new float2(math.floor(newBorderPoly.c2.x / cellSize), math.floor(newBorderPoly.c2.y / cellSize));
            float2 pos3 = new float2(math.floor(newBorderPoly.c3.x / cellSize), math.floor(newBorderPoly.c3.y / cellSize));

            // Converts cell indices to image units by multiplying by the image width over the cell
            // count. With a width of 256 and 128 cells, (12, -4) becomes (24, -8).
            float2x4 newBorderPolyCells = new float2x4(pos0, pos1, pos2, pos3) 
                                          * _minimapImage.rectTransform.rect.width
                                          / GameState.CommonState.playableMapCellSize;

            // SetAllDirty makes the custom graphic rebuild its mesh from the new vertices.
            _customVertex.SetVertexes(newBorderPolyCells.c0, newBorderPolyCells.c1, newBorderPolyCells.c2, newBorderPolyCells.c3);
            _customVertex.SetAllDirty();
        }

        #region Work

        /// <summary>
        /// Registers for OnUiUpdate calls while hovered and sets GameState.UpdateFromUI.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            UIUpdater.AddElementToUpdate(this);
            isOver = true;
            GameState.UpdateFromUI = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Moving onto a child element does not count as leaving, so registration and hover
            // state survive until the pointer has fully exited.
            if (!eventData.fullyExited)
                return;
            
            UIUpdater.RemoveElementFromUpdate(this);
            
            isOver = false;
            _dragTimer = 0.0f;
            GameState.UpdateFromUI = true;
        }
        
        public void OnPointerClick(PointerEventData eventData)
        {
            MinimapHandle(eventData);
        }

        #endregion

        /// <summary>
        /// Grows each UI frame while positive and is reset to 0 on pointer up and on a full exit.
        /// </summary>
        private float _dragTimer;
        private MapIndicatorHelper<MinimapImageObject> _entityIndicatorHelper;

        /// <summary>
        /// Runs only while the panel is registered with UIUpdater, which is between pointer enter
        /// and a full exit.
        /// </summary>
        public void OnUiUpdate()
        {
            UpdatePosition();
            if (_dragTimer > 0.0f)
                _dragTimer += Time.unscaledDeltaTime;
        }
        
        private void UpdatePosition()
        {
            // The local point is shifted by half the panel size and scaled by world size over
            // panel width on both axes. With a width and height of 200, a world size of 1000 and a
            // local point of (150, 50), the result is (250, 0, -250).
            if(RectTransformUtility.ScreenPointToLocalPointInRectangle(_rectTransform, Input.mousePosition, null, out Vector2 localPoint))
            {
                Rect rect = _rectTransform.rect;
                mousePosition = new float3(localPoint.x - rect.width / 2f, 0f, localPoint.y - rect.height / 2f) * (_worldMapSize / rect.width);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _dragTimer = 0.0f;
        }
    }
}
