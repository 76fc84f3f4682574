/*
 * Field PropertyAttribute that names another field and a value to compare it against, plus
 * HideIfEqual, which defaults to false. At most one may sit on a field, and it is not inherited.
 * Value is typed object, so any constant allowed as an attribute argument fits.
 */
using System;
using UnityEngine;

namespace Attributes
{
    [AttributeUsage(AttributeTargets.Field,
                    AllowMultiple = false,
                    Inherited = false)]
    public class ValueDependFieldAttribute : PropertyAttribute
    {
        public bool HideIfEqual;
        public string Field;
        public object Value;
        
        public ValueDependFieldAttribute(
            string field,
            object value,
            bool hideIfEqual = false)
        {
            Field = field;
            Value = value;
            HideIfEqual = hideIfEqual;
        }
    }
}
