/*
 * Field-only PropertyAttribute marker that carries no arguments or data of its own.
 */
using System;
using UnityEngine;

namespace Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public class InspectorReadOnlyAttribute : PropertyAttribute
    {
        public InspectorReadOnlyAttribute()
        { }
    }
}
