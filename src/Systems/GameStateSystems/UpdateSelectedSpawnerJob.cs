/*
 * Fills in the UI state for one selected enemy spawner. Run proceeds only when the query matches
 * exactly one entity. It clears the shared GameState.SelectedSpawnerBatchValues list and runs the
 * job on the main thread. Execute reads either an EnemySpawner or an EnemyTriggerSpawner from the
 * chunk and copies timing and mode flags into the SelectedBuildingsState held by the
 * NativeReference. It also appends one SpawnerBatchState per spawn batch to the shared list.
 */
using Components;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Systems.GameStateSystems
{
	[BurstCompile]
	public struct UpdateSelectedSpawnerJob : IJobEntityBatch
	{
		/// <summary>
		/// Shared with the caller: Execute edits a local copy and writes it back only at the end.
		/// </summary>
		private NativeReference<SelectedBuildingsState> _buildingState;
		private NativeList<SpawnerBatchState> _spawnerBatchValues;

		[ReadOnly]
		private GameStateArchetypesStorage _gameStateArchetypesStorage;

		[ReadOnly]
		private ComponentTypeHandle<EnemySpawner> _enemySpawnerHandle;
		[ReadOnly]
		private ComponentTypeHandle<EnemyTriggerSpawner> _enemyTriggerSpawnerHandle;


		[WriteOnly]
		private EntityCommandBuffer _ecb;


		public static void Run(GameStateUpdateHandler system, EntityQuery query,
			NativeReference<SelectedBuildingsState> stateReference, EntityCommandBuffer ecb)
		{
			if (query.IsEmptyIgnoreFilter)
			{
				return;
			}
			//All spawner UI params rely on their existence. There should not be an instance of spawner without these components
			int queryCount = query.CalculateEntityCount();
			// Zero or several matches leave both the state and the batch list untouched.
			if (queryCount != 1)
			{
				return;
			}
			var job = new UpdateSelectedSpawnerJob()
			{
				_buildingState = stateReference,
				_enemySpawnerHandle = system.GetComponentTypeHandle<EnemySpawner>(true),
				_enemyTriggerSpawnerHandle = system.GetComponentTypeHandle<EnemyTriggerSpawner>(true),
				_gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
				_ecb = ecb
			};
			// Clearing before the job runs keeps the list to the current selection's batches only.
			GameState.SelectedSpawnerBatchValues.Clear();
			job._spawnerBatchValues = GameState.SelectedSpawnerBatchValues;
			job.Run(query);
		}

		public void Execute(
			ArchetypeChunk chunk,
			int chunkIndex)
		{
			SelectedBuildingsState selectedBuildingState = _buildingState.Value;

			NativeArray<EnemySpawner> spawnersInChunk = chunk.GetNativeArray(_enemySpawnerHandle);
			NativeArray<EnemyTriggerSpawner> triggerSpawnersInChunk = chunk.GetNativeArray(_enemyTriggerSpawnerHandle);

			// The regular spawner is checked first, so a chunk holding both component types is
			// treated as a regular spawner.
			if (spawnersInChunk.Length == 1)
			{
				_gameStateArchetypesStorage.UpdateGameState(_ecb, GameStateUpdateTaskType.UI);

				EnemySpawner spawner = spawnersInChunk[0];
				selectedBuildingState.spawnerState.isTriggerSpawn = false;
				selectedBuildingState.spawnerState.nextSpawnTime = spawner.nextSpawnTime;

				ref EnemySpawnerData data = ref spawner.data.Value;

				// This return skips the final write-back, so the stored state keeps its previous
				// values, though the UI update task was already queued.
				if (data.spawnTimeOffset <= 0f && data.spawnsLimit == 1)
					return;

				selectedBuildingState.spawnerState.isMoveSpawn = data.moveToWavesPoint;
				selectedBuildingState.spawnerState.spawnInterval = data.spawnTimeInterval;
				selectedBuildingState.spawnerState.isMultipleSpawn = data.spawnsLimit != 1;


				for (int i = 0; i < data.spawnBatch.Length; i++)
				{
					int enemyPrefabReference = data.spawnBatch[i].prefabReference;
					// Midpoint of the count range, rounded up: a range of (3, 6) sums to 9, halves
					// to 4.5 and gives 5.
					int spawnCount = (int)math.ceil(math.csum(data.spawnBatch[i].countRange) / 2f);
					_spawnerBatchValues.Add(new SpawnerBatchState(enemyPrefabReference,spawnCount));
				}
			}
			else if(triggerSpawnersInChunk.Length == 1)
			{
				EnemyTriggerSpawner spawner = triggerSpawnersInChunk[0];
				ref EnemyTriggerSpawnerData data = ref spawner.data.Value;
				
				selectedBuildingState.spawnerState.spawnInterval = data.spawnTimeInterval;
				selectedBuildingState.spawnerState.isMultipleSpawn = data.spawnsLimit != 1;
				selectedBuildingState.spawnerState.isTriggerSpawn = true;
				selectedBuildingState.spawnerState.triggerType = data.triggerType;


				for (int i = 0; i < data.spawnBatch.Length; i++)
				{
					int enemyPrefabReference = data.spawnBatch[i].prefabReference;
					int spawnCount = (int)math.ceil(math.csum(data.spawnBatch[i].countRange) / 2f);
					_spawnerBatchValues.Add(new SpawnerBatchState(enemyPrefabReference, spawnCount));
				}
			}
			else
			{
				return;
			}

			// Needed because SelectedBuildingsState was copied by value at the start.
			_buildingState.Value = selectedBuildingState;
		}
	}


}
