/*
 * Counts units per squad in the shared GameState.SquadState array and chooses, for each squad,
 * which unit's object id is shown. Run skips an empty query and otherwise runs the job immediately
 * on the main thread. Execute reads each entity's ObjectId and SquadMarker flags and calls
 * UpdateSquad once for each of the eight squad flags that is set, so a unit marked for several
 * squads counts in each of them. The job only increments counts and replaces view ids, so it never
 * clears the array.
 */
using Components.RawComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;

namespace Systems.GameStateSystems
{
	[BurstCompile]
	public struct UpdateSquadStateJob: IJobEntityBatch
	{
		[ReadOnly]private ComponentTypeHandle<ObjectId> _objectIdTypeHandle;
		[ReadOnly]private ComponentTypeHandle<SquadMarker> _squadMarkerTypeHandle;
        [ReadOnly] private NativeParallelHashMap<int, int> _squadPriorityMap;
		[ReadOnly] private FlagUtility<SquadMarkerType, SquadMarkerConverter> _squadMarkerUtility;
		private NativeArray<SquadState> _squadState;

		public static void Run(SystemBase system, EntityQuery query)
		{
			// With an empty query the method returns before building the job, and SquadState keeps
			// its contents.
			if(query.IsEmpty)
				return;
			
			new UpdateSquadStateJob
			{
				_objectIdTypeHandle = system.GetComponentTypeHandle<ObjectId>(true),
				_squadMarkerTypeHandle = system.GetComponentTypeHandle<SquadMarker>(true),
				_squadPriorityMap = GameState.SquadPriorityMap,
				_squadMarkerUtility = FlagUtility<SquadMarkerType, SquadMarkerConverter>.Create(),
				//result data
				_squadState = GameState.SquadState,
			}.Run(query);
		}

		public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
		{
			var objectIds = batchInChunk.GetNativeArray(_objectIdTypeHandle);
			var squadMarkers = batchInChunk.GetNativeArray(_squadMarkerTypeHandle);

			for (var i = 0; i < squadMarkers.Length; i++)
			{
				var objectId = objectIds[i].value;
				var marker = squadMarkers[i].markerType;
				
				if(_squadMarkerUtility.HasFlag(marker, SquadMarkerType.Squad0))
					UpdateSquad(0, objectId);
				
				if(_squadMarkerUtility.HasFlag(marker, SquadMarkerType.Squad1))
					UpdateSquad(1, objectId);
				
				if(_squadMarkerUtility.HasFlag(marker, SquadMarkerType.Squad2))
					UpdateSquad(2, objectId);
				
				if(_squadMarkerUtility.HasFlag(marker, SquadMarkerType.Squad3))
					UpdateSquad(3, objectId);
			
				if(_squadMarkerUtility.HasFlag(marker, SquadMarkerType.Squad4))
					UpdateSquad(4, objectId);
				
				if(_squadMarkerUtility.HasFlag(marker, SquadMarkerType.Squad5))
					UpdateSquad(5, objectId);
			
				if(_squadMarkerUtility.HasFlag(marker, SquadMarkerType.Squad6))
					UpdateSquad(6, objectId);
			
				if(_squadMarkerUtility.HasFlag(marker, SquadMarkerType.Squad7))
					UpdateSquad(7, objectId);
			}
		}

		private void UpdateSquad(int squadIndex, int objectId)
		{
			// The element is read, changed and written back, because NativeArray indexing returns
			// a copy of the struct.
			var state = _squadState[squadIndex];
					
			state.unitCount++;
					
			// A negative viewObjectId marks a squad with no chosen unit yet, and the first unit
			// seen fills it.
			if (state.viewObjectId < 0)
			{
				state.viewObjectId = objectId;
			}	
			else if(!_squadPriorityMap.ContainsKey(objectId))
			{
				Debug.LogError($"Missing '{objectId}' in ui squad priority map");
			}
			else if(!_squadPriorityMap.ContainsKey(state.viewObjectId))
			{
				Debug.LogError($"Missing '{state.viewObjectId}' in ui squad priority map");
			}
			else if (_squadPriorityMap[objectId] > _squadPriorityMap[state.viewObjectId])
			{
				state.viewObjectId = objectId;
			}

			_squadState[squadIndex] = state;
		}
	}
}
