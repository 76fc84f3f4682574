/*
 * Field-only PropertyAttribute that has no arguments and no state, for Unity to match to a drawer.
 */
using System;
using UnityEngine;

namespace Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public class EventTriggerObjectTagSetAttribute : PropertyAttribute
    {
        public EventTriggerObjectTagSetAttribute() 
        { }
    }
}
