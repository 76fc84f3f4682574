/*
 * Plain marker attribute with no data, allowed on classes, structs, methods and fields. It is not
 * a PropertyAttribute.
 */
using System;

namespace Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Field)]
    public class ExcludeFromDocs : Attribute
    {
        public ExcludeFromDocs()
        { }
    }
}
