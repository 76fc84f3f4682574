/*
 * Component naming another entity as the target of a selection command, set through the
 * constructor.
 */
using System;
using Unity.Entities;

namespace Components.Commands.SelectionCommands
{
	[Serializable]
	public struct SelectFromOtherSystemCommand : IComponentData
	{
		public Entity targetEntity;

		public SelectFromOtherSystemCommand(Entity targetEntity) {
			this.targetEntity = targetEntity;
		}
	}
}
