/*
 * Data-free PropertyAttribute marker for fields, which Unity can pair with a property drawer.
 */
using System;
using UnityEngine;

namespace Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public class DayCycleControlAttribute : PropertyAttribute
    {
        public DayCycleControlAttribute()
        {
        }
    }
}
