/*
 * Answers one yes-or-no question on the calling thread: has any chunk matched by the query changed
 * since a given system version, either structurally or through write access to any of the listed
 * components and buffers. Run builds read-only handles, executes the job at once over the query,
 * and the answer lands in the shared NativeReference<bool>. The job only ever sets that flag to
 * true and stops checking once it is true, so the caller must set it to false before Run for the
 * result to mean anything.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.Skills;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using static Components.Navigation;
using Components.RawComponents.CastSkillsComponents;

namespace Systems.GameStateSystems
{
    /// <summary>
    /// Every handle is read-only: only chunk versions are inspected, never component values.
    /// </summary>
    [BurstCompile]
    public struct UpdateChunkChangesJob : IJobEntityBatch
    {
        /// <summary>
        /// Translation is checked only on chunks that also hold BuildingBase, so moving entities
        /// without one do not raise the flag.
        /// </summary>
        [ReadOnly]
        private ComponentTypeHandle<Unity.Transforms.Translation> _translationTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<StorageBase> _storageBaseTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<ProducerBase> _producerBaseTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<WorkersEmployment> _workersEmploymentTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<ResearchAffectedData> _researchAffectedDataTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<WorkRadius> _workRadiusTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<ResourceSource> _resourceSourceTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<UnitBase> _unitsTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<BuildingBase> _buildingTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<PriceBase> _priceBaseTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<UnitSearchFilterState> _searchStateTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<CastTarget> _castTargetHandle;
        [ReadOnly]
        private ComponentTypeHandle<FightTarget> _fightTargetHandle;
        [ReadOnly]
        private ComponentTypeHandle<InAttackInMove> _inAttackInMoveTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<InAttackPoint> _inAttackPointTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<HealSkillData> _castSkillDataPointTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<BerserkSkillData> _berserkSkillTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<SpeedsSkillData> _speedsSkillTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<SkillsData> _skillsDataTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<ProjectileDataBase> _projectileDataBaseTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<AgentBase> _navigationAgentTypeHandle;
        /// <summary>
        /// Refers to the same component type as _researchAffectedDataTypeHandle; both are fetched
        /// read-only in Run.
        /// </summary>
        [ReadOnly]
        private Unity.Entities.ComponentTypeHandle<Components.RawComponents.ResearchComponents.ResearchAffectedData> _researchAffectedDataTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<WorkTargetLink> _workTargetLinkTypeHandler;

        /// <summary>
        /// Buffer handles go through the same Has and DidChange test as the component handles.
        /// </summary>
        [ReadOnly]
        private BufferTypeHandle<WorkerPlace> _workerPlaceTypeHandle;
        [ReadOnly]
        private BufferTypeHandle<Housemate> _housemateTypeHandle;
        [ReadOnly]
        private BufferTypeHandle<ProduceSpeedModifier> _produceSpeedModifierTypeHandle;
        [ReadOnly]
        private BufferTypeHandle<Components.RawComponents.FoodConsumingModifier> _foodConsumingModifierTypeHandle;

        /// <summary>
        /// Version threshold for DidChange and DidOrderChange: a chunk counts as changed when its
        /// version for a type is newer than this.
        /// </summary>
        private uint _lastVersion;
        /// <summary>
        /// Shared output flag, also read at the top of Execute as a stop signal.
        /// </summary>
        private NativeReference<bool> _resultReference;

        /// <summary>
        /// Returns only after every chunk of query has been checked; no JobHandle is involved, so
        /// the flag is ready when Run returns.
        /// </summary>
        public static void Run(SystemBase system, EntityQuery query, NativeReference<bool> resultReference, uint lastVersion)
        {
            // All handles are taken with isReadOnly true, so running this check does not itself
            // bump the change versions it compares against.
            UpdateChunkChangesJob job = new UpdateChunkChangesJob
            {
                _translationTypeHandle = system.GetComponentTypeHandle<Unity.Transforms.Translation>(true),
                _storageBaseTypeHandle = system.GetComponentTypeHandle<StorageBase>(true),
                _producerBaseTypeHandle = system.GetComponentTypeHandle<ProducerBase>(true),
                _workersEmploymentTypeHandle = system.GetComponentTypeHandle<WorkersEmployment>(true),
                _researchAffectedDataTypeHandle = system.GetComponentTypeHandle<ResearchAffectedData>(true),
                _workRadiusTypeHandle = system.GetComponentTypeHandle<WorkRadius>(true),
                _resourceSourceTypeHandle = system.GetComponentTypeHandle<ResourceSource>(true),
                _buildingTypeHandler = system.GetComponentTypeHandle<BuildingBase>(true),
                _unitsTypeHandler = system.GetComponentTypeHandle<UnitBase>(true),
                _priceBaseTypeHandle = system.GetComponentTypeHandle<PriceBase>(true),
                _searchStateTypeHandle = system.GetComponentTypeHandle<UnitSearchFilterState>(true),
                _castTargetHandle = system.GetComponentTypeHandle<CastTarget>(true),
                _fightTargetHandle = system.GetComponentTypeHandle<FightTarget>(true),
                _inAttackInMoveTypeHandle = system.GetComponentTypeHandle<InAttackInMove>(true),
                _inAttackPointTypeHandle = system.GetComponentTypeHandle<InAttackPoint>(true),
                _castSkillDataPointTypeHandle = system.GetComponentTypeHandle<HealSkillData>(true),
                _berserkSkillTypeHandle = system.GetComponentTypeHandle<BerserkSkillData>(true),
                _speedsSkillTypeHandle = system.GetComponentTypeHandle<SpeedsSkillData>(true),
                _skillsDataTypeHandle = system.GetComponentTypeHandle<SkillsData>(true),
                _projectileDataBaseTypeHandle = system.GetComponentTypeHandle<ProjectileDataBase>(true),
                _navigationAgentTypeHandle = system.GetComponentTypeHandle<AgentBase>(true),
                _researchAffectedDataTypeHandler = system.GetComponentTypeHandle<ResearchAffectedData>(true),
                _workTargetLinkTypeHandler = system.GetComponentTypeHandle<WorkTargetLink>(true),

                _workerPlaceTypeHandle = system.GetBufferTypeHandle<WorkerPlace>(true),
                _housemateTypeHandle = system.GetBufferTypeHandle<Housemate>(true),
                _produceSpeedModifierTypeHandle = system.GetBufferTypeHandle<ProduceSpeedModifier>(true),
                _foodConsumingModifierTypeHandle = system.GetBufferTypeHandle<FoodConsumingModifier>(true),

                _resultReference = resultReference,
                _lastVersion = lastVersion
            };

            // Run executes the job on the calling thread one chunk at a time, which is what lets
            // the early exit in Execute see a true set by an earlier chunk.
            job.Run(query);
        }

        /// <summary>
        /// Each chunk is judged on its own; chunkIndex is not used.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            // A flag that is already true on entry, for example left over from an earlier call,
            // makes the whole run skip every chunk.
            if (_resultReference.Value) // Early exit if change found
                return;

            // DidChange reports write access since _lastVersion, not a real difference in values,
            // so a system that merely opens one of these types for writing marks the chunk as
            // changed. Each Has guard skips types the chunk does not contain, and the || chain
            // stops at the first hit. DidOrderChange covers structural changes such as entities
            // entering or leaving the chunk.
            if (chunk.DidOrderChange(_lastVersion) ||
                chunk.Has(_buildingTypeHandler) && chunk.DidChange(_translationTypeHandle, _lastVersion) ||
                chunk.Has(_storageBaseTypeHandle) && chunk.DidChange(_storageBaseTypeHandle, _lastVersion) ||
                chunk.Has(_producerBaseTypeHandle) && chunk.DidChange(_producerBaseTypeHandle, _lastVersion) ||
                chunk.Has(_workersEmploymentTypeHandle) && chunk.DidChange(_workersEmploymentTypeHandle, _lastVersion) ||
                chunk.Has(_researchAffectedDataTypeHandle) && chunk.DidChange(_researchAffectedDataTypeHandle, _lastVersion) ||
                chunk.Has(_workRadiusTypeHandle) && chunk.DidChange(_workRadiusTypeHandle, _lastVersion) ||
                chunk.Has(_workerPlaceTypeHandle) && chunk.DidChange(_workerPlaceTypeHandle, _lastVersion) ||
                chunk.Has(_housemateTypeHandle) && chunk.DidChange(_housemateTypeHandle, _lastVersion) ||
                chunk.Has(_produceSpeedModifierTypeHandle) && chunk.DidChange(_produceSpeedModifierTypeHandle, _lastVersion) ||
                chunk.Has(_foodConsumingModifierTypeHandle) && chunk.DidChange(_foodConsumingModifierTypeHandle, _lastVersion) ||
                chunk.Has(_resourceSourceTypeHandle) && chunk.DidChange(_resourceSourceTypeHandle, _lastVersion) ||
                chunk.Has(_unitsTypeHandler) && chunk.DidChange(_unitsTypeHandler, _lastVersion) ||
                chunk.Has(_priceBaseTypeHandle) && chunk.DidChange(_priceBaseTypeHandle, _lastVersion) ||
                chunk.Has(_searchStateTypeHandle) && chunk.DidChange(_searchStateTypeHandle, _lastVersion) ||
                chunk.Has(_fightTargetHandle) && chunk.DidChange(_fightTargetHandle, _lastVersion) ||
                chunk.Has(_castTargetHandle) && chunk.DidChange(_castTargetHandle, _lastVersion) ||
                chunk.Has(_inAttackInMoveTypeHandle) && chunk.DidChange(_inAttackInMoveTypeHandle, _lastVersion) ||
                chunk.Has(_inAttackPointTypeHandle) && chunk.DidChange(_inAttackPointTypeHandle, _lastVersion) ||
                chunk.Has(_castSkillDataPointTypeHandle) && chunk.DidChange(_castSkillDataPointTypeHandle, _lastVersion) ||
                chunk.Has(_berserkSkillTypeHandle) && chunk.DidChange(_berserkSkillTypeHandle, _lastVersion) ||
                chunk.Has(_speedsSkillTypeHandle) && chunk.DidChange(_speedsSkillTypeHandle, _lastVersion) ||
                chunk.Has(_skillsDataTypeHandle) && chunk.DidChange(_skillsDataTypeHandle, _lastVersion) ||
                chunk.Has(_projectileDataBaseTypeHandle) && chunk.DidChange(_projectileDataBaseTypeHandle, _lastVersion) ||
                chunk.Has(_navigationAgentTypeHandle) && chunk.DidChange(_navigationAgentTypeHandle, _lastVersion) ||
                chunk.Has(_researchAffectedDataTypeHandle) && chunk.DidChange(_researchAffectedDataTypeHandler, _lastVersion) ||
                (chunk.Has(_workTargetLinkTypeHandler) && chunk.DidChange(_workTargetLinkTypeHandler, _lastVersion)))
            {
                // Only true is ever written here; the job never clears the flag.
                _resultReference.Value = true;
            }
        }
    }
}
