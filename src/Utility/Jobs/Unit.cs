using Unity.Entities;

namespace Utility.Jobs.Unit
{
    /// <summary>
    /// Marks a unit the audio bridge counts into the crowd around the camera target.
    /// </summary>
    public struct Test : IComponentData
    {
    }
}
