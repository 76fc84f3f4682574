/*
 * Marker PropertyAttribute for fields with no data, which Unity can match to a property drawer.
 */
using System;
using UnityEngine;

namespace Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ComponentDataNameAttribute : PropertyAttribute
    {
        public ComponentDataNameAttribute()
        {
        }
    }
}
