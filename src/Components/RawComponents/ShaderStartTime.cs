/*
 * Two per-entity float components that the MaterialProperty attribute binds to the shader
 * properties _StartTime and _StartTimeSecond, so each rendered entity feeds its own two start
 * times to its material.
 */
using Unity.Entities;
using Unity.Rendering;

namespace Components.RawComponents
{
	[System.Serializable]
	[MaterialProperty("_StartTime", MaterialPropertyFormat.Float)]
	public struct ShaderStartTime : IComponentData
	{
		public float Value;

		public ShaderStartTime(float value)
		{
			Value = value;
		}
	}

	[System.Serializable]
	[MaterialProperty("_StartTimeSecond", MaterialPropertyFormat.Float)]
	public struct ShaderSecondStartTime : IComponentData
	{
		public float Value;
		
		public ShaderSecondStartTime(float value)
		{
			Value = value;
		}
	}
}
