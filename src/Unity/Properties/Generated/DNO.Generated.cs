/*
 * Describes four save-data types and Components.Boid to the Unity.Properties system, so its
 * visitors can walk their fields by name without reflection. Each PropertyBag class fills itself
 * in its constructor with nested Property classes, one per field. Each Property reads or writes a
 * single field of the container it is handed by ref. A visitor asks a bag for its properties, then
 * calls GetValue or SetValue on each in the order they were added. The Boid bag serves the boid
 * field of the animal save data, and the waves config bag also registers a list bag so its waves
 * array can be walked element by element.
 */
namespace Unity.Properties.Generated
{
    /// <summary>
    /// Property bag for one animal save record, with position, rotation, id, boid state and a
    /// destroy timer. Each field is exposed through its own nested Property class declared below.
    /// </summary>
    class Utility_BoidAnimalsSaveData_PropertyBag : ContainerPropertyBag<Utility.BoidAnimalsSaveData>
    {
        /// <summary>
        /// The AddProperty calls set the order in which visitors meet the fields: position first,
        /// delayedDestroyTime last. Reordering them changes that visiting order but not which
        /// fields exist.
        /// </summary>
        public Utility_BoidAnimalsSaveData_PropertyBag()
        {
            AddProperty<Unity.Mathematics.float3>(new position_Property());
            AddProperty<Unity.Mathematics.float4>(new rotation_Property());
            AddProperty<int>(new objectId_Property());
            // The boid value is itself a container. Components_Boid_PropertyBag further down
            // describes its velocity and lastSecondPos fields once a visitor descends into it.
            AddProperty<Components.Boid>(new boid_Property());
            AddProperty<float>(new delayedDestroyTime_Property());
        }

        /// <summary>
        /// Maps the name "position" to the container's position field as a float3. GetValue and
        /// SetValue touch that field and nothing else.
        /// </summary>
        class position_Property : Property<Utility.BoidAnimalsSaveData, Unity.Mathematics.float3>
        {
            public override string Name => "position";
            /// <summary>
            /// False lets visitors that write, not only those that read, call SetValue on this
            /// property.
            /// </summary>
            public override bool IsReadOnly => false;

            /// <summary>
            /// The container comes in by ref, so a struct container is read in place rather than
            /// copied first.
            /// </summary>
            public override Unity.Mathematics.float3 GetValue(ref Utility.BoidAnimalsSaveData container)
            {
                return container.position;
            }

            /// <summary>
            /// Writing through the ref changes the caller's container itself. For a struct held in
            /// a local or array slot, the new position is visible to the caller after the call
            /// returns.
            /// </summary>
            public override void SetValue(ref Utility.BoidAnimalsSaveData container, Unity.Mathematics.float3 value)
            {
                container.position = value;
            }
        }
        /// <summary>
        /// Rotation is kept as a float4 and position as a float3. Each property declares its own
        /// value type, so visitors see four and three components respectively.
        /// </summary>
        class rotation_Property : Property<Utility.BoidAnimalsSaveData, Unity.Mathematics.float4>
        {
            public override string Name => "rotation";
            public override bool IsReadOnly => false;

            public override Unity.Mathematics.float4 GetValue(ref Utility.BoidAnimalsSaveData container)
            {
                return container.rotation;
            }

            public override void SetValue(ref Utility.BoidAnimalsSaveData container, Unity.Mathematics.float4 value)
            {
                container.rotation = value;
            }
        }
        /// <summary>
        /// Plain int field. The value is stored as given, with no check for negative or duplicate
        /// ids.
        /// </summary>
        class objectId_Property : Property<Utility.BoidAnimalsSaveData, int>
        {
            public override string Name => "objectId";
            public override bool IsReadOnly => false;

            public override int GetValue(ref Utility.BoidAnimalsSaveData container)
            {
                return container.objectId;
            }

            public override void SetValue(ref Utility.BoidAnimalsSaveData container, int value)
            {
                container.objectId = value;
            }
        }
        /// <summary>
        /// The value type here is Components.Boid. If Boid is a struct, GetValue hands back a copy,
        /// and edits to that copy reach the container only when passed back through SetValue.
        /// </summary>
        class boid_Property : Property<Utility.BoidAnimalsSaveData, Components.Boid>
        {
            public override string Name => "boid";
            public override bool IsReadOnly => false;

            public override Components.Boid GetValue(ref Utility.BoidAnimalsSaveData container)
            {
                return container.boid;
            }

            public override void SetValue(ref Utility.BoidAnimalsSaveData container, Components.Boid value)
            {
                container.boid = value;
            }
        }
        /// <summary>
        /// Float timer stored exactly as passed. No clamping is applied, so negative values pass
        /// through unchanged.
        /// </summary>
        class delayedDestroyTime_Property : Property<Utility.BoidAnimalsSaveData, float>
        {
            public override string Name => "delayedDestroyTime";
            public override bool IsReadOnly => false;

            public override float GetValue(ref Utility.BoidAnimalsSaveData container)
            {
                return container.delayedDestroyTime;
            }

            public override void SetValue(ref Utility.BoidAnimalsSaveData container, float value)
            {
                container.delayedDestroyTime = value;
            }
        }
    }
}

namespace Unity.Properties.Generated
{
    /// <summary>
    /// Bag for the boid component. It is reached both directly and through the boid property of the
    /// animal save data above.
    /// </summary>
    class Components_Boid_PropertyBag : ContainerPropertyBag<Components.Boid>
    {
        public Components_Boid_PropertyBag()
        {
            // Both fields are float2. A visitor tells them apart only by Name, "velocity" or
            // "lastSecondPos", so the two Name strings must stay distinct.
            AddProperty<Unity.Mathematics.float2>(new velocity_Property());
            AddProperty<Unity.Mathematics.float2>(new lastSecondPos_Property());
        }

        class velocity_Property : Property<Components.Boid, Unity.Mathematics.float2>
        {
            public override string Name => "velocity";
            public override bool IsReadOnly => false;

            public override Unity.Mathematics.float2 GetValue(ref Components.Boid container)
            {
                return container.velocity;
            }

            public override void SetValue(ref Components.Boid container, Unity.Mathematics.float2 value)
            {
                container.velocity = value;
            }
        }
        /// <summary>
        /// Same shape as velocity_Property but bound to lastSecondPos. Copying one class to make
        /// another requires changing both the Name and the field accessed.
        /// </summary>
        class lastSecondPos_Property : Property<Components.Boid, Unity.Mathematics.float2>
        {
            public override string Name => "lastSecondPos";
            public override bool IsReadOnly => false;

            public override Unity.Mathematics.float2 GetValue(ref Components.Boid container)
            {
                return container.lastSecondPos;
            }

            public override void SetValue(ref Components.Boid container, Unity.Mathematics.float2 value)
            {
                container.lastSecondPos = value;
            }
        }
    }
}

namespace Unity.Properties.Generated
{
    /// <summary>
    /// Bag for a saved resource source. Unlike the animal save data, its position is a float2,
    /// while its rotation is still a float4.
    /// </summary>
    class Utility_ResourceSourcePairsSaveData_PropertyBag : ContainerPropertyBag<Utility.ResourceSourcePairsSaveData>
    {
        public Utility_ResourceSourcePairsSaveData_PropertyBag()
        {
            // The two int identifiers come first in visiting order, ahead of the transform and
            // amount fields.
            AddProperty<int>(new objectId_Property());
            AddProperty<int>(new referenceId_Property());
            AddProperty<Unity.Mathematics.float2>(new position_Property());
            AddProperty<Unity.Mathematics.float4>(new rotation_Property());
            // maxTotalAmount and currentAmount are separate ints. SetValue stores each as given,
            // so nothing here stops currentAmount from exceeding maxTotalAmount; for example, 12
            // over a max of 10 is kept as is.
            AddProperty<int>(new maxTotalAmount_Property());
            AddProperty<int>(new currentAmount_Property());
        }

        /// <summary>
        /// Its name matches objectId_Property in the animal bag, but the two are separate nested
        /// classes bound to different container types, so they do not clash.
        /// </summary>
        class objectId_Property : Property<Utility.ResourceSourcePairsSaveData, int>
        {
            public override string Name => "objectId";
            public override bool IsReadOnly => false;

            public override int GetValue(ref Utility.ResourceSourcePairsSaveData container)
            {
                return container.objectId;
            }

            public override void SetValue(ref Utility.ResourceSourcePairsSaveData container, int value)
            {
                container.objectId = value;
            }
        }
        class referenceId_Property : Property<Utility.ResourceSourcePairsSaveData, int>
        {
            public override string Name => "referenceId";
            public override bool IsReadOnly => false;

            public override int GetValue(ref Utility.ResourceSourcePairsSaveData container)
            {
                return container.referenceId;
            }

            public override void SetValue(ref Utility.ResourceSourcePairsSaveData container, int value)
            {
                container.referenceId = value;
            }
        }
        class position_Property : Property<Utility.ResourceSourcePairsSaveData, Unity.Mathematics.float2>
        {
            public override string Name => "position";
            public override bool IsReadOnly => false;

            public override Unity.Mathematics.float2 GetValue(ref Utility.ResourceSourcePairsSaveData container)
            {
                return container.position;
            }

            public override void SetValue(ref Utility.ResourceSourcePairsSaveData container, Unity.Mathematics.float2 value)
            {
                container.position = value;
            }
        }
        class rotation_Property : Property<Utility.ResourceSourcePairsSaveData, Unity.Mathematics.float4>
        {
            public override string Name => "rotation";
            public override bool IsReadOnly => false;

            public override Unity.Mathematics.float4 GetValue(ref Utility.ResourceSourcePairsSaveData container)
            {
                return container.rotation;
            }

            public override void SetValue(ref Utility.ResourceSourcePairsSaveData container, Unity.Mathematics.float4 value)
            {
                container.rotation = value;
            }
        }
        class maxTotalAmount_Property : Property<Utility.ResourceSourcePairsSaveData, int>
        {
            public override string Name => "maxTotalAmount";
            public override bool IsReadOnly => false;

            public override int GetValue(ref Utility.ResourceSourcePairsSaveData container)
            {
                return container.maxTotalAmount;
            }

            public override void SetValue(ref Utility.ResourceSourcePairsSaveData container, int value)
            {
                container.maxTotalAmount = value;
            }
        }
        class currentAmount_Property : Property<Utility.ResourceSourcePairsSaveData, int>
        {
            public override string Name => "currentAmount";
            public override bool IsReadOnly => false;

            public override int GetValue(ref Utility.ResourceSourcePairsSaveData container)
            {
                return container.currentAmount;
            }

            public override void SetValue(ref Utility.ResourceSourcePairsSaveData container, int value)
            {
                container.currentAmount = value;
            }
        }
    }
}

namespace Unity.Properties.Generated
{
    /// <summary>
    /// Bag for a saved wave holder, with two int ids and four independent bool flags.
    /// </summary>
    class Utility_WaveHolderSaveData_PropertyBag : ContainerPropertyBag<Utility.WaveHolderSaveData>
    {
        public Utility_WaveHolderSaveData_PropertyBag()
        {
            AddProperty<int>(new referenceId_Property());
            AddProperty<int>(new waveId_Property());
            // Each flag is its own property. Setting mapped, fullySpawned, waveDestroyed or major
            // leaves the other three untouched, and no combination is rejected here.
            AddProperty<bool>(new mapped_Property());
            AddProperty<bool>(new fullySpawned_Property());
            AddProperty<bool>(new waveDestroyed_Property());
            AddProperty<bool>(new major_Property());
        }

        /// <summary>
        /// referenceId here belongs to WaveHolderSaveData and has no link to the referenceId
        /// property of the resource bag.
        /// </summary>
        class referenceId_Property : Property<Utility.WaveHolderSaveData, int>
        {
            public override string Name => "referenceId";
            public override bool IsReadOnly => false;

            public override int GetValue(ref Utility.WaveHolderSaveData container)
            {
                return container.referenceId;
            }

            public override void SetValue(ref Utility.WaveHolderSaveData container, int value)
            {
                container.referenceId = value;
            }
        }
        class waveId_Property : Property<Utility.WaveHolderSaveData, int>
        {
            public override string Name => "waveId";
            public override bool IsReadOnly => false;

            public override int GetValue(ref Utility.WaveHolderSaveData container)
            {
                return container.waveId;
            }

            public override void SetValue(ref Utility.WaveHolderSaveData container, int value)
            {
                container.waveId = value;
            }
        }
        class mapped_Property : Property<Utility.WaveHolderSaveData, bool>
        {
            public override string Name => "mapped";
            public override bool IsReadOnly => false;

            public override bool GetValue(ref Utility.WaveHolderSaveData container)
            {
                return container.mapped;
            }

            /// <summary>
            /// Stores the bool directly. A visitor that writes false and then true ends with true,
            /// since there is no guard against repeat writes.
            /// </summary>
            public override void SetValue(ref Utility.WaveHolderSaveData container, bool value)
            {
                container.mapped = value;
            }
        }
        class fullySpawned_Property : Property<Utility.WaveHolderSaveData, bool>
        {
            public override string Name => "fullySpawned";
            public override bool IsReadOnly => false;

            public override bool GetValue(ref Utility.WaveHolderSaveData container)
            {
                return container.fullySpawned;
            }

            public override void SetValue(ref Utility.WaveHolderSaveData container, bool value)
            {
                container.fullySpawned = value;
            }
        }
        class waveDestroyed_Property : Property<Utility.WaveHolderSaveData, bool>
        {
            public override string Name => "waveDestroyed";
            public override bool IsReadOnly => false;

            public override bool GetValue(ref Utility.WaveHolderSaveData container)
            {
                return container.waveDestroyed;
            }

            public override void SetValue(ref Utility.WaveHolderSaveData container, bool value)
            {
                container.waveDestroyed = value;
            }
        }
        class major_Property : Property<Utility.WaveHolderSaveData, bool>
        {
            public override string Name => "major";
            public override bool IsReadOnly => false;

            public override bool GetValue(ref Utility.WaveHolderSaveData container)
            {
                return container.major;
            }

            public override void SetValue(ref Utility.WaveHolderSaveData container, bool value)
            {
                container.major = value;
            }
        }
    }
}

namespace Unity.Properties.Generated
{
    /// <summary>
    /// Bag for the saved wave configuration. It mixes a bool, an enum, a float2, an array of
    /// WaveSaved and a nested WaveSpawnPointGroupsSaved value.
    /// </summary>
    class Utility_WavesConfigSaved_PropertyBag : ContainerPropertyBag<Utility.WavesConfigSaved>
    {
        public Utility_WavesConfigSaved_PropertyBag()
        {
            AddProperty<bool>(new withFinalWaveTrigger_Property());
            // The enum is exposed with its own type, ScriptableObjectDefinitions.WavesMode, so
            // visitors receive the enum value rather than a raw integer.
            AddProperty<ScriptableObjectDefinitions.WavesMode>(new waveCounterMode_Property());
            AddProperty<Unity.Mathematics.float2>(new wavesTarget_Property());
            // Registers a list property bag for the WaveSaved[] type, so visitors that reach the
            // waves value can step through its elements. It is called inside this constructor, so
            // the registration is made whenever this bag is built.
            PropertyBag.RegisterList<Utility.WavesConfigSaved, Utility.WavesConfigSaved.WaveSaved[], Utility.WavesConfigSaved.WaveSaved>();
            // The array is added as a single property. Its elements are visited through the list
            // bag registered on the line above.
            AddProperty<Utility.WavesConfigSaved.WaveSaved[]>(new waves_Property());
            AddProperty<Utility.WavesConfigSaved.WaveSpawnPointGroupsSaved>(new waveSpawnPointGroups_Property());
        }

        class withFinalWaveTrigger_Property : Property<Utility.WavesConfigSaved, bool>
        {
            public override string Name => "withFinalWaveTrigger";
            public override bool IsReadOnly => false;

            public override bool GetValue(ref Utility.WavesConfigSaved container)
            {
                return container.withFinalWaveTrigger;
            }

            public override void SetValue(ref Utility.WavesConfigSaved container, bool value)
            {
                container.withFinalWaveTrigger = value;
            }
        }
        class waveCounterMode_Property : Property<Utility.WavesConfigSaved, ScriptableObjectDefinitions.WavesMode>
        {
            public override string Name => "waveCounterMode";
            public override bool IsReadOnly => false;

            public override ScriptableObjectDefinitions.WavesMode GetValue(ref Utility.WavesConfigSaved container)
            {
                return container.waveCounterMode;
            }

            public override void SetValue(ref Utility.WavesConfigSaved container, ScriptableObjectDefinitions.WavesMode value)
            {
                container.waveCounterMode = value;
            }
        }
        class wavesTarget_Property : Property<Utility.WavesConfigSaved, Unity.Mathematics.float2>
        {
            public override string Name => "wavesTarget";
            public override bool IsReadOnly => false;

            public override Unity.Mathematics.float2 GetValue(ref Utility.WavesConfigSaved container)
            {
                return container.wavesTarget;
            }

            public override void SetValue(ref Utility.WavesConfigSaved container, Unity.Mathematics.float2 value)
            {
                container.wavesTarget = value;
            }
        }
        /// <summary>
        /// Exposes the waves array as one value of type WaveSaved[].
        /// </summary>
        class waves_Property : Property<Utility.WavesConfigSaved, Utility.WavesConfigSaved.WaveSaved[]>
        {
            public override string Name => "waves";
            public override bool IsReadOnly => false;

            /// <summary>
            /// Arrays are reference types, so this returns the container's own array. A visitor
            /// that changes waves[0] through the returned array changes the container's data
            /// without calling SetValue. If the field is null, null is returned.
            /// </summary>
            public override Utility.WavesConfigSaved.WaveSaved[] GetValue(ref Utility.WavesConfigSaved container)
            {
                return container.waves;
            }

            /// <summary>
            /// Replaces the whole array reference. An array of a different length, say 3 in place
            /// of 5, simply takes the old one's place.
            /// </summary>
            public override void SetValue(ref Utility.WavesConfigSaved container, Utility.WavesConfigSaved.WaveSaved[] value)
            {
                container.waves = value;
            }
        }
        /// <summary>
        /// Exposes the nested spawn-group value under the name "waveSpawnPointGroups". Visitors
        /// need a bag for WaveSpawnPointGroupsSaved itself to look inside it.
        /// </summary>
        class waveSpawnPointGroups_Property : Property<Utility.WavesConfigSaved, Utility.WavesConfigSaved.WaveSpawnPointGroupsSaved>
        {
            public override string Name => "waveSpawnPointGroups";
            public override bool IsReadOnly => false;

            public override Utility.WavesConfigSaved.WaveSpawnPointGroupsSaved GetValue(ref Utility.WavesConfigSaved container)
            {
                return container.waveSpawnPointGroups;
            }

            public override void SetValue(ref Utility.WavesConfigSaved container, Utility.WavesConfigSaved.WaveSpawnPointGroupsSaved value)
            {
                // Assigns the nested value as a whole. If WaveSpawnPointGroupsSaved is a struct,
                // every field of it is replaced in one step.
                container.waveSpawnPointGroups = value;
            }
        }
    }
}
