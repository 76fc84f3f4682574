// Stands in for UnityEngine.Scripting.Preserve: a hint to Unity's code stripping, which does not happen here.
using System;

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class PreserveAttribute : Attribute
    {
    }
}
