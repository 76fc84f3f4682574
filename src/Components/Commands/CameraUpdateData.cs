/*
 * Component wrapping a CameraData value so it can sit on an entity; Get builds it from one value.
 */
using System;
using Unity.Entities;
using Utility;

namespace Components.Commands
{
	[Serializable]
	public struct CameraUpdateData : IComponentData
	{
		public CameraData data;

		public static CameraUpdateData Get(CameraData data)
		{
			return new CameraUpdateData {
				data = data
			};
		}
	}
}
