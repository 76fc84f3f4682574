using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

namespace ScriptableObjectDefinitions
{
    /// <summary>
    /// Represents a class that needs to create definition not by using a script, but using CreateAssetMenu and it will be
    /// available in editor at the assets section labeled as DNO/Settings/Create Event Trigger Object TagSet Definition.
    /// </summary>
    [CreateAssetMenu(fileName = "EventTriggerObjectTagSetDefinition",
        menuName = "DNO/Settings/Create Event Trigger Object TagSet Definition", order = 0)]
    public class EventTriggerObjectTagSetDefinition : ScriptableObject
    {

        /// <summary>
        /// Represents a list of tag sets which will be used by game world configurations for checking trigger points.
        /// </summary>
        public List<EventTriggerObjectTagSet> eventTriggerObjectTagSets;

        /// <summary>
        /// Allows to get tag set by specified tag set special id.
        /// </summary>
        /// <param name="id">Special tag set id to get.</param>
        /// <returns>Instance of tag set with specified id.</returns>
        /// <exception cref="Exception">if tag set with specified id doesn't exist.</exception>
        public EventTriggerObjectTagSet GetSetById (int id)
        {
            // Any followed by First walks the list twice. A null list throws before the lookup
            // runs, and when ids are duplicated the first match in list order is returned.
            if (eventTriggerObjectTagSets.Any(s => s.id == id))
            {
                return eventTriggerObjectTagSets.First(s => s.id == id);
            }

            throw new Exception($"Has no tag set with id: {id}");
        }
    }   
}
