/*
 * Geometry of a box-shaped obstacle: four bottom and four top corners, bounds and a six-plane
 * frustum, with index lookups that return NaN for indices outside 0 to 5.
 */
using System;
using Utility;
using Unity.Mathematics;
using UnityEngine;

namespace Components.Structs
{
	[Serializable]
	public struct ProjectileObstacleBaseData
	{
		public Frustum Frustum;
		public float3x4 BottomPoints;
		public float3x4 TopPoints;
		public float3 Min; 
		public float3 Max; 

		public float3 GetPlanePointByIndex (int index) {
			if (index == 0) return BottomPoints.c0;
			if (index == 1) return BottomPoints.c1;
			if (index == 2) return BottomPoints.c2;
			if (index == 3) return BottomPoints.c3;
			if (index == 4) return TopPoints.c0;
			if (index == 5) return BottomPoints.c0;
			return new float3(float.NaN);
		}

		/// <summary>
		/// Faces 0 to 3 are sides, ordered bottom corner, top corner, next top corner, next bottom
		/// corner, with face 3 wrapping from corner 3 back to 0; face 4 is the top and 5 the
		/// bottom.
		/// </summary>
		public float3x4 GetSideRectByIndex(int index) {
			if (index == 0) return new float3x4(BottomPoints.c0, TopPoints.c0, TopPoints.c1, BottomPoints.c1); 
			if (index == 1) return new float3x4(BottomPoints.c1, TopPoints.c1, TopPoints.c2, BottomPoints.c2); 
			if (index == 2) return new float3x4(BottomPoints.c2, TopPoints.c2, TopPoints.c3, BottomPoints.c3); 
			if (index == 3) return new float3x4(BottomPoints.c3, TopPoints.c3, TopPoints.c0, BottomPoints.c0); 
			if (index == 4) return new float3x4(TopPoints.c0, TopPoints.c1, TopPoints.c2, TopPoints.c3); 
			if (index == 5) return new float3x4(BottomPoints.c0, BottomPoints.c1, BottomPoints.c2, BottomPoints.c3); 
			return new float3x4(float.NaN);
		}
	}
	
	[Serializable]
	public struct Frustum {
		public float4 p0;
		public float4 p1;
		public float4 p2;
		public float4 p3;
		public float4 p4;
		public float4 p5;
		
		/// <summary>
		/// Maps 0 to 5 onto p0 to p5; any other index, negatives included, yields an all-NaN plane
		/// instead of throwing.
		/// </summary>
		public float4 this[int index] {
			get {
				if (index == 0) return p0;
				if (index == 1) return p1;
				if (index == 2) return p2;
				if (index == 3) return p3;
				if (index == 4) return p4;
				if (index == 5) return p5;
				return new float4(float.NaN);
			}
		}
	}
}
