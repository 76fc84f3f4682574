/*
 * Pairs a Mesh reference with a float4x4 transform; copies of the struct share the same Mesh
 * object.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
	public struct CombineData
	{
		public Mesh mesh;
		public float4x4 matrix;
	}
}
