/*
 * Component holding one integer parameter for a command; Get wraps the given value.
 */
using System;
using Unity.Entities;

namespace Components.Commands
{
	[Serializable]
	public struct CommandParameterData : IComponentData
	{
		public int parameter;
		
		public static CommandParameterData Get (int parameter)
		{
			return new CommandParameterData()
			{
				parameter = parameter
			};
		}
	}
}
