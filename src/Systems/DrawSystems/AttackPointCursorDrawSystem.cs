/*
 * Shows a ground circle under the cursor while a sandbox spawn or a point attack is pending, and
 * removes it when neither applies. Each update asks HasActiveCursor for a radius and a 2D
 * position. If one applies, the system reuses the existing GroundAttackArea entity or instantiates
 * one from the prefab map, recolours the material through UpdateColor, writes the radius into the
 * shader and moves the entity. The material is cached in a field across frames, cleared when the
 * system starts running, and fetched from a visual entity before its first use.
 */
using Attributes;
using Components;
using Systems.GameStateSystems;
using Unity.Entities;
using Unity.Mathematics;
using ScriptableObjectDefinitions;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using Utility;
using Utility.EnumsStorage;
using Systems.InputSystems;
using Components.SingletonComponents;

namespace Systems.DrawSystems
{
    /// <summary>
    /// Runs in the initialization group, so the circle is placed before the frame's simulation
    /// systems run.
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class AttackPointCursorDrawSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Material taken from the RenderMesh of the circle's visual entity and cached so it is
        /// looked up only once. It is the Material object that RenderMesh references, so colours
        /// and scale set on it change every renderer sharing that object.
        /// </summary>
        private Material _groundAttackAreaMaterial;

        /// <summary>
        /// Shader property IDs are resolved once for the type, so the per-frame SetFloat and
        /// SetColor calls avoid string lookups.
        /// </summary>
        private static readonly int ScaleFactor = Shader.PropertyToID("_ScaleFactor");
        private static readonly int FillColor = Shader.PropertyToID("_FillColor");
        private static readonly int FillBackColor = Shader.PropertyToID("_FillBackColor");
        private static readonly int BorderColor = Shader.PropertyToID("_BorderColor");
        private static readonly int BorderBackColor = Shader.PropertyToID("_BorderBackColor");
        
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The system updates only while a GameRunningSingleton entity exists.
            RequireSingletonForUpdate<GameRunningSingleton>();
        }

        protected override void OnStartRunning()
        {
            base.OnStartRunning();

            _ = GetSingleton<CurrentSettingsSingleton>().globalSettings.data;

            // Cleared on every start, so the next active cursor reads the material again from the
            // current entity or prefab instead of keeping one from an earlier run.
            _groundAttackAreaMaterial = null;
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            if (HasActiveCursor(out var radius, out var targetPosition))
            {
                Entity groundAttackAreaEntity;
                // At most one circle entity is kept: an existing one is reused, otherwise a new
                // one is spawned from the configured prefab below.
                if (HasSingleton<GroundAttackArea>())
                {
                    groundAttackAreaEntity = GetSingletonEntity<GroundAttackArea>();
                    if (_groundAttackAreaMaterial == null)
                    {
                        var existingVisualEntity = EntityManager
                            .GetComponentData<GroundAttackArea>(groundAttackAreaEntity)
                            .Visual;
                        // The material comes from the RenderMesh of the entity stored in
                        // GroundAttackArea.Visual, not from the circle entity itself.
                        _groundAttackAreaMaterial = EntityManager.GetSharedComponentData<RenderMesh>(existingVisualEntity).material;
                    }
                } 
                else
                {
                    var defaultSettings = GetSingleton<DefaultSettingsSingleton>().сommonConfiguration.globalSettings;
                    var prefabsMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;

                    // The prefab key comes from the default global settings, and the spawned copy
                    // becomes the GroundAttackArea singleton found on later frames.
                    groundAttackAreaEntity = EntityManager
                        .Instantiate(prefabsMap[defaultSettings.data.groundAttackArea]);

                    if (_groundAttackAreaMaterial == null)
                    {
                        // Read from the prefab's visual entity; the freshly spawned instance is
                        // not queried here.
                        var visualEntity = EntityManager
                            .GetComponentData<GroundAttackArea>(prefabsMap[defaultSettings.data.groundAttackArea])
                            .Visual;

                        // The material is fetched here, or from the existing entity above.
                        // UpdateColor and SetFloat below rely on it having been set in one of the
                        // two.
                        _groundAttackAreaMaterial = EntityManager.GetSharedComponentData<RenderMesh>(visualEntity).material;
                    }
                }

                // Colours are reapplied on every active frame, so a switch between spawn and
                // attack colours shows at once; the radius goes to the shader's scale factor
                // rather than the entity's transform.
                UpdateColor();

                _groundAttackAreaMaterial.SetFloat(ScaleFactor, radius);
                // Only Translation is written, from the 2D target converted by ToF3; the entity
                // keeps the rotation and scale it was instantiated with.
                EntityManager.SetComponentData(groundAttackAreaEntity, new Translation {Value = targetPosition.ToF3()});
            }
            else
            {
                if (HasSingleton<GroundAttackArea>())
                {
                    // With no active cursor the entity is destroyed, so each new active period
                    // spawns a fresh one while the cached material is kept.
                    EntityManager.DestroyEntity(GetSingletonEntity<GroundAttackArea>());
                }
            }
        }

        /// <summary>
        /// Checks the cases in priority order: sandbox spawn, then the ray-based attack point, then
        /// the fixed attack point of the selection. The position defaults to the ground point under
        /// the pointer and is replaced only in the fixed case. The radius stays 0 when false is
        /// returned.
        /// </summary>
        private bool HasActiveCursor(out float radius, out float2 targetPosition)
        {
            radius = 0;

            targetPosition = PlayerInputSystem.PlayerInputState.groundPosition;

            // In sandbox spawn mode the radius is set even when the pointer is in fog, but the
            // cursor is shown only when notInFog is true.
            if (GameState.SandboxCheatState.isSpawnEnable)
            {
                radius = GameState.SandboxCheatState.spawnRadius.Value;
                return PlayerInputSystem.PlayerInputState.notInFog;
            }
            
            if (HasRayAttackPointCursor())
            {
                // The ray case keeps the pointer's ground position and uses the ray's affect
                // radius.
                radius = GameState.RayState.Value.attackPointAffectRadius;
                return true;
            }
            
            if (HasStaticAttackPointCursor())
            {
                // Buildings take precedence: if any building is selected, the circle uses the
                // buildings' shared attack point and radius, even when units are selected too.
                if (GameState.SelectionCommonState.buildingsSelectedCount > 0)
                {
                    radius = GameState.SelectedBuildingsState.sameAttackPointAffectRadius;
                    targetPosition = GameState.SelectedBuildingsState.sameInAttackPoint.targetPoint;
                }
                else
                {
                    radius = GameState.SelectedUnitsState.sameAttackInPointAffectRadius;
                    targetPosition = GameState.SelectedUnitsState.sameInAttackPoint.targetPoint;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// True only when no spell is active and no enemy is selected, army units or tower-manned
        /// buildings are selected, siege units are present, the UI action is AttackPoint and the
        /// ray reports an available attack point.
        /// </summary>
        private bool HasRayAttackPointCursor()
        {
            if (GameState.CommonState.HasActiveSpell)
                return false;

            if (GameState.SelectionCommonState.enemiesSelectedCount > 0)
                return false;

            var hasSelectedUnits = GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasArmyUnit);
            var hasSelectedBuildings = GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasUnitOnTower);

            if (!hasSelectedUnits && !hasSelectedBuildings)
                return false;
            
            if(!GameState.SelectionCommonState.HasSiegeUnits)
                return false;
            
            // This check keeps the ray case and the fixed case apart, because the fixed case
            // requires any action except AttackPoint.
            if (GameState.UIState.unitActionType != UnitActionType.AttackPoint)
                return false;

            return GameState.RayState.Value.state.Has(RayGameState.AvailableAttackPoint);
        }

        /// <summary>
        /// Shows the point a selection is already ordered to attack. It needs the same selection
        /// checks as the ray case plus a single selection, and at least one selected kind (units or
        /// buildings) whose state lacks HasNoPointAttack.
        /// </summary>
        private bool HasStaticAttackPointCursor()
        {
            if (GameState.CommonState.HasActiveSpell)
                return false;

            if (GameState.SelectionCommonState.enemiesSelectedCount > 0)
                return false;

            if (GameState.UIState.unitActionType == UnitActionType.AttackPoint)
                return false;

            var hasSelectedUnits = GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasArmyUnit);
            var hasSelectedBuildings = GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasUnitOnTower);
            if (!hasSelectedUnits && !hasSelectedBuildings)
                return false;

            if (!GameState.SelectionCommonState.SingleSelection)
                return false;

            if (!GameState.SelectionCommonState.HasSiegeUnits)
                return false;

            if (hasSelectedUnits &&
                !GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasNoPointAttack))
                return true;

            if (hasSelectedBuildings && 
                !GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasNoPointAttack))
                return true;

            return false;
        }

        private void UpdateColor()
        {
            // Spawn colours are used only while sandbox spawn is on and the ray hits walkable
            // ground; in sandbox mode over unwalkable ground the attack colours are shown.
            var isSandboxReady = GameState.SandboxCheatState.isSpawnEnable
                && GameState.RayState.Value.state.Has(RayGameState.IsGroundWalkable);

            var globalData = GameState.DefaultSettings.сommonConfiguration.globalSettings.data;

            var fillColor = isSandboxReady ? globalData.groundSpawnFillColor : globalData.groundAttackFillColor;
            var fillBackColor = isSandboxReady ? globalData.groundSpawnFillBackColor : globalData.groundAttackFillBackColor;
            var borderColor = isSandboxReady ? globalData.groundSpawnBorderColor : globalData.groundAttackBorderColor;
            var borderBackColor = isSandboxReady ? globalData.groundSpawnBorderBackColor : globalData.groundAttackBorderBackColor;

            _groundAttackAreaMaterial.SetColor(FillColor, fillColor);
            _groundAttackAreaMaterial.SetColor(FillBackColor, fillBackColor);
            _groundAttackAreaMaterial.SetColor(BorderColor, borderColor);
            _groundAttackAreaMaterial.SetColor(BorderBackColor, borderBackColor);
        }
    }
}
