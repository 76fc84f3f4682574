/*
 * Exposes ten fields of MissionConfiguration to Unity.Properties: its name and id, type, faction,
 * title and description text, two difficulty arrays, a cutscene flag and the end-screen type. The
 * constructor adds one nested property per field, in the order visitors will meet them. It
 * registers a list bag for each of the two array types just before the property that holds it. Two
 * properties, missionId and type, also copy their fields' custom attributes by reflection when
 * constructed, so code reading attributes from those properties sees the same ones as on the
 * fields; the other eight carry none. All ten are read-write.
 */
using System;
using System.Reflection;
using Unity.Properties;

namespace Unity.Properties.Generated
{
    class ScriptableObjectDefinitions_MissionConfiguration_PropertyBag : ContainerPropertyBag<global::ScriptableObjectDefinitions.MissionConfiguration>
    {
        public ScriptableObjectDefinitions_MissionConfiguration_PropertyBag()
        {
            AddProperty(new name_Property());
            AddProperty(new missionId_Property());
            AddProperty(new type_Property());
            AddProperty(new faction_Property());
            AddProperty(new missionTitle_Property());
            AddProperty(new missionDescription_Property());
            // RegisterList makes a list bag for DifficultyConfiguration[] under this container, so
            // visitors can step into the difficulties array element by element.
            PropertyBag.RegisterList<global::ScriptableObjectDefinitions.MissionConfiguration, global::ScriptableObjectDefinitions.DifficultyConfiguration[], global::ScriptableObjectDefinitions.DifficultyConfiguration>();
            AddProperty(new difficulties_Property());
            // The same registration for int[], which orderOfDifficulties needs. Each distinct
            // array type gets its own call, so a new array field of another element type would
            // need one more.
            PropertyBag.RegisterList<global::ScriptableObjectDefinitions.MissionConfiguration, System.Int32[], System.Int32>();
            AddProperty(new orderOfDifficulties_Property());
            AddProperty(new onlyCutscene_Property());
            AddProperty(new endScreenType_Property());
        }

        class name_Property : Property<global::ScriptableObjectDefinitions.MissionConfiguration, System.String>
        {
            public override string Name => "name";
            public override bool IsReadOnly => false;


            /// <summary>
            /// Reads and writes the container's name member directly, with no trimming or
            /// validation of the string.
            /// </summary>
            public override System.String GetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container) => container.name;
            public override void SetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container, System.String value) => container.name = value;
        }

        class missionId_Property : Property<global::ScriptableObjectDefinitions.MissionConfiguration, System.Int32>
        {
            public override string Name => "missionId";
            public override bool IsReadOnly => false;

            /// <summary>
            /// Runs once per property instance. GetField needs a public instance field named
            /// exactly missionId, and every custom attribute on that field is added to this
            /// property, so renaming the field or making it non-public breaks this constructor.
            /// </summary>
            public missionId_Property() { AddAttributes(typeof(global::ScriptableObjectDefinitions.MissionConfiguration).GetField("missionId", BindingFlags.Public | BindingFlags.Instance).GetCustomAttributes()); }
            public override System.Int32 GetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container) => container.missionId;
            public override void SetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container, System.Int32 value) => container.missionId = value;
        }

        class type_Property : Property<global::ScriptableObjectDefinitions.MissionConfiguration, ScriptableObjectDefinitions.MissionConfiguration.MissionType>
        {
            public override string Name => "type";
            public override bool IsReadOnly => false;

            /// <summary>
            /// The same attribute copy for the type field; attributes added to the field are picked
            /// up the next time this property is constructed.
            /// </summary>
            public type_Property() { AddAttributes(typeof(global::ScriptableObjectDefinitions.MissionConfiguration).GetField("type", BindingFlags.Public | BindingFlags.Instance).GetCustomAttributes()); }
            public override ScriptableObjectDefinitions.MissionConfiguration.MissionType GetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container) => container.type;
            public override void SetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container, ScriptableObjectDefinitions.MissionConfiguration.MissionType value) => container.type = value;
        }

        class faction_Property : Property<global::ScriptableObjectDefinitions.MissionConfiguration, ScriptableObjectDefinitions.MissionConfiguration.GameFaction>
        {
            public override string Name => "faction";
            public override bool IsReadOnly => false;


            /// <summary>
            /// The enum value is copied in and out as is; SetValue does not check that it is a
            /// defined GameFaction member.
            /// </summary>
            public override ScriptableObjectDefinitions.MissionConfiguration.GameFaction GetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container) => container.faction;
            public override void SetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container, ScriptableObjectDefinitions.MissionConfiguration.GameFaction value) => container.faction = value;
        }

        class missionTitle_Property : Property<global::ScriptableObjectDefinitions.MissionConfiguration, System.String>
        {
            public override string Name => "missionTitle";
            public override bool IsReadOnly => false;


            public override System.String GetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container) => container.missionTitle;
            public override void SetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container, System.String value) => container.missionTitle = value;
        }

        class missionDescription_Property : Property<global::ScriptableObjectDefinitions.MissionConfiguration, System.String>
        {
            public override string Name => "missionDescription";
            public override bool IsReadOnly => false;


            public override System.String GetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container) => container.missionDescription;
            public override void SetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container, System.String value) => container.missionDescription = value;
        }

        class difficulties_Property : Property<global::ScriptableObjectDefinitions.MissionConfiguration, global::ScriptableObjectDefinitions.DifficultyConfiguration[]>
        {
            public override string Name => "difficulties";
            public override bool IsReadOnly => false;


            /// <summary>
            /// Returns the array reference itself, so writing difficulties[0] through the result
            /// changes the container's array. SetValue swaps in a new array and keeps no copy of
            /// the old one.
            /// </summary>
            public override global::ScriptableObjectDefinitions.DifficultyConfiguration[] GetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container) => container.difficulties;
            public override void SetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container, global::ScriptableObjectDefinitions.DifficultyConfiguration[] value) => container.difficulties = value;
        }

        class orderOfDifficulties_Property : Property<global::ScriptableObjectDefinitions.MissionConfiguration, System.Int32[]>
        {
            public override string Name => "orderOfDifficulties";
            public override bool IsReadOnly => false;


            /// <summary>
            /// Nothing here ties the length or contents of this int array to the difficulties
            /// array; for example, setting it to {2, 0, 1} stores exactly those three ints.
            /// </summary>
            public override System.Int32[] GetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container) => container.orderOfDifficulties;
            public override void SetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container, System.Int32[] value) => container.orderOfDifficulties = value;
        }

        class onlyCutscene_Property : Property<global::ScriptableObjectDefinitions.MissionConfiguration, System.Boolean>
        {
            public override string Name => "onlyCutscene";
            public override bool IsReadOnly => false;


            /// <summary>
            /// A plain bool copied in and out, which visitors can change like any other read-write
            /// property.
            /// </summary>
            public override System.Boolean GetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container) => container.onlyCutscene;
            public override void SetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container, System.Boolean value) => container.onlyCutscene = value;
        }

        /// <summary>
        /// endScreenType is the last property added, so it is the last one a visitor reaches on a
        /// MissionConfiguration.
        /// </summary>
        class endScreenType_Property : Property<global::ScriptableObjectDefinitions.MissionConfiguration, ScriptableObjectDefinitions.MissionConfiguration.MissionEndScreenType>
        {
            public override string Name => "endScreenType";
            public override bool IsReadOnly => false;


            public override ScriptableObjectDefinitions.MissionConfiguration.MissionEndScreenType GetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container) => container.endScreenType;
            public override void SetValue(ref global::ScriptableObjectDefinitions.MissionConfiguration container, ScriptableObjectDefinitions.MissionConfiguration.MissionEndScreenType value) => container.endScreenType = value;
        }
    }
}
