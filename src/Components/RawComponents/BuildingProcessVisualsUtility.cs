/*
 * Takes read-only lookups and the elapsed time from one SystemBase. Then, for a single building,
 * it records a BuildingProcessVisualState write plus inner animator and particle changes into an
 * EntityCommandBuffer or its ParallelWriter. Nothing is changed directly, so effects appear only
 * when that buffer plays back, and later reads in the same update still see the old state. Enable
 * moves animators to Action1 and turns particles on; Disable moves animators to Idle and turns
 * particles off. ShowOnEnable is the one gate that can stop Enable from showing visuals after its
 * state write.
 */
using Unity.Collections;
using Unity.Entities;
using Utility;
using Utility.EnumsStorage;

namespace Components.RawComponents
{
    /// <summary>
    /// Switches a building's working visuals (its inner animators and particles) on and off and
    /// keeps BuildingProcessVisualState in step. Made once per update with Initialize and passed
    /// into jobs; the changes are recorded into the given command buffer. The curse system
    /// passes curseSwitch: its Disable hides the visuals but keeps the state, and its Enable
    /// brings them back only when the state is still on. Otherwise a cursed (UndeadDisabled)
    /// building keeps its visuals hidden when enabled, until the curse is lifted.
    /// </summary>
    public struct BuildingProcessVisualsUtility
    {
        /// <summary>
        /// All five lookups are read-only, which is why every change here is recorded into a
        /// command buffer instead of being written through them.
        /// </summary>
        [ReadOnly] private BufferFromEntity<InnerAnimator> _innerAnimators;
        [ReadOnly] private BufferFromEntity<InnerParticle> _innerParticles;
        [ReadOnly] private ComponentDataFromEntity<Disabled> _disabled;
        [ReadOnly] private ComponentDataFromEntity<BuildingProcessVisualState> _visualState;
        [ReadOnly] private ComponentDataFromEntity<UndeadDisabled> _undeadDisabled;
        /// <summary>
        /// Read once in Initialize and passed to every SetAnimation call, so all buildings changed
        /// through one instance get the same start time.
        /// </summary>
        private float _elapsedTime;

        /// <summary>
        /// Passing true to each getter requests read-only access, which matches the [ReadOnly]
        /// fields of the struct handed to jobs.
        /// </summary>
        public static BuildingProcessVisualsUtility Initialize(SystemBase system)
        {
            return new BuildingProcessVisualsUtility
            {
                _innerAnimators = system.GetBufferFromEntity<InnerAnimator>(true),
                _innerParticles = system.GetBufferFromEntity<InnerParticle>(true),
                _disabled = system.GetComponentDataFromEntity<Disabled>(true),
                _visualState = system.GetComponentDataFromEntity<BuildingProcessVisualState>(true),
                _undeadDisabled = system.GetComponentDataFromEntity<UndeadDisabled>(true),
                _elapsedTime = (float)system.Time.ElapsedTime,
            };
        }

        public void Enable(Entity building, EntityCommandBuffer commandBuffer, bool curseSwitch = false)
        {
            // Curse switches skip the state write, so lifting a curse can never mark a stopped
            // building as running.
            if (!curseSwitch && _visualState.HasComponent(building))
            {
                commandBuffer.SetComponent(building, new BuildingProcessVisualState(true));
            }
            // The state is written before this check. Example: with the state component and
            // UndeadDisabled present and curseSwitch false, the state is set to true, ShowOnEnable
            // returns false, and nothing else is recorded.
            if (!ShowOnEnable(building, curseSwitch))
            {
                return;
            }
            if (_innerAnimators.HasComponent(building))
            {
                _innerAnimators[building].SetAnimation(AnimationType.Action1, _elapsedTime, commandBuffer);
            }
            if (_innerParticles.HasComponent(building))
            {
                _innerParticles[building].SetParticles(true, _disabled, commandBuffer);
            }
        }

        /// <summary>
        /// Same steps as the overload above; sortKey orders the recorded commands on playback, so
        /// pass the job's entity or chunk index as usual for a ParallelWriter.
        /// </summary>
        public void Enable(Entity building, EntityCommandBuffer.ParallelWriter commandBuffer, int sortKey,
            bool curseSwitch = false)
        {
            if (!curseSwitch && _visualState.HasComponent(building))
            {
                commandBuffer.SetComponent(sortKey, building, new BuildingProcessVisualState(true));
            }
            if (!ShowOnEnable(building, curseSwitch))
            {
                return;
            }
            if (_innerAnimators.HasComponent(building))
            {
                _innerAnimators[building].SetAnimation(AnimationType.Action1, _elapsedTime, commandBuffer, sortKey);
            }
            if (_innerParticles.HasComponent(building))
            {
                _innerParticles[building].SetParticles(true, _disabled, commandBuffer, sortKey);
            }
        }

        /// <summary>
        /// keepVisualState hides the visuals without recording the building as stopped.
        /// </summary>
        public void Disable(Entity building, EntityCommandBuffer commandBuffer, bool curseSwitch = false,
            bool keepVisualState = false)
        {
            // Unlike Enable, there is no ShowOnEnable check here: visuals are always turned off,
            // whatever the curse or stored state.
            if (!curseSwitch && !keepVisualState && _visualState.HasComponent(building))
            {
                commandBuffer.SetComponent(building, new BuildingProcessVisualState(false));
            }
            if (_innerAnimators.HasComponent(building))
            {
                _innerAnimators[building].SetAnimation(AnimationType.Idle, _elapsedTime, commandBuffer);
            }
            if (_innerParticles.HasComponent(building))
            {
                _innerParticles[building].SetParticles(false, _disabled, commandBuffer);
            }
        }

        /// <summary>
        /// This overload has no keepVisualState, so a call with curseSwitch false always records
        /// the building as stopped when it has the state component.
        /// </summary>
        public void Disable(Entity building, EntityCommandBuffer.ParallelWriter commandBuffer, int sortKey,
            bool curseSwitch = false)
        {
            if (!curseSwitch && _visualState.HasComponent(building))
            {
                commandBuffer.SetComponent(sortKey, building, new BuildingProcessVisualState(false));
            }
            if (_innerAnimators.HasComponent(building))
            {
                _innerAnimators[building].SetAnimation(AnimationType.Idle, _elapsedTime, commandBuffer, sortKey);
            }
            if (_innerParticles.HasComponent(building))
            {
                _innerParticles[building].SetParticles(false, _disabled, commandBuffer, sortKey);
            }
        }

        /// <summary>
        /// Example: curseSwitch true with no state component gives true, and a stored state of
        /// false gives false. With curseSwitch false, the stored state is ignored and the result is
        /// true only without UndeadDisabled.
        /// </summary>
        private bool ShowOnEnable(Entity building, bool curseSwitch)
        {
            if (curseSwitch)
            {
                return !_visualState.HasComponent(building) || _visualState[building].enabled;
            }
            return !_undeadDisabled.HasComponent(building);
        }
    }
}
