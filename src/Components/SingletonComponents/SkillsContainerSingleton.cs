/*
 * Serializable shared native handler type that wraps a SkillsContainer.
 */
using System;
using Unity.Transforms;
using Utility;

namespace Components.SingletonComponents
{
    [Serializable]
    public class SkillsContainerSingleton : SharedNativeHandler<SkillsContainer> { }
}
