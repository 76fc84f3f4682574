/*
 * Has Unity call EarlyInit once, after assemblies load and before the first scene loads, and
 * EarlyInit immediately runs CreateJobReflectionData.
 */
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Burst;

internal partial class __JobReflectionRegistrationOutput__3861714591
{
	[UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterAssembliesLoaded)]
	public static void EarlyInit()
	{
		CreateJobReflectionData();
	}
}
