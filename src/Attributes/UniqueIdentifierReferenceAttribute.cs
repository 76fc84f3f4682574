/*
 * Field PropertyAttribute with one flag, hideLabel, which is false when the attribute is written
 * without arguments.
 */
using System;
using UnityEngine;

namespace Attributes
{    
    [AttributeUsage(AttributeTargets.Field)]
    public class UniqueIdentifierReferenceAttribute : PropertyAttribute
    {
        public bool hideLabel;
        
        public UniqueIdentifierReferenceAttribute(
            bool hideLabel = false)
        {
            this.hideLabel = hideLabel;
        }
    }
}
