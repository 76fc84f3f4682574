/*
 * Describes the fields of Utility.UnitSaveData to Unity.Properties, so that property visitors can
 * read and write each saved field by its name. The bag's constructor creates one nested accessor
 * object per field and registers it with AddProperty. The order of those calls is the order in
 * which visitors meet the fields. Each accessor pairs a Name string with a GetValue that returns
 * the field and a SetValue that assigns it. Both take the container by ref, so writes land in the
 * caller's instance. No accessor is read-only, and none checks, converts or clamps a value, so
 * whatever a visitor writes is stored exactly as given.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;
    using Unity.Collections;
    using Unity.Entities;
    using Unity.Mathematics;
    using global::Utility;
    using UnityEngine.Scripting;
    using global::Components;
    using global::Components.RawComponents;
    
    /// <summary>
    /// Container bag for UnitSaveData. The ContainerPropertyBag base keeps the registered
    /// properties in order for visits and also lets callers find them by name. For that reason
    /// every Name string below matches its field and must stay distinct from the others.
    /// </summary>
    internal class Utility_UnitSaveData_PropertyBag : ContainerPropertyBag<global::Utility.UnitSaveData>
    {
        /// <summary>
        /// Registers all accessors once, when the bag is built. The registration order fixes the
        /// visit order, so inserting a field in the middle shifts every later field in any output
        /// written in sequence. A field added to UnitSaveData with no matching block here stays
        /// invisible to visitors.
        /// </summary>
        public Utility_UnitSaveData_PropertyBag()
        {
            {
                // The braces around each pair give the local named property its own scope, so
                // every block can reuse the same name. The object itself lives on in the bag after
                // its block ends.
                var property = new objectId_Property();
                base.AddProperty(property);
            }
            {
                var property = new referenceId_Property();
                base.AddProperty(property);
            }
            {
                var property = new isEnemy_Property();
                base.AddProperty(property);
            }
            {
                // position and rotation are registered back to back, so a sequential visitor
                // handles the unit's placement before any of the id or health fields that follow.
                var property = new position_Property();
                base.AddProperty(property);
            }
            {
                var property = new rotation_Property();
                base.AddProperty(property);
            }
            {
                var property = new parentReferenceId_Property();
                base.AddProperty(property);
            }
            {
                var property = new placeReferenceId_Property();
                base.AddProperty(property);
            }
            {
                var property = new placeIndex_Property();
                base.AddProperty(property);
            }
            {
                var property = new health_Property();
                base.AddProperty(property);
            }
            {
                var property = new maxHealthMultiplier_Property();
                base.AddProperty(property);
            }
            {
                var property = new hideInFodData_Property();
                base.AddProperty(property);
            }
            {
                var property = new hungryTime_Property();
                base.AddProperty(property);
            }
            {
                var property = new homelessTime_Property();
                base.AddProperty(property);
            }
            {
                var property = new waveReferenceId_Property();
                base.AddProperty(property);
            }
            {
                var property = new waveComponentId_Property();
                base.AddProperty(property);
            }
            {
                var property = new withFinalWave_Property();
                base.AddProperty(property);
            }
            {
                var property = new waveUnitDisabled_Property();
                base.AddProperty(property);
            }
            {
                var property = new squadIndexesMask_Property();
                base.AddProperty(property);
            }
            {
                var property = new unitSearchFilterState_Property();
                base.AddProperty(property);
            }
            {
                var property = new unitStateTags_Property();
                base.AddProperty(property);
            }
            {
                var property = new inPatrol_Property();
                base.AddProperty(property);
            }
            {
                // targets is registered between the patrol flag and the skill types. Its ordered
                // position therefore sits in the middle of the bag, not at the start.
                var property = new targets_Property();
                base.AddProperty(property);
            }
            {
                var property = new forceCastSkillType_Property();
                base.AddProperty(property);
            }
            {
                var property = new castTargetSkillType_Property();
                base.AddProperty(property);
            }
            {
                var property = new pointCommands_Property();
                base.AddProperty(property);
            }
            {
                var property = new berserkSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new speedsSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new horseDoseSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new rageSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new explosiveArrowsSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new lastStandSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new branderExplodeSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new enemyResurrectionSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new playerResurrectionSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new summonSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new meteorCastSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new cocoonSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new attackCooldown_Property();
                base.AddProperty(property);
            }
            {
                var property = new castSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new massHealSkillData_Property();
                base.AddProperty(property);
            }
            {
                var property = new autoCastSkillType_Property();
                base.AddProperty(property);
            }
            {
                var property = new blockedPerUnitSkills_Property();
                base.AddProperty(property);
            }
            {
                var property = new castBetweenSkillsCooldown_Property();
                base.AddProperty(property);
            }
            {
                var property = new animationLoop_Property();
                base.AddProperty(property);
            }
            {
                var property = new animationState_Property();
                base.AddProperty(property);
            }
            {
                var property = new animationTime_Property();
                base.AddProperty(property);
            }
            {
                var property = new summoned_Property();
                base.AddProperty(property);
            }
            {
                var property = new explodedData_Property();
                base.AddProperty(property);
            }
            {
                var property = new explodedInFly_Property();
                base.AddProperty(property);
            }
            {
                var property = new isZombie_Property();
                base.AddProperty(property);
            }
            {
                var property = new inPatrolIndex_Property();
                base.AddProperty(property);
            }
            {
                var property = new inDefendDirection_Property();
                base.AddProperty(property);
            }
            {
                var property = new innerMissionEventObjectValue_Property();
                base.AddProperty(property);
            }
            {
                var property = new detected_Property();
                base.AddProperty(property);
            }
            {
                var property = new innerMissionEventObjectAdditionalValue_Property();
                base.AddProperty(property);
            }
            {
                var property = new cold_Property();
                base.AddProperty(property);
            }
            {
                var property = new gatheredDamageAmount_Property();
                base.AddProperty(property);
            }
            {
                // The two pinata fields are added consecutively, so ordered output keeps them
                // together.
                var property = new pinataSpawnSource_Property();
                base.AddProperty(property);
            }
            {
                var property = new pinataIncreaseValues_Property();
                base.AddProperty(property);
            }
            {
                var property = new enemyLoiteringData_Property();
                base.AddProperty(property);
            }
            {
                var property = new undeadCitizenConversionReferenceId_Property();
                base.AddProperty(property);
            }
            {
                var property = new convertedThisFrame_Property();
                base.AddProperty(property);
            }
            {
                var property = new hasUndeadLoitering_Property();
                base.AddProperty(property);
            }
            {
                var property = new undeadLoiteringReferences_Property();
                base.AddProperty(property);
            }
            {
                var property = new undeadLoiteringCooldown_Property();
                base.AddProperty(property);
            }
            {
                var property = new undeadLoiteringRelativeAnchor_Property();
                base.AddProperty(property);
            }
            {
                var property = new hasEnemyPatrol_Property();
                base.AddProperty(property);
            }
            {
                var property = new isCircleEnemyPatrol_Property();
                base.AddProperty(property);
            }
            {
                var property = new enemyPatrolWaypointId_Property();
                base.AddProperty(property);
            }
            {
                var property = new enemyPatrolCurrentIndex_Property();
                base.AddProperty(property);
            }
            {
                var property = new magicRegeneration_Property();
                base.AddProperty(property);
            }
            {
                var property = new enemyPatrolCooldown_Property();
                base.AddProperty(property);
            }
            {
                var property = new twitchCrab_Property();
                base.AddProperty(property);
            }
            {
                var property = new twitchStreamer_Property();
                base.AddProperty(property);
            }
            {
                // twitchUserName is the only text value registered, and it is added next to last.
                var property = new twitchUserName_Property();
                base.AddProperty(property);
            }
            {
                // This block runs last, so playerResurrectorSendToConvert is the final field any
                // ordered visit reaches.
                var property = new playerResurrectorSendToConvert_Property();
                base.AddProperty(property);
            }
        }

        /// <summary>
        /// Accessor for objectId, an int. Its Name literal is the key visitors and name lookups
        /// use. Renaming the field without changing this string keeps the old key, and changing
        /// only the string breaks lookups that use the field name.
        /// </summary>
        class objectId_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "objectId"; } }
            /// <summary>
            /// Returning false tells visitors that they may call SetValue. No accessor in this bag
            /// returns true, so every field is writable.
            /// </summary>
            public override bool IsReadOnly { get { return false; } }

            /// <summary>
            /// The container arrives by ref, so reading a field does not first copy the whole
            /// UnitSaveData when that type is a struct.
            /// </summary>
            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.objectId;
            }

            /// <summary>
            /// Writes directly into the caller's container. Because the container is passed by ref,
            /// the new value is visible to the caller afterward rather than being lost on a copy.
            /// </summary>
            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.objectId = value;
            }
        }

        /// <summary>
        /// Accessor for referenceId, an int kept in its own field apart from objectId. Nothing here
        /// links the two or checks either one for repeats across units.
        /// </summary>
        class referenceId_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "referenceId"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.referenceId;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.referenceId = value;
            }
        }

        /// <summary>
        /// Accessor for the bool isEnemy, which exposes only true or false. If a visitor never
        /// calls SetValue for it, the field keeps whatever value the container already held.
        /// </summary>
        class isEnemy_Property : Property<global::Utility.UnitSaveData, bool>
        {
            public override string Name { get { return "isEnemy"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.isEnemy;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, bool value)
            {
                container.isEnemy = value;
            }
        }

        /// <summary>
        /// Accessor for position, a float3 that moves as one value. A visitor that wants to change
        /// only y must read the whole float3, change y, and write all three components back through
        /// SetValue.
        /// </summary>
        class position_Property : Property<global::Utility.UnitSaveData, float3>
        {
            public override string Name { get { return "position"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float3 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.position;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float3 value)
            {
                container.position = value;
            }
        }

        /// <summary>
        /// Accessor for rotation, typed as a plain float4 rather than a quaternion, so visitors see
        /// four independent floats. SetValue does not normalize them: a written (0, 0, 0, 2) stays
        /// (0, 0, 0, 2).
        /// </summary>
        class rotation_Property : Property<global::Utility.UnitSaveData, float4>
        {
            public override string Name { get { return "rotation"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float4 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.rotation;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float4 value)
            {
                container.rotation = value;
            }
        }

        /// <summary>
        /// Accessor for parentReferenceId, a bare int. This bag never resolves it to another
        /// object, so any mapping from this id to a unit happens outside these accessors.
        /// </summary>
        class parentReferenceId_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "parentReferenceId"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.parentReferenceId;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.parentReferenceId = value;
            }
        }

        /// <summary>
        /// Accessor for placeReferenceId, stored as an int with no range check. A negative value
        /// passes through SetValue unchanged.
        /// </summary>
        class placeReferenceId_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "placeReferenceId"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.placeReferenceId;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.placeReferenceId = value;
            }
        }

        /// <summary>
        /// Accessor for placeIndex. SetValue accepts any int, so any bound on this index must be
        /// checked by the code that reads it.
        /// </summary>
        class placeIndex_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "placeIndex"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.placeIndex;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.placeIndex = value;
            }
        }

        /// <summary>
        /// Accessor for health as a float. SetValue does not clamp, so writing -5 stores -5 and
        /// writing NaN stores NaN.
        /// </summary>
        class health_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "health"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.health;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.health = value;
            }
        }

        /// <summary>
        /// Accessor for maxHealthMultiplier. The float is stored as given, so a zero written here
        /// stays zero and is not replaced by any default.
        /// </summary>
        class maxHealthMultiplier_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "maxHealthMultiplier"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.maxHealthMultiplier;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.maxHealthMultiplier = value;
            }
        }

        /// <summary>
        /// Accessor for hideInFodData. Despite the Data suffix, the field is a single float here,
        /// and visitors read and write it as one scalar.
        /// </summary>
        class hideInFodData_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "hideInFodData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.hideInFodData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.hideInFodData = value;
            }
        }

        /// <summary>
        /// Accessor for hungryTime, a float. The accessor only copies the number in and out; it
        /// neither advances it nor resets it.
        /// </summary>
        class hungryTime_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "hungryTime"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.hungryTime;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.hungryTime = value;
            }
        }

        /// <summary>
        /// Accessor for homelessTime, a float handled like hungryTime but kept in a separate field,
        /// so writing one leaves the other untouched.
        /// </summary>
        class homelessTime_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "homelessTime"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.homelessTime;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.homelessTime = value;
            }
        }

        /// <summary>
        /// Accessor for waveReferenceId, an int. It is registered just before waveComponentId, so
        /// ordered visitors meet these two ints back to back.
        /// </summary>
        class waveReferenceId_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "waveReferenceId"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.waveReferenceId;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.waveReferenceId = value;
            }
        }

        /// <summary>
        /// Accessor for waveComponentId. This int is kept apart from waveReferenceId, and setting
        /// one never updates the other.
        /// </summary>
        class waveComponentId_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "waveComponentId"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.waveComponentId;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.waveComponentId = value;
            }
        }

        /// <summary>
        /// Accessor for the bool withFinalWave. It is registered after the two wave ids and before
        /// waveUnitDisabled, keeping the wave-named fields together.
        /// </summary>
        class withFinalWave_Property : Property<global::Utility.UnitSaveData, bool>
        {
            public override string Name { get { return "withFinalWave"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.withFinalWave;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, bool value)
            {
                container.withFinalWave = value;
            }
        }

        /// <summary>
        /// Accessor whose value type is WaveUnitDisabled from Components.RawComponents. This bag
        /// treats it as one value, so a visitor that descends into its inner fields needs a
        /// property bag for that type, which this bag does not describe.
        /// </summary>
        class waveUnitDisabled_Property : Property<global::Utility.UnitSaveData, global::Components.RawComponents.WaveUnitDisabled>
        {
            public override string Name { get { return "waveUnitDisabled"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Components.RawComponents.WaveUnitDisabled GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.waveUnitDisabled;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, global::Components.RawComponents.WaveUnitDisabled value)
            {
                container.waveUnitDisabled = value;
            }
        }

        /// <summary>
        /// Accessor for squadIndexesMask, carried as a plain int. The bag performs no bit
        /// operations, so a value such as 5 (binary 101) is saved and restored exactly as 5.
        /// </summary>
        class squadIndexesMask_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "squadIndexesMask"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.squadIndexesMask;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.squadIndexesMask = value;
            }
        }

        /// <summary>
        /// Accessor for unitSearchFilterState, typed as an int rather than an enum. Visitors
        /// therefore see a number, and any named states it encodes are interpreted elsewhere.
        /// </summary>
        class unitSearchFilterState_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "unitSearchFilterState"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.unitSearchFilterState;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.unitSearchFilterState = value;
            }
        }

        /// <summary>
        /// Accessor for unitStateTags, the only byte-typed field in this bag, so its range is 0 to
        /// 255. A caller holding an int must cast it before calling SetValue, and in unchecked code
        /// casting 300 yields 44.
        /// </summary>
        class unitStateTags_Property : Property<global::Utility.UnitSaveData, byte>
        {
            public override string Name { get { return "unitStateTags"; } }
            public override bool IsReadOnly { get { return false; } }

            public override byte GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.unitStateTags;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, byte value)
            {
                container.unitStateTags = value;
            }
        }

        /// <summary>
        /// Accessor for inPatrol, typed as int rather than bool. Visitors read and write it as a
        /// number that may hold values other than 0 or 1.
        /// </summary>
        class inPatrol_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "inPatrol"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.inPatrol;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.inPatrol = value;
            }
        }

        /// <summary>
        /// Accessor for targets, an int4 holding four ints in x, y, z and w. The four values are
        /// moved together, and there is no accessor for a single slot.
        /// </summary>
        class targets_Property : Property<global::Utility.UnitSaveData, int4>
        {
            public override string Name { get { return "targets"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int4 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.targets;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int4 value)
            {
                container.targets = value;
            }
        }

        /// <summary>
        /// Accessor for forceCastSkillType, typed as the UnitSkillType enum from
        /// Utility.EnumsStorage. SetValue accepts any value of that enum type, including a cast
        /// integer that matches no declared member, because C# enums do not restrict their
        /// underlying values.
        /// </summary>
        class forceCastSkillType_Property : Property<global::Utility.UnitSaveData, global::Utility.EnumsStorage.UnitSkillType>
        {
            public override string Name { get { return "forceCastSkillType"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Utility.EnumsStorage.UnitSkillType GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.forceCastSkillType;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, global::Utility.EnumsStorage.UnitSkillType value)
            {
                container.forceCastSkillType = value;
            }
        }

        /// <summary>
        /// Accessor for castTargetSkillType. It shares the UnitSkillType enum with
        /// forceCastSkillType but is stored in its own field, so the two can differ.
        /// </summary>
        class castTargetSkillType_Property : Property<global::Utility.UnitSaveData, global::Utility.EnumsStorage.UnitSkillType>
        {
            public override string Name { get { return "castTargetSkillType"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Utility.EnumsStorage.UnitSkillType GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.castTargetSkillType;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, global::Utility.EnumsStorage.UnitSkillType value)
            {
                container.castTargetSkillType = value;
            }
        }

        /// <summary>
        /// Accessor for pointCommands, a float2x3: a matrix of two rows and three columns stored as
        /// columns c0, c1 and c2. Visitors get and set all six floats in one call, so updating one
        /// column means writing the whole matrix back.
        /// </summary>
        class pointCommands_Property : Property<global::Utility.UnitSaveData, float2x3>
        {
            public override string Name { get { return "pointCommands"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float2x3 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.pointCommands;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float2x3 value)
            {
                container.pointCommands = value;
            }
        }

        /// <summary>
        /// Accessor for berserkSkillData, the first of a run of skill fields typed float2. Each is
        /// read and written as an x, y pair, and this bag gives no meaning to either component.
        /// </summary>
        class berserkSkillData_Property : Property<global::Utility.UnitSaveData, float2>
        {
            public override string Name { get { return "berserkSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float2 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.berserkSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float2 value)
            {
                container.berserkSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for speedsSkillData, another float2 pair. The Name must keep the exact spelling
        /// speedsSkillData for name lookups to find it.
        /// </summary>
        class speedsSkillData_Property : Property<global::Utility.UnitSaveData, float2>
        {
            public override string Name { get { return "speedsSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float2 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.speedsSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float2 value)
            {
                container.speedsSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for horseDoseSkillData, a float2. Like the other pairs, it is replaced whole by
        /// SetValue, never component by component.
        /// </summary>
        class horseDoseSkillData_Property : Property<global::Utility.UnitSaveData, float2>
        {
            public override string Name { get { return "horseDoseSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float2 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.horseDoseSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float2 value)
            {
                container.horseDoseSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for rageSkillData, a float2 that is registered between horseDoseSkillData and
        /// explosiveArrowsSkillData.
        /// </summary>
        class rageSkillData_Property : Property<global::Utility.UnitSaveData, float2>
        {
            public override string Name { get { return "rageSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float2 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.rageSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float2 value)
            {
                container.rageSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for explosiveArrowsSkillData, the last float2 in this run of skill fields. The
        /// skill fields registered after it switch to single floats.
        /// </summary>
        class explosiveArrowsSkillData_Property : Property<global::Utility.UnitSaveData, float2>
        {
            public override string Name { get { return "explosiveArrowsSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float2 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.explosiveArrowsSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float2 value)
            {
                container.explosiveArrowsSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for lastStandSkillData. Unlike the float2 skill fields just before it, this one
        /// is a single float.
        /// </summary>
        class lastStandSkillData_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "lastStandSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.lastStandSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.lastStandSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for branderExplodeSkillData, a single float that is copied unchanged, with no
        /// range or sign check.
        /// </summary>
        class branderExplodeSkillData_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "branderExplodeSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.branderExplodeSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.branderExplodeSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for enemyResurrectionSkillData, a float. It has a separate counterpart for the
        /// player side right after it, and the two never affect each other here.
        /// </summary>
        class enemyResurrectionSkillData_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "enemyResurrectionSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.enemyResurrectionSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.enemyResurrectionSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for playerResurrectionSkillData, a float stored independently of
        /// enemyResurrectionSkillData.
        /// </summary>
        class playerResurrectionSkillData_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "playerResurrectionSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.playerResurrectionSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.playerResurrectionSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for summonSkillData, one of the skill fields typed float3. A visitor receives
        /// and returns all three components at once.
        /// </summary>
        class summonSkillData_Property : Property<global::Utility.UnitSaveData, float3>
        {
            public override string Name { get { return "summonSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float3 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.summonSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float3 value)
            {
                container.summonSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for meteorCastSkillData, also a float3. It is registered right after
        /// summonSkillData, so the two three-component skill fields appear side by side.
        /// </summary>
        class meteorCastSkillData_Property : Property<global::Utility.UnitSaveData, float3>
        {
            public override string Name { get { return "meteorCastSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float3 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.meteorCastSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float3 value)
            {
                container.meteorCastSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for cocoonSkillData, a float2. It returns to the two-component shape after the
        /// float3 pair before it.
        /// </summary>
        class cocoonSkillData_Property : Property<global::Utility.UnitSaveData, float2>
        {
            public override string Name { get { return "cocoonSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float2 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.cocoonSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float2 value)
            {
                container.cocoonSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for attackCooldown of type AttackCooldown. That type is named without a
        /// namespace prefix, so it is resolved through the using directives at the top; if two
        /// imported namespaces both declared it, this line would stop compiling.
        /// </summary>
        class attackCooldown_Property : Property<global::Utility.UnitSaveData, AttackCooldown>
        {
            public override string Name { get { return "attackCooldown"; } }
            public override bool IsReadOnly { get { return false; } }

            public override AttackCooldown GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.attackCooldown;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, AttackCooldown value)
            {
                container.attackCooldown = value;
            }
        }

        /// <summary>
        /// Accessor for castSkillData, a single float. It is registered after attackCooldown and
        /// before massHealSkillData.
        /// </summary>
        class castSkillData_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "castSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.castSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.castSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for massHealSkillData, a float that SetValue stores as given, including
        /// negative values.
        /// </summary>
        class massHealSkillData_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "massHealSkillData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.massHealSkillData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.massHealSkillData = value;
            }
        }

        /// <summary>
        /// Accessor for autoCastSkillType, a third field typed UnitSkillType. Like the others, it
        /// accepts any value of the enum's underlying type after a cast.
        /// </summary>
        class autoCastSkillType_Property : Property<global::Utility.UnitSaveData, global::Utility.EnumsStorage.UnitSkillType>
        {
            public override string Name { get { return "autoCastSkillType"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Utility.EnumsStorage.UnitSkillType GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.autoCastSkillType;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, global::Utility.EnumsStorage.UnitSkillType value)
            {
                container.autoCastSkillType = value;
            }
        }

        /// <summary>
        /// Accessor for blockedPerUnitSkills. Despite the plural name, it holds a single
        /// UnitSkillType value, not a list, and the accessor copies that value unchanged.
        /// </summary>
        class blockedPerUnitSkills_Property : Property<global::Utility.UnitSaveData, global::Utility.EnumsStorage.UnitSkillType>
        {
            public override string Name { get { return "blockedPerUnitSkills"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Utility.EnumsStorage.UnitSkillType GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.blockedPerUnitSkills;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, global::Utility.EnumsStorage.UnitSkillType value)
            {
                container.blockedPerUnitSkills = value;
            }
        }

        /// <summary>
        /// Accessor for castBetweenSkillsCooldown, a float. It is stored apart from attackCooldown,
        /// which has its own type.
        /// </summary>
        class castBetweenSkillsCooldown_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "castBetweenSkillsCooldown"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.castBetweenSkillsCooldown;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.castBetweenSkillsCooldown = value;
            }
        }

        /// <summary>
        /// Accessor for the bool animationLoop, the first of three animation fields registered
        /// consecutively.
        /// </summary>
        class animationLoop_Property : Property<global::Utility.UnitSaveData, bool>
        {
            public override string Name { get { return "animationLoop"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.animationLoop;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, bool value)
            {
                container.animationLoop = value;
            }
        }

        /// <summary>
        /// Accessor for animationState, typed as a float rather than an enum or int, so visitors
        /// see a floating-point value and a fractional number is storable.
        /// </summary>
        class animationState_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "animationState"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.animationState;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.animationState = value;
            }
        }

        /// <summary>
        /// Accessor for animationTime, a float that closes the run of animation fields in
        /// registration order.
        /// </summary>
        class animationTime_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "animationTime"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.animationTime;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.animationTime = value;
            }
        }

        /// <summary>
        /// Accessor for summoned. It is a float, not a bool, so visitors read a number, and a value
        /// such as 0.5 is stored as 0.5.
        /// </summary>
        class summoned_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "summoned"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.summoned;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.summoned = value;
            }
        }

        /// <summary>
        /// Accessor for explodedData, whose type is Exploded from Components.RawComponents. As with
        /// waveUnitDisabled, this bag moves it as one value and does not describe its inner fields.
        /// </summary>
        class explodedData_Property : Property<global::Utility.UnitSaveData, global::Components.RawComponents.Exploded>
        {
            public override string Name { get { return "explodedData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Components.RawComponents.Exploded GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.explodedData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, global::Components.RawComponents.Exploded value)
            {
                container.explodedData = value;
            }
        }

        /// <summary>
        /// Accessor for the bool explodedInFly. It is kept in a field separate from explodedData,
        /// so the two are set independently.
        /// </summary>
        class explodedInFly_Property : Property<global::Utility.UnitSaveData, bool>
        {
            public override string Name { get { return "explodedInFly"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.explodedInFly;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, bool value)
            {
                container.explodedInFly = value;
            }
        }

        /// <summary>
        /// Accessor for the bool isZombie, copied in and out with no dependence on any other field.
        /// </summary>
        class isZombie_Property : Property<global::Utility.UnitSaveData, bool>
        {
            public override string Name { get { return "isZombie"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.isZombie;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, bool value)
            {
                container.isZombie = value;
            }
        }

        /// <summary>
        /// Accessor for inPatrolIndex, an int separate from inPatrol. Writing one leaves the other
        /// as it was.
        /// </summary>
        class inPatrolIndex_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "inPatrolIndex"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.inPatrolIndex;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.inPatrolIndex = value;
            }
        }

        /// <summary>
        /// Accessor for inDefendDirection, a float2. SetValue does not normalize it, so (3, 4) is
        /// stored as (3, 4) and not (0.6, 0.8).
        /// </summary>
        class inDefendDirection_Property : Property<global::Utility.UnitSaveData, float2>
        {
            public override string Name { get { return "inDefendDirection"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float2 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.inDefendDirection;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float2 value)
            {
                container.inDefendDirection = value;
            }
        }

        /// <summary>
        /// Accessor for innerMissionEventObjectValue, a float. In registration order it is followed
        /// by detected, not by its companion AdditionalValue field.
        /// </summary>
        class innerMissionEventObjectValue_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "innerMissionEventObjectValue"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.innerMissionEventObjectValue;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.innerMissionEventObjectValue = value;
            }
        }

        /// <summary>
        /// Accessor for the bool detected. Because it is registered between the two
        /// innerMissionEventObject fields, ordered output does not place those two side by side.
        /// </summary>
        class detected_Property : Property<global::Utility.UnitSaveData, bool>
        {
            public override string Name { get { return "detected"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.detected;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, bool value)
            {
                container.detected = value;
            }
        }

        /// <summary>
        /// Accessor for innerMissionEventObjectAdditionalValue, a float stored independently of
        /// innerMissionEventObjectValue.
        /// </summary>
        class innerMissionEventObjectAdditionalValue_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "innerMissionEventObjectAdditionalValue"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.innerMissionEventObjectAdditionalValue;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.innerMissionEventObjectAdditionalValue = value;
            }
        }

        /// <summary>
        /// Accessor for cold, a float3 passed whole. This bag assigns no roles to its x, y and z
        /// components.
        /// </summary>
        class cold_Property : Property<global::Utility.UnitSaveData, float3>
        {
            public override string Name { get { return "cold"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float3 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.cold;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float3 value)
            {
                container.cold = value;
            }
        }

        /// <summary>
        /// Accessor for gatheredDamageAmount, a float. It is not accumulated here, so SetValue
        /// replaces the stored amount rather than adding to it.
        /// </summary>
        class gatheredDamageAmount_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "gatheredDamageAmount"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.gatheredDamageAmount;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.gatheredDamageAmount = value;
            }
        }

        /// <summary>
        /// Accessor for pinataSpawnSource, stored as an int with no enum type, so any integer is
        /// accepted.
        /// </summary>
        class pinataSpawnSource_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "pinataSpawnSource"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.pinataSpawnSource;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.pinataSpawnSource = value;
            }
        }

        /// <summary>
        /// Accessor for pinataIncreaseValues, a float3. It is registered right after
        /// pinataSpawnSource, so ordered visitors read the pair together.
        /// </summary>
        class pinataIncreaseValues_Property : Property<global::Utility.UnitSaveData, float3>
        {
            public override string Name { get { return "pinataIncreaseValues"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float3 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.pinataIncreaseValues;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float3 value)
            {
                container.pinataIncreaseValues = value;
            }
        }

        /// <summary>
        /// Accessor for enemyLoiteringData, a float3 moved as one value. It is registered apart
        /// from the undead loitering fields that come later.
        /// </summary>
        class enemyLoiteringData_Property : Property<global::Utility.UnitSaveData, float3>
        {
            public override string Name { get { return "enemyLoiteringData"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float3 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.enemyLoiteringData;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float3 value)
            {
                container.enemyLoiteringData = value;
            }
        }

        /// <summary>
        /// Accessor for undeadCitizenConversionReferenceId, an int reference id like the others in
        /// this bag, and likewise not resolved by these accessors.
        /// </summary>
        class undeadCitizenConversionReferenceId_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "undeadCitizenConversionReferenceId"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.undeadCitizenConversionReferenceId;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.undeadCitizenConversionReferenceId = value;
            }
        }

        /// <summary>
        /// Accessor for the bool convertedThisFrame. Like every field here, it is stored as given,
        /// so if it is written true it stays true in the container until something writes it again.
        /// </summary>
        class convertedThisFrame_Property : Property<global::Utility.UnitSaveData, bool>
        {
            public override string Name { get { return "convertedThisFrame"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.convertedThisFrame;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, bool value)
            {
                container.convertedThisFrame = value;
            }
        }

        /// <summary>
        /// Accessor for the bool hasUndeadLoitering. It opens four undead loitering fields that are
        /// registered consecutively.
        /// </summary>
        class hasUndeadLoitering_Property : Property<global::Utility.UnitSaveData, bool>
        {
            public override string Name { get { return "hasUndeadLoitering"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.hasUndeadLoitering;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, bool value)
            {
                container.hasUndeadLoitering = value;
            }
        }

        /// <summary>
        /// Accessor for undeadLoiteringReferences. Despite the plural name, it holds one int.
        /// </summary>
        class undeadLoiteringReferences_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "undeadLoiteringReferences"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.undeadLoiteringReferences;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.undeadLoiteringReferences = value;
            }
        }

        /// <summary>
        /// Accessor for undeadLoiteringCooldown, a float. This accessor does not count it down; it
        /// only copies it.
        /// </summary>
        class undeadLoiteringCooldown_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "undeadLoiteringCooldown"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.undeadLoiteringCooldown;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.undeadLoiteringCooldown = value;
            }
        }

        /// <summary>
        /// Accessor for undeadLoiteringRelativeAnchor, a float2 pair, which closes the undead
        /// loitering group in registration order.
        /// </summary>
        class undeadLoiteringRelativeAnchor_Property : Property<global::Utility.UnitSaveData, float2>
        {
            public override string Name { get { return "undeadLoiteringRelativeAnchor"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float2 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.undeadLoiteringRelativeAnchor;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float2 value)
            {
                container.undeadLoiteringRelativeAnchor = value;
            }
        }

        /// <summary>
        /// Accessor for the bool hasEnemyPatrol, which starts the enemy patrol fields.
        /// magicRegeneration is registered inside that run, before enemyPatrolCooldown.
        /// </summary>
        class hasEnemyPatrol_Property : Property<global::Utility.UnitSaveData, bool>
        {
            public override string Name { get { return "hasEnemyPatrol"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.hasEnemyPatrol;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, bool value)
            {
                container.hasEnemyPatrol = value;
            }
        }

        /// <summary>
        /// Accessor for the bool isCircleEnemyPatrol, stored independently of hasEnemyPatrol.
        /// Nothing here stops it from being true while hasEnemyPatrol is false.
        /// </summary>
        class isCircleEnemyPatrol_Property : Property<global::Utility.UnitSaveData, bool>
        {
            public override string Name { get { return "isCircleEnemyPatrol"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.isCircleEnemyPatrol;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, bool value)
            {
                container.isCircleEnemyPatrol = value;
            }
        }

        /// <summary>
        /// Accessor for enemyPatrolWaypointId, an int that this bag does not look up or validate.
        /// </summary>
        class enemyPatrolWaypointId_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "enemyPatrolWaypointId"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.enemyPatrolWaypointId;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.enemyPatrolWaypointId = value;
            }
        }

        /// <summary>
        /// Accessor for enemyPatrolCurrentIndex, an int. It is not bounded here, so any limit on it
        /// is enforced by the code that reads it.
        /// </summary>
        class enemyPatrolCurrentIndex_Property : Property<global::Utility.UnitSaveData, int>
        {
            public override string Name { get { return "enemyPatrolCurrentIndex"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.enemyPatrolCurrentIndex;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, int value)
            {
                container.enemyPatrolCurrentIndex = value;
            }
        }

        /// <summary>
        /// Accessor for magicRegeneration, a float2. Its registration falls between
        /// enemyPatrolCurrentIndex and enemyPatrolCooldown, which splits the patrol group in
        /// ordered output.
        /// </summary>
        class magicRegeneration_Property : Property<global::Utility.UnitSaveData, float2>
        {
            public override string Name { get { return "magicRegeneration"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float2 GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.magicRegeneration;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float2 value)
            {
                container.magicRegeneration = value;
            }
        }

        /// <summary>
        /// Accessor for enemyPatrolCooldown, a float that ends the patrol-related fields.
        /// </summary>
        class enemyPatrolCooldown_Property : Property<global::Utility.UnitSaveData, float>
        {
            public override string Name { get { return "enemyPatrolCooldown"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.enemyPatrolCooldown;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, float value)
            {
                container.enemyPatrolCooldown = value;
            }
        }

        /// <summary>
        /// Accessor for the bool twitchCrab, one of two flags registered together ahead of
        /// twitchUserName.
        /// </summary>
        class twitchCrab_Property : Property<global::Utility.UnitSaveData, bool>
        {
            public override string Name { get { return "twitchCrab"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.twitchCrab;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, bool value)
            {
                container.twitchCrab = value;
            }
        }

        /// <summary>
        /// Accessor for the bool twitchStreamer, kept apart from twitchCrab so the two flags are
        /// written independently.
        /// </summary>
        class twitchStreamer_Property : Property<global::Utility.UnitSaveData, bool>
        {
            public override string Name { get { return "twitchStreamer"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.twitchStreamer;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, bool value)
            {
                container.twitchStreamer = value;
            }
        }

        /// <summary>
        /// Accessor for twitchUserName, held as a FixedString64Bytes: a fixed-size 64-byte struct
        /// of UTF-8 text. The text therefore has a byte limit rather than a character limit, since
        /// a multi-byte character uses more than one byte, and the value moves by struct copy
        /// without a managed string.
        /// </summary>
        class twitchUserName_Property : Property<global::Utility.UnitSaveData, FixedString64Bytes>
        {
            public override string Name { get { return "twitchUserName"; } }
            public override bool IsReadOnly { get { return false; } }

            public override FixedString64Bytes GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.twitchUserName;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, FixedString64Bytes value)
            {
                container.twitchUserName = value;
            }
        }

        /// <summary>
        /// Accessor for playerResurrectorSendToConvert, a bool, and the last property added to the
        /// bag.
        /// </summary>
        class playerResurrectorSendToConvert_Property : Property<global::Utility.UnitSaveData, bool>
        {
            public override string Name { get { return "playerResurrectorSendToConvert"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Utility.UnitSaveData container)
            {
                return container.playerResurrectorSendToConvert;
            }

            public override void SetValue(ref global::Utility.UnitSaveData container, bool value)
            {
                container.playerResurrectorSendToConvert = value;
            }
        }
    }
}
