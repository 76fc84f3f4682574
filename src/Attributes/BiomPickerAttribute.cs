/*
 * Field attribute that stores its single string argument in field, for an inspector drawer to
 * read.
 */
using System;
using UnityEngine;

namespace Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public class BiomPickerAttribute : PropertyAttribute
    {
        public string field;

        public BiomPickerAttribute(string field) 
        {
            this.field = field;
        }
    }
}
