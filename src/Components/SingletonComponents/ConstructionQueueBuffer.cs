/*
 * Wraps one Entity as a dynamic buffer element, with implicit conversions both ways so entries and
 * entities can be assigned to each other directly.
 */
using System;
using Unity.Entities;

namespace Components.SingletonComponents
{
	/// <summary>
	/// Capacity zero keeps no elements inside the chunk, so every entry is stored outside it.
	/// </summary>
	[InternalBufferCapacity(0)]
	public struct ConstructionQueueBuffer: IBufferElementData, IEquatable<Entity>
	{
		public Entity constructionEntity;
		public static implicit operator ConstructionQueueBuffer(Entity constructionEntity) =>
			new ConstructionQueueBuffer
			{
				constructionEntity = constructionEntity
			};

		public static implicit operator Entity(ConstructionQueueBuffer constructionBufferEntity) =>
			constructionBufferEntity.constructionEntity;
		

		public bool Equals(Entity other)
		{
			return constructionEntity.Equals(other);
		}
	}
}
