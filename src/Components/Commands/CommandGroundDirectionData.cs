/*
 * Component holding a 2D ground direction for a command, with Get as a shorthand constructor.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.Commands
{
	[Serializable]
	public struct CommandGroundDirectionData : IComponentData
	{
		public float2 value;
		
		public static CommandGroundDirectionData Get(float2 x)
		{
			return new CommandGroundDirectionData()
			{
				value = x
			};
		}
	}
}
