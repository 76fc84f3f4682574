/*
 * Component holding a 2D ground position for a command, with Get as a shorthand constructor.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.Commands
{
	[Serializable]
	public struct CommandGroundPositionData : IComponentData
	{
		public float2 value;
		
		public static CommandGroundPositionData Get(float2 x)
		{
			return new CommandGroundPositionData()
			{
				value = x
			};
		}
	}
}
