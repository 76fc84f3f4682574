/*
 * Stores enum display options for a field as a Unity PropertyAttribute, so an inspector drawer
 * keyed to this attribute can read them. Three constructors fill the same five public fields. Only
 * the last one lets callers set isMultiple; the other two leave it false.
 */
using System;
using UnityEngine;

namespace Attributes
{
    //Simple attribute framework for easy enum utilities
    [AttributeUsage(AttributeTargets.Field)]
    public class BetterEnumAttribute : PropertyAttribute
    {
        public Type t;
        /// <summary>
        /// Stays null unless a caller passes filters. Nothing here checks or copies the array.
        /// </summary>
        public string[] optionalContainsFilter;
        public bool caseSensitive;
        /// <summary>
        /// This is true only when set through the constructor that takes isMultiple as its second
        /// argument.
        /// </summary>
        public bool isMultiple;
        public bool strictEquality;
        
        public BetterEnumAttribute(Type t, string[] optionalContainsFilter = null, bool caseSensitive = false, bool strictEquality = false)
        {
            this.t = t;
            this.optionalContainsFilter = optionalContainsFilter;
            this.caseSensitive = caseSensitive;
            isMultiple = false;
            this.strictEquality = strictEquality;
        }
        
        /// <summary>
        /// Single-value form with the name filters listed one by one, e.g.
        /// [BetterEnum(typeof(T), "resource", "enemy")].
        /// </summary>
        public BetterEnumAttribute(Type t, params string[] optionalContainsFilter)
            : this(t, optionalContainsFilter, false, false)
        {
        }

        public BetterEnumAttribute(Type t, bool isMultiple, string[] optionalContainsFilter = null, bool caseSensitive = false, bool strictEquality = false)
        {
            this.t = t;
            this.optionalContainsFilter = optionalContainsFilter;
            this.caseSensitive = caseSensitive;
            this.isMultiple = isMultiple;
            this.strictEquality = strictEquality;
        }
    }
}
