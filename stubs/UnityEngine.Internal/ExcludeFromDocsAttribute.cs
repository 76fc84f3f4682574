// Stands in for UnityEngine.Internal.ExcludeFromDocs: a documentation marker.
using System;

namespace UnityEngine.Internal
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class ExcludeFromDocsAttribute : Attribute
    {
    }
}
