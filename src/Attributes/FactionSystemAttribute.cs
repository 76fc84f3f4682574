/*
 * Tags a class with a GameFaction value. The value is fixed at construction and exposed through
 * the read-only Faction property, which reflection over class attributes can read.
 */
using System;
using ScriptableObjectDefinitions;
using static ScriptableObjectDefinitions.MissionConfiguration;

namespace Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class FactionSystemAttribute : Attribute
    {
        public GameFaction Faction { get; }

        public FactionSystemAttribute(GameFaction faction)
        {
            Faction = faction;
        }
    }
}
