/*
 * Converts the authoring GameObject into an entity by adding a default GameRunningSingleton
 * component, one authoring per GameObject.
 */
using Unity.Entities;
using UnityEngine;

namespace Components.SingletonComponents {
	[DisallowMultipleComponent]
	public class GameRunningSingletonAuthoring : MonoBehaviour, IConvertGameObjectToEntity {
		public void Convert(Entity __entity, EntityManager __dstManager, GameObjectConversionSystem __conversionSystem) {
			__dstManager.AddComponentData(__entity, new GameRunningSingleton());
		}
	}
}
