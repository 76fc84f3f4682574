/*
 * Keeps the path-request state of navigation agents in three ECS components (target, status and
 * cache) and routes changes to them through a Navigation value that carries the current frame. A
 * system creates that value with Initialize and calls Update each frame. Agent code calls Request,
 * and the request then advances through RequestProcessed to PathReady or PathInvalid. ForceStop
 * and ForceRequest replace target and status outright. InitializeComponents sets up a freshly
 * converted agent in the Stand state.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Unity.Entities;
using Unity.Mathematics;
using Components;
using Components.Structs;
using Systems;
using UnityEngine;
using Utility;
using Debug = UnityEngine.Debug;
using EnumsStorage = Utility.EnumsStorage;
using InterfacesStorage = Utility.InterfacesStorage;

namespace Components
{
	/// <summary>
	/// This is a small value passed by ref. Its state is _initialized plus the frame copied in by
	/// Update, and every status built through it is stamped with that frame.
	/// </summary>
	public struct Navigation
	{
        private bool _initialized;
        /// <summary>
        /// Stays 0 until Update runs, so statuses built before the first Update record frame 0.
        /// </summary>
        private int _frame;

        /// <summary>
        /// This editor-only check is dropped from other builds by Conditional. It requires the
        /// value to come from Initialize or InitializeComponents, which set _initialized.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        private void Validate()
        {
            if(!_initialized)
                throw new NullReferenceException("Navigation not initialized! That means navigation stuff using outside of Navigation utility struct, which is not allowed!");
        }
        
        /// <summary>
        /// Editor-only check that e is a placeholder from an EntityCommandBuffer, whose Index is
        /// negative until playback. A real entity (Index &gt;= 0) throws.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        private void ValidateDeferredEntity(Entity e)
        {
            if(e.Index >= 0)
                throw new ArgumentException("Passed entity not deferred! Only deferred entities (from EntityCommandBuffer) allowed for that method!");
        }

        /// <summary>
        /// Call once per frame before issuing requests. Otherwise the frames written by Request,
        /// ForceStop and the other methods lag behind Time.frameCount.
        /// </summary>
        public void Update(SystemBase system)
        {
            _frame = Time.frameCount;
        }
        
        /// <summary>
        /// Holds the agent's tuning data in a read-only blob. GetData returns a copy of the blob's
        /// struct.
        /// </summary>
        [Serializable]
        public struct AgentBase : IComponentData, InterfacesStorage.IResearchAffectProvider<NavigationAgentBaseData>
        {
            public BlobAssetReference<NavigationAgentBaseData> value;

            public NavigationAgentBaseData GetData()
            {
                return value.Value;
            }
        }

        /// <summary>
        /// TargetPosition is the target the current path was built for, and RequestPosition is the
        /// latest one asked for. They differ only while a Request is pending: for example, target
        /// (5,0) with Request (8,2) keeps TargetPosition (5,0) until PathReady or PathInvalid
        /// resets both to (8,2).
        /// </summary>
        [Serializable]
        public struct AgentTarget : IComponentData
        {
            [SerializeField] private float2 _targetPosition;
            public float2 TargetPosition => _targetPosition;
            
            [SerializeField] private float2 _requestPosition;
            public float2 RequestPosition => _requestPosition;

            public static AgentTarget Create(float2 targetPosition, ref Navigation navigation)
            {
                return new AgentTarget
                {
                    _targetPosition = targetPosition,
                    _requestPosition = targetPosition
                };
            }

            public static void Request(float2 targetPosition, ref AgentTarget agentTarget, ref Navigation navigation)
            {
                agentTarget._requestPosition = targetPosition;
            }
        }

        /// <summary>
        /// _currentStatus describes the path in use and _requestStatus the latest request. Request
        /// changes only the latter, so an agent with a ready path keeps CurrentStatus PathReady
        /// while a new path is being asked for.
        /// </summary>
        [Serializable]
        public struct AgentStatus : IComponentData
        {
            [SerializeField] private int _requestFrame;
            [SerializeField] private int _pathId;
            [SerializeField] private EnumsStorage.PathRequestStatus _currentStatus;
            [SerializeField] private EnumsStorage.PathRequestStatus _requestStatus;

            public int PathId => _pathId;
            public int RequestFrame => _requestFrame;
            public EnumsStorage.PathRequestStatus CurrentStatus => _currentStatus;
            /// <summary>
            /// True for any request status other than PathReady, ReadyToRequest and Requested, for
            /// example Stand or Invalid.
            /// </summary>
            public bool Standing => _requestStatus != EnumsStorage.PathRequestStatus.PathReady 
                                    && _requestStatus != EnumsStorage.PathRequestStatus.ReadyToRequest
                                    && _requestStatus != EnumsStorage.PathRequestStatus.Requested;
            /// <summary>
            /// True from Request until a result arrives: the status is ReadyToRequest before
            /// RequestProcessed and Requested after it.
            /// </summary>
            public bool RequestInProgress => _requestStatus == EnumsStorage.PathRequestStatus.ReadyToRequest 
                                             || _requestStatus == EnumsStorage.PathRequestStatus.Requested;
            public bool ReadyToRequest => _requestStatus == EnumsStorage.PathRequestStatus.ReadyToRequest;

            /// <summary>
            /// Path id -1 marks "no path"; only the PathReady factory stores a real id.
            /// </summary>
            public static AgentStatus Create(int requestFrame, EnumsStorage.PathRequestStatus status, ref Navigation navigation)
            {
                return new AgentStatus
                {
                    _requestFrame = requestFrame,
                    _pathId = -1,
                    _currentStatus = status,
                    _requestStatus = status
                };
            }

            public static AgentStatus PathReady(int pathId, int requestFrame, EnumsStorage.PathRequestStatus status, ref Navigation navigation)
            {
                return new AgentStatus
                {
                    _requestFrame = requestFrame,
                    _pathId = pathId,
                    _currentStatus = status,
                    _requestStatus = status
                };
            }
            
            /// <summary>
            /// Leaves _pathId and _currentStatus untouched, so the existing path stays reported
            /// until a result replaces the whole status.
            /// </summary>
            public static void Request(int requestFrame, ref AgentStatus agentStatus, ref Navigation navigation)
            {
                agentStatus._requestFrame = requestFrame;
                agentStatus._requestStatus = EnumsStorage.PathRequestStatus.ReadyToRequest;
            }

            /// <summary>
            /// After this, ReadyToRequest reads false while RequestInProgress stays true.
            /// </summary>
            public static void RequestProcessed(ref AgentStatus agentStatus, ref Navigation navigation)
            {
                agentStatus._requestStatus = EnumsStorage.PathRequestStatus.Requested;
            }
            
            /// <summary>
            /// Sets both statuses to PathReady but keeps the previous _pathId and request frame.
            /// </summary>
            public static void Ready(ref AgentStatus agentStatus, ref Navigation navigation)
            {
                agentStatus._currentStatus = EnumsStorage.PathRequestStatus.PathReady;
                agentStatus._requestStatus = EnumsStorage.PathRequestStatus.PathReady;
            }
            
            /// <summary>
            /// Keeps the previous _pathId; only the two statuses change, and Standing becomes true.
            /// </summary>
            public static void Invalid(ref AgentStatus agentStatus, ref Navigation navigation)
            {
                agentStatus._currentStatus = EnumsStorage.PathRequestStatus.Invalid;
                agentStatus._requestStatus = EnumsStorage.PathRequestStatus.Invalid;
            }
        }
        
        /// <summary>
        /// Per-agent cached cell index and force. A default cache has cachedCellIndex 0, so right
        /// after a reset CellChanged(0) is false while any other cell reports true.
        /// </summary>
        [Serializable]
        public struct AgentCache : IComponentData
        {
            [SerializeField] public int cachedCellIndex;
            [SerializeField] public float2 cachedForce;

            public bool CellChanged(int cellIndex) => cachedCellIndex != cellIndex;
        }
        
        /// <summary>
        /// Records newTarget as the pending request and marks the status ReadyToRequest, stamped
        /// with the frame from the last Update.
        /// </summary>
        public void Request(float2 newTarget, ref AgentTarget currentAgentTarget, ref AgentStatus currentAgentStatus)
        {
            AgentTarget.Request(newTarget, ref currentAgentTarget, ref this);
            AgentStatus.Request(_frame, ref currentAgentStatus, ref this);
        }
        
        public void RequestProcessed(ref AgentStatus currentAgentStatus)
        {
            AgentStatus.RequestProcessed(ref currentAgentStatus, ref this);
        }

        /// <summary>
        /// Replaces the target with zero and the status with Stand and path id -1, discarding any
        /// pending request. AgentCache is left as it was.
        /// </summary>
        public void ForceStop(out AgentTarget currentAgentTarget, out AgentStatus currentAgentStatus)
        {
            currentAgentTarget = AgentTarget.Create(float2.zero, ref this);
            currentAgentStatus = AgentStatus.Create(_frame, EnumsStorage.PathRequestStatus.Stand, ref this);
        }
        
        /// <summary>
        /// Commits requestPosition as both target and request, stores pathId with status PathReady,
        /// and resets the cache so cell and force data from the previous path are dropped.
        /// </summary>
        public void PathReady(int pathId, float2 requestPosition, out AgentTarget currentAgentTarget, out AgentStatus currentAgentStatus, out AgentCache currentAgentCache)
        {
            currentAgentTarget = AgentTarget.Create(requestPosition, ref this);
            currentAgentStatus = AgentStatus.PathReady(pathId, _frame, EnumsStorage.PathRequestStatus.PathReady, ref this);
            currentAgentCache = new AgentCache();
        }
                
        /// <summary>
        /// Sets the target the same way as PathReady, but the status becomes Invalid with path id
        /// -1 and the cache is not reset.
        /// </summary>
        public void PathInvalid(float2 requestPosition, out AgentTarget currentAgentTarget, out AgentStatus currentAgentStatus)
        {
            currentAgentTarget = AgentTarget.Create(requestPosition, ref this);
            currentAgentStatus = AgentStatus.Create(_frame, EnumsStorage.PathRequestStatus.Invalid, ref this);
        }

        /// <summary>
        /// Unlike Request, this also overwrites TargetPosition and sets CurrentStatus to
        /// ReadyToRequest with path id -1, so the previous path is no longer reported as current.
        /// </summary>
        public void ForceRequest(float2 newTarget, out AgentTarget currentAgentTarget, out AgentStatus currentAgentStatus)
        {
            currentAgentTarget = AgentTarget.Create(newTarget, ref this);
            currentAgentStatus = AgentStatus.Create(_frame, EnumsStorage.PathRequestStatus.ReadyToRequest, ref this);
        }

        /// <summary>
        /// Writes the same two components as ForceRequest through a command buffer, so they change
        /// only at playback. AgentCache is not written.
        /// </summary>
        public void ForceRequestDeferred(float2 newTarget, Entity agentDeferredEntity, EntityCommandBuffer changeBuffer)
        {
            changeBuffer.SetComponent(agentDeferredEntity, AgentTarget.Create(newTarget, ref this));
            changeBuffer.SetComponent(agentDeferredEntity, AgentStatus.Create(_frame, EnumsStorage.PathRequestStatus.ReadyToRequest, ref this));
        }
        
        /// <summary>
        /// Parallel-writer form of the above; batchIndex is the sort key that orders these commands
        /// at playback.
        /// </summary>
        public void ForceRequestDeferred(float2 newTarget, Entity agentDeferredEntity, int batchIndex, EntityCommandBuffer.ParallelWriter changeBufferParallel)
        {
            changeBufferParallel.SetComponent(batchIndex, agentDeferredEntity, AgentTarget.Create(newTarget, ref this));
            changeBufferParallel.SetComponent(batchIndex, agentDeferredEntity, AgentStatus.Create(_frame, EnumsStorage.PathRequestStatus.ReadyToRequest, ref this));
        }        
        
        /// <summary>
        /// Returns a value whose _frame is 0, so call Update before issuing requests.
        /// </summary>
        public static Navigation Initialize(SystemBase system)
        {
            return new Navigation
            {
                _initialized = true
            };
        }
        
        /// <summary>
        /// Adds all four agent components to a newly converted entity. It builds its own Navigation
        /// because no system supplies one at conversion time.
        /// </summary>
        public static void InitializeComponents(EntityManager destinationManager, Entity agent, NavigationAgentBaseData baseData, NavigationAgentProxy _)
        {
            Navigation navigation = new Navigation
            {
                _initialized = true
            };
            
            destinationManager.AddComponentData(agent, new AgentBase
            {
                value = BlobConstructor.ConstructSharedImmutableData(baseData)
            });
                
            destinationManager.AddComponentData(agent, AgentTarget.Create(float2.zero, ref navigation));
            // Request frame -1 with status Stand means the agent starts idle, with no request and
            // no path.
            destinationManager.AddComponentData(agent, AgentStatus.Create(-1, EnumsStorage.PathRequestStatus.Stand, ref navigation));
            destinationManager.AddComponentData(agent, new AgentCache());
        }
	}
}
