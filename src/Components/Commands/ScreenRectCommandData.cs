/*
 * Component holding a screen rectangle packed into a float4 for a command; Get wraps the value.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.Commands
{
	[Serializable]
	public struct ScreenRectCommandData : IComponentData
	{
		public float4 value;
		
		public static ScreenRectCommandData Get(float4 x)
		{
			return new ScreenRectCommandData()
			{
				value = x
			};
		}
	}
}
