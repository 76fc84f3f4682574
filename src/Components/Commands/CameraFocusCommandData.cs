/*
 * Command component describing a camera focus move: ground target, rotation, zoom, slope, timing
 * and curve.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility;
using Utility.BlittableAnimationCurve;

namespace Components.Commands
{
	[Serializable]
	public struct CameraFocusCommandData : IComponentData
	{
		public float2 targetPosition;

		public float rotatingSpeed;
		public float zoom;
		public float slope;
		public float toStartPositionTime;
		public AnimationCurve moveCurveBlittable;
		public float endTime;

		/// <summary>
		/// Lifts the 2D target onto the ground plane, so (3, 5) becomes (3, 0, 5).
		/// </summary>
		public float3 TargetPositionF3 => new float3(
				targetPosition.x,
				0f,
				targetPosition.y
			);
	}
}
