using System.Runtime.InteropServices;
using Attributes;
using Components;
using Components.RawComponents;
using Components.Skills;
using Components.SingletonComponents;
using Components.Structs;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.DrawSystems
{
    /// <summary>
    /// Draws attack or effect ranges for exactly one selected friendly unit, tower or mine trap,
    /// and hides them otherwise. It packs one RangeData entry per circle into a compute buffer that
    /// the shared settings material reads. A single quad entity is moved to the selected object and
    /// sized by its render bounds.
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class AttackRangeDrawSystem : SystemBaseSimulation
    {
        /// <summary>
        /// The five descriptions act as alternatives, so an entity matching any one counts. They
        /// cover selected ranged units, tower places, units with a custom radius tag, mass healers
        /// and mine traps, each excluding Enemy and destroyed or dying states.
        /// </summary>
        private EntityQuery _drawQuery;
        private Mesh _attackRangeMesh;
        private Entity _attackRangesDrawEntity;
        private Material _attackRangesDrawMaterial;
        /// <summary>
        /// Starts true so that the first update with the setting off still queues a hide.
        /// </summary>
        private bool _lastShowRadiusEnabled;
        /// <summary>
        /// Holds one RangeData entry per circle to draw. It is created with one element and only
        /// grows, in DrawTowerRanges, when a tower has more places than the buffer holds.
        /// </summary>
        private ComputeBuffer _allPossibleAttackRanges;

        /// <summary>
        /// Property IDs are cached once so that each per-frame material call avoids a string
        /// lookup.
        /// </summary>
        private static readonly int RangesBounds = UnityEngine.Shader.PropertyToID("_RangesBounds");
        private static readonly int RangesCount = UnityEngine.Shader.PropertyToID("_RangesCount");
        private static readonly int RangesData = UnityEngine.Shader.PropertyToID("_RangesData");

        [System.Serializable]
        private struct RangeData
        {
            /// <summary>
            /// Packs (offsetX, offsetZ, minRange, maxRange), where the offset is measured from the
            /// draw entity's position on the XZ plane.
            /// </summary>
            public float4 data;
            /// <summary>
            /// Written as 1 for mine traps and 0 for every other range.
            /// </summary>
            public int mode;

            public RangeData(float4 data, int mode)
            {
                this.data = data;
                this.mode = mode;
            }
        }
    
        [System.Serializable]
        private struct VertexWithUV
        {
            /// <summary>
            /// Field order and sizes must match the Position (3 floats) and TexCoord0 (2 floats)
            /// descriptors in InitializeMesh, because the array is copied as raw vertex data.
            /// </summary>
            public float3 pos;
            public float2 uv;

            public VertexWithUV(float3 pos, float2 uv)
            {
                this.pos = pos;
                this.uv = uv;
            }
        }
        
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            _drawQuery = GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new []{ComponentType.ReadOnly<UnitBase>(), ComponentType.ReadOnly<Selected>(),
                        ComponentType.ReadOnly<RangeUnit>(), ComponentType.ReadOnly<Translation>(),
                        ComponentType.ReadOnly<LocalToWorld>()},
                    None =new []{ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<ExplodedInFly>(), ComponentType.ReadOnly<DelayedDestroy>()},
                },
                new EntityQueryDesc
                {
                    All = new []{ComponentType.ReadOnly<Selected>(), ComponentType.ReadOnly<TowerPlace>(), ComponentType.ReadOnly<Translation>(),
                        ComponentType.ReadOnly<LocalToWorld>()},
                    None =new []{ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Enemy>()},
                },
                new EntityQueryDesc
                {
                    All = new []{ComponentType.ReadOnly<UnitBase>(), ComponentType.ReadOnly<Selected>(),
                        ComponentType.ReadOnly<SkillsData>(), ComponentType.ReadOnly<Translation>(),
                        ComponentType.ReadOnly<LocalToWorld>(), ComponentType.ReadOnly<CustomRadiusDrawTag>()},
                    None =new []{ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<ExplodedInFly>(), ComponentType.ReadOnly<DelayedDestroy>()},
                },
                new EntityQueryDesc
                {
                    All = new []{ComponentType.ReadOnly<UnitBase>(), ComponentType.ReadOnly<Selected>(),
                        ComponentType.ReadOnly<MassHealer>(), ComponentType.ReadOnly<SkillsData>(), ComponentType.ReadOnly<Translation>(),
                        ComponentType.ReadOnly<LocalToWorld>()},
                    None =new []{ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<ExplodedInFly>(), ComponentType.ReadOnly<DelayedDestroy>()},
                },
                new EntityQueryDesc
                {
                    All = new []{ComponentType.ReadOnly<Selected>(), ComponentType.ReadOnly<MineTrapBase>(), ComponentType.ReadOnly<Translation>(),
                        ComponentType.ReadOnly<LocalToWorld>()},
                    None =new []{ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Enemy>()},
                }
                );

            // Leaving this true means an update with the setting off will hide the ranges once.
            _lastShowRadiusEnabled = true;
            // With these requirements the system runs only while both singletons exist, which lets
            // OnStartRunning read the settings singleton.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();

            // One element is enough for the unit and mine-trap paths. The SubUpdates mode is what
            // allows the BeginWrite/EndWrite calls used each frame.
            _allPossibleAttackRanges = new ComputeBuffer(1, UnsafeUtility.SizeOf(typeof(RangeData)),
                ComputeBufferType.Default, ComputeBufferMode.SubUpdates);
        }

        protected override void OnStartRunning()
        {
            // OnStartRunning can run again after the system stops, so the mesh check keeps the
            // draw entity and the material binding from being created twice.
            if (_attackRangeMesh == null)
            {
                LazyInitialize();
            }
        }

        private void LazyInitialize()
        {
            // The material comes from the settings singleton and is bound to the compute buffer.
            // The same buffer must be bound again whenever it is replaced.
            _attackRangesDrawMaterial = GetSingleton<CurrentSettingsSingleton>().globalSettings.data.attackRangeDrawMaterial;
            _attackRangesDrawMaterial.SetBuffer(RangesData, _allPossibleAttackRanges);
            
            InitializeMesh();

            // One entity carries every drawn range. It stays alive and is shown or hidden through
            // DisableRendering.
            _attackRangesDrawEntity = EntityManager
                .CreateEntity(typeof(Rotation), typeof(Translation), typeof(LocalToWorld));
            RenderMeshUtility.AddComponents(_attackRangesDrawEntity, EntityManager, new RenderMeshDescription(_attackRangeMesh, _attackRangesDrawMaterial));
        }

        private void InitializeMesh()
        {
            // Builds a unit quad lying flat on the XZ plane, spanning -0.5 to 0.5, with UVs from 0
            // to 1 across it.
            _attackRangeMesh = new Mesh();
            VertexWithUV[] vertices =
            {
                new VertexWithUV(new float3(-0.5f, 0, -0.5f), new float2(0f, 0f)),
                new VertexWithUV(new float3(-0.5f, 0, 0.5f), new float2(0f, 1f)),
                new VertexWithUV(new float3(0.5f, 0, 0.5f), new float2(1f, 1f)),
                new VertexWithUV(new float3(0.5f, 0, -0.5f), new float2(1f, 0f))
            };
            _attackRangeMesh.SetVertexBufferParams(vertices.Length,
                new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2));
            // Bounds are not recalculated here because the submesh descriptor below sets them
            // explicitly.
            _attackRangeMesh.SetVertexBufferData(vertices, 0, 0, vertices.Length, 0,
                MeshUpdateFlags.DontRecalculateBounds);

            // The two triangles 0-1-3 and 3-1-2 share the diagonal between vertices 1 and 3 to
            // cover the quad.
            int[] indices = {0, 1, 3, 3, 1, 2};
            _attackRangeMesh.SetIndexBufferParams(indices.Length, IndexFormat.UInt32);
            _attackRangeMesh.SetIndexBufferData(indices, 0, 0, indices.Length,
                MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);

            SubMeshDescriptor descriptor = new SubMeshDescriptor
            {
                topology = MeshTopology.Triangles,
                firstVertex = 0,
                baseVertex = 0,
                indexStart = 0,
                vertexCount = vertices.Length,
                indexCount = indices.Length,
                bounds = new Bounds(Vector3.zero, new Vector3(1, 1, 1))
            };
            _attackRangeMesh.SetSubMesh(0, descriptor, MeshUpdateFlags.Default);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            _attackRangeMesh = null;
            _attackRangesDrawMaterial = null;
            // The null-conditional guards the case where OnCreateSimulation never allocated the
            // buffer.
            _allPossibleAttackRanges?.Release();
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // If the setting is off, the ranges are hidden only on the first frame after it turns
            // off, so a DisableRendering command is not queued every frame.
            bool alwaysShow = GetSingleton<DefaultSettingsSingleton>().сommonConfiguration.currentMainSettings.data.alwaysShowAttackRadius;
            if (!alwaysShow)
            {
                if (_lastShowRadiusEnabled)
                {
                    _lastShowRadiusEnabled = false;
                    ToggleRangesVisibility(false);
                }

                return;
            }

            _lastShowRadiusEnabled = true;

            // Ranges are drawn only when the union query matches exactly one entity, so selecting
            // several objects or none hides them.
            if (!_drawQuery.IsEmptyIgnoreFilter && _drawQuery.CalculateEntityCountWithoutFiltering() == 1)
            {
                Entity singlEntity = _drawQuery.GetSingletonEntity();

                // TowerPlace is checked first. Tower places are drawn from their seated units
                // rather than from the tower itself.
                if (HasComponent<TowerPlace>(singlEntity))
                {
                    TowerPlace tower = GetComponent<TowerPlace>(singlEntity);
                    // Ship-type places show no range at all.
                    if (tower.Blob.Value.towerType == EnumsStorage.PlacesPatternType.Ship)
                    {
                        ToggleRangesVisibility(false);
                        return;
                    }
                    
                    DrawTowerRanges(singlEntity);
                    return;
                }

                if (HasComponent<MineTrapBase>(singlEntity))
                {
                    DrawMineTrapRange(singlEntity);

                    return;
                }

                DrawUnitRanges(singlEntity);
            }
            else
            {
                ToggleRangesVisibility(false);
            }
        }

        private void DrawMineTrapRange(Entity mineEntity)
        {
            // A fixed radius is used here rather than one read from a component.
            float radius = 7.5f;
            float3 bounds = new float3(radius, 1, radius);
            LocalToWorld mineTransform = GetComponent<LocalToWorld>(mineEntity);
            var rangesBuffer = _allPossibleAttackRanges.BeginWrite<RangeData>(0, 1);
            
            // Draws one full disc (minimum 0) centred on the mine and tagged with mode 1.
            SetRange(rangesBuffer, float2.zero, 0, radius, 0, 1);
            
            _allPossibleAttackRanges.EndWrite<RangeData>(1);
            
            // The bounds half-extent equals the radius, so the render bounds cover the whole disc.
            ApplyRangeData(1, bounds);
            MoveRangeHolder(mineTransform.Position.xz);
            ToggleRangesVisibility(true);
        }
        
        
        private void DrawTowerRanges(Entity towerEntity)
        {
            TowerPlacesUtility.PlacesROMetadataRO placesUtility =
                TowerPlacesUtility.PlacesROMetadataRO.Initialize(this);

            // A tower with no places buffer, or with every place empty, hides the ranges instead
            // of drawing an empty set.
            if (!placesUtility.HasPlaces(towerEntity) || placesUtility.IsEmpty(towerEntity))
            {
                ToggleRangesVisibility(false);
                return;
            }
            
            TowerPlace towerComp = GetComponent<TowerPlace>(towerEntity);
            DynamicBuffer<PlaceElement> towerPlaces = placesUtility.GetReadablePlacesBuffer(towerEntity);
            PlaceElementsMetadata elementMetadata = placesUtility.GetPlacesMetadata(towerEntity);

            int maxTowerPlaces = towerPlaces.Length;
            ResearchAffectUtility<Components.RawComponents.ResearchComponents.ResearchTowerData, TowerPlace, TowerUnitModify>
                towerAffectUtility;
            GetUtilsForTower(out towerAffectUtility);

            ResearchAffectUtility<Components.RawComponents.ResearchComponents.ResearchUnitAffectData, UnitBase, UnitBaseData>
                unitAffectUtility;
            GetUtilsForUnit(out unitAffectUtility);
    
            float3 rangeBounds = new float3(0, 1, 0);
            int allRangesCount = 0;
            
            TowerUnitModify towerModify = towerAffectUtility.GetData(towerEntity);
            LocalToWorld towerLWTR = GetComponent<LocalToWorld>(towerEntity);
            
            // The tower's minimum range depends on the size class of units it seats. Any other
            // size gives 0, which leaves each unit's own minimum unchanged.
            float minRange = elementMetadata.UnitTowerSize switch
            {
                EnumsStorage.UnitTowerSize.Small => towerComp.Blob.Value.smallUnitMinRange,
                EnumsStorage.UnitTowerSize.Middle => towerComp.Blob.Value.middleUnitMinRange,
                EnumsStorage.UnitTowerSize.Big => towerComp.Blob.Value.bigUnitMinRange,
                _ => 0
            };
            
            // The buffer must hold one entry per place. When a larger tower is selected, the
            // buffer is replaced and bound to the material again.
            if (maxTowerPlaces > _allPossibleAttackRanges.count)
            {
                _allPossibleAttackRanges.Release();
                _allPossibleAttackRanges = new ComputeBuffer(maxTowerPlaces,
                    UnsafeUtility.SizeOf<RangeData>(),
                    ComputeBufferType.Default, ComputeBufferMode.SubUpdates);
                _attackRangesDrawMaterial.SetBuffer(RangesData, _allPossibleAttackRanges);
            }

            // Room is reserved for every place, but only occupied places are written, packed from
            // index 0. EndWrite then receives the number actually written.
            var rangesBuffer = _allPossibleAttackRanges.BeginWrite<RangeData>(0, maxTowerPlaces);

            // Places are visited from last to first, so the buffer order is the reverse of the
            // place order.
            while (maxTowerPlaces > 0)
            {
                maxTowerPlaces--;
                
                if (towerPlaces[maxTowerPlaces].Unit == Entity.Null)
                {
                    continue;
                }

                float3 unitPosition =
                    GetComponent<LocalToWorld>(towerPlaces[maxTowerPlaces].Unit).Position;

                UnitBaseData unitData = unitAffectUtility.GetData(towerPlaces[maxTowerPlaces].Unit);

                float minRangeVerified = unitData.minAttackRange;
                float maxRange = unitData.maxAttackRange;


                // The tower can raise a unit's minimum range but never lower it. For example, a
                // unit minimum of 2 with a tower minimum of 4 gives 4.
                minRangeVerified = math.max(minRangeVerified, minRange);

                // The tower research modifier scales the range as a fraction. For example, 10 with
                // range 0.2 gives 12, and adding a unit radius of 0.5 below gives 12.5.
                maxRange =  maxRange + maxRange * towerModify.range;

                float baseMaxRange = maxRange;
                UnitSizeBase unitSize = GetComponent<UnitSizeBase>(towerPlaces[maxTowerPlaces].Unit);
                maxRange = baseMaxRange + unitSize.value.Value.radius;

                // Each circle is stored relative to the tower because the draw entity is placed at
                // the tower position.
                float2 rangeOffset = unitPosition.xz - towerLWTR.Position.xz;
                // The bounds grow to reach the far edge of every circle. For example, offset (3,
                // -2) with maxRange 10 gives extents of at least (13, 12). Y stays at 1.
                rangeBounds.xz = math.max(rangeBounds.xz, maxRange + math.abs(rangeOffset));
                
                SetRange(rangesBuffer, rangeOffset, minRangeVerified, maxRange, allRangesCount, 0);
                
                allRangesCount++;
            }

            // If every slot that was checked is empty, EndWrite(0) and a count of 0 are passed on,
            // yet the entity is still shown.
            _allPossibleAttackRanges.EndWrite<RangeData>(allRangesCount);

            ApplyRangeData(allRangesCount, rangeBounds);
            MoveRangeHolder(towerLWTR.Position.xz);
            ToggleRangesVisibility(true);
        }

        private void DrawUnitRanges(Entity unitEntity)
        {
            // The shared skills container is read only after its pending writers are folded into
            // Dependency. This system's Dependency is then registered as a reader so later writers
            // wait for it.
            Dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(this, Dependency);
            SkillsContainer skillsContainer =
                SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(this);
            SkillsUtility skillsUtility = SkillsUtility.InitializeRead(this, skillsContainer);
            SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(this, Dependency);
            
            float3 rangeBounds;

            float minRange;
            float maxRange;
            LocalToWorld unitTransform = GetComponent<LocalToWorld>(unitEntity);
            // Every branch below must close this write with EndWrite, including the branch that
            // writes nothing.
            var rangesBuffer = _allPossibleAttackRanges.BeginWrite<RangeData>(0, 1);

            // Skill radii take priority over attack ranges. The brander explosion is checked
            // before mass heal, and only the first enabled one is drawn.
            if (skillsUtility.HasEnabledSkill(unitEntity, EnumsStorage.UnitSkillType.BranderExplosion))
            {
                skillsUtility.GetSkillData(unitEntity, out BranderExplodeSkill explodeSkill);
                float radius = explodeSkill.radius;
                rangeBounds = new float3(radius, 1, radius);
                
                ApplyRangeData(1, rangeBounds);
                // We set minRange as 0, since we can explode at the center of the brander
                SetRange(rangesBuffer, float2.zero, 0, radius, 0, 0);
                
                _allPossibleAttackRanges.EndWrite<RangeData>(1);
                
                MoveRangeHolder(unitTransform.Position.xz);
                ToggleRangesVisibility(true);
                return;
            }
            
            if (skillsUtility.HasEnabledSkill(unitEntity, EnumsStorage.UnitSkillType.MassHeal))
            {
                skillsUtility.GetSkillData(unitEntity, out MassHealSkill massHeal);
                // Draws a full disc of the heal radius centred on the unit.
                float radius = massHeal.radius;
                rangeBounds = new float3(radius, 1, radius);

                ApplyRangeData(1, rangeBounds);
                SetRange(rangesBuffer, float2.zero, 0, radius, 0, 0);
                
                _allPossibleAttackRanges.EndWrite<RangeData>(1);
                
                MoveRangeHolder(unitTransform.Position.xz);
                ToggleRangesVisibility(true);
                return;
            }
            
            // Units matched only through the skill-based query entries may have neither combat
            // tag. With no enabled skill, they show nothing.
            if (!HasComponent<RangeUnit>(unitEntity) && !HasComponent<MeleeUnit>(unitEntity))
            {
                // The write opened above is closed with zero elements before the ranges are
                // hidden.
                _allPossibleAttackRanges.EndWrite<RangeData>(0);
                ToggleRangesVisibility(false);
                return;
            }

            ResearchAffectUtility<Components.RawComponents.ResearchComponents.ResearchUnitAffectData, UnitBase, UnitBaseData>
                unitAffectUtility;
            GetUtilsForUnit(out unitAffectUtility);

            // Range values come through the research utility rather than straight from UnitBase.
            UnitBaseData unitData = unitAffectUtility.GetData(unitEntity);
            
            minRange = unitData.minAttackRange;
            maxRange = unitData.maxAttackRange;

            float baseMaxRange = maxRange;
            UnitSizeBase unitSize = GetComponent<UnitSizeBase>(unitEntity);
            // The unit's size radius is added to the maximum range. For example, 8 plus a radius
            // of 1 gives 9 and bounds of (9, 1, 9).
            maxRange = baseMaxRange + unitSize.value.Value.radius;
            rangeBounds = new float3(maxRange, 1, maxRange);
            
            ApplyRangeData(1, rangeBounds);
            // Only the maximum range is widened by the unit size. The minimum range is used as
            // read.
            SetRange(rangesBuffer, float2.zero, minRange, maxRange, 0, 0);
            
            _allPossibleAttackRanges.EndWrite<RangeData>(1);

            MoveRangeHolder(unitTransform.Position.xz);
            ToggleRangesVisibility(true);
        }

        private void GetUtilsForTower(
            out ResearchAffectUtility<Components.RawComponents.ResearchComponents.ResearchTowerData, TowerPlace, TowerUnitModify>
                towerAffectUtility)
        {
            towerAffectUtility =
                ResearchAffectUtility<Components.RawComponents.ResearchComponents.ResearchTowerData, TowerPlace, TowerUnitModify>
                    .Get(this);
        }

        private void GetUtilsForUnit(
            out ResearchAffectUtility<Components.RawComponents.ResearchComponents.ResearchUnitAffectData, UnitBase, UnitBaseData>
                unitAffectUtility)
        {
            unitAffectUtility =
                ResearchAffectUtility<Components.RawComponents.ResearchComponents.ResearchUnitAffectData, UnitBase, UnitBaseData>
                    .Get(this);
        }

        private void SetRange(NativeArray<RangeData> rangesBuffer, float2 rangePointWithOffset, float rangeMin, float rangeMax, int idx, int mode)
        {
            // The packed layout is (offset.x, offset.y, min, max) plus mode, matching the
            // RangeData fields.
            rangesBuffer[idx] = new RangeData(new float4(rangePointWithOffset.x, rangePointWithOffset.y, rangeMin, rangeMax), mode);
        }

        private void MoveRangeHolder(float2 position)
        {
            // Translation and LocalToWorld receive the same position, so the rendered matrix
            // matches the translation. Rotation is identity and scale is 1.
            ChangeCommandBuffer.SetComponent(_attackRangesDrawEntity, new Translation { Value = position.ToF3(.1f) });
            ChangeCommandBuffer.SetComponent(_attackRangesDrawEntity, new LocalToWorld{Value = float4x4.TRS(position.ToF3(.1f), quaternion.identity, new float3(1, 1, 1))});
        }

        private void ApplyRangeData(int rangesCount, float3 bounds)
        {
            // The shader is told how many buffer entries are valid. Only bounds.x is passed as the
            // bounds value, and callers keep the x extent as the largest horizontal reach.
            _attackRangesDrawMaterial.SetInt(RangesCount, rangesCount);
            _attackRangesDrawMaterial.SetFloat(RangesBounds, bounds.x);
            // The render bounds are centred on the draw entity, with extents taken from the
            // caller, so culling covers every circle.
            ChangeCommandBuffer.SetComponent(_attackRangesDrawEntity,
                new RenderBounds
                {
                    Value = new Unity.Mathematics.AABB
                    {
                        Center = float3.zero,
                        Extents = bounds
                    }
                });
        }

        private void ToggleRangesVisibility(bool show)
        {
            if (show)
            {
                // The component check reads the current state because the command buffer only
                // applies changes later. This avoids queuing a removal or an addition that would
                // change nothing.
                if (HasComponent<DisableRendering>(_attackRangesDrawEntity))
                {
                    ChangeCommandBuffer.RemoveComponent<DisableRendering>(_attackRangesDrawEntity);
                }

                return;
            }


            if (!HasComponent<DisableRendering>(_attackRangesDrawEntity))
            {
                ChangeCommandBuffer.AddComponent<DisableRendering>(_attackRangesDrawEntity);
            }
        }
    }
}
