/*
 * Singleton for camera shake: a time value and a blittable shake curve.
 */
using Unity.Entities;
using Utility.BlittableAnimationCurve;

namespace Components.SingletonComponents
{
    public struct CameraShakeSingleton : IComponentData
    {
        public float time;
        public AnimationCurve curve;
    }
}
