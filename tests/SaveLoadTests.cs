using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Components.RawComponents;
using Systems;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Entities;
using UI;
using UI.MainMenuScripts;
using Utility;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    // 3.28: what a save writes. SaveLoadSystem hands the match's SaveContainer to a BinaryFormatter on its own
    // thread and reads it back the same way on load; every type the container holds (the game's save records and
    // the stand-ins' maths and collection types in them) has to go through.
    public class SaveLoadTests : RunningMatchTest
    {
        // The quick save hotkey in a running match writes the save and its header in the profile's folder; the quick
        // load hotkey reads it back, unloads the match and loads the saved one, which runs again with what the player
        // had (buildings, citizens and units by object id, the stock) and logs no exception.
        [Fact]
        public void TheQuickSaveHotkeyWritesTheMatchAndTheQuickLoadHotkeyBringsItBack()
        {
            StartMatch();
            var path = Profiles.CurrentProfilePath + "QuickSave";
            var mission = Settings.missionConfiguration.missionId;
            PlayerAction(PlayerActionType.FastGameSaveLoad, (int)GameSaveLoadType.Save);
            RunUntil(() => File.Exists(path + SaveLoadSystem.ProfileHeaderFileExtension) && !Has<SaveRequest>(), 60, "the quick save");
            Assert.DoesNotContain("Game not saved", Logged);
            Assert.True(new FileInfo(path).Length > 0);
            var had = Holdings();

            PlayerAction(PlayerActionType.FastGameSaveLoad, (int)GameSaveLoadType.Load);
            RunUntil(() => Has<LoadData>(), 30, "the quick load");
            Assert.Equal(mission, EntityManager.GetComponentObject<LoadData>(EntityManager.CreateEntityQuery(typeof(LoadData)).GetSingletonEntity()).LoadedData.missionIndex);
            RunUntilRunningAgain();

            Assert.DoesNotContain("Game not loaded", Logged);
            Assert.Equal(MissionOpenState.Load, Options.Options.Instance.currentMissionOpenState);
            Assert.False(Settings.isNewGame);
            Assert.Equal(mission, Settings.missionConfiguration.missionId);
            Assert.Equal(had, Holdings());
            Assert.DoesNotContain("Exception", Logged);
        }

        private string Holdings() =>
            string.Join(" ", EntityManager.CreateEntityQuery(new EntityQueryDesc
                {
                    All = new ComponentType[] { typeof(ObjectId) },
                    Any = new ComponentType[] { typeof(Components.BuildingBase), typeof(Components.Citizen), typeof(Components.Unit) }
                }).ToComponentDataArray<ObjectId>(Unity.Collections.Allocator.Temp).ToArray()
                .GroupBy(id => id.value).OrderBy(g => g.Key).Select(g => $"{g.Key}:{g.Count()}")) +
            $" food {Singleton<CurrentFood>().valueContainer.value} wood {Singleton<CurrentWood>().valueContainer.value} stone {Singleton<CurrentStone>().valueContainer.value}";

        [Fact]
        public void ASaveContainerWithEveryRecordIsWrittenAndReadBack()
        {
            var save = (SaveContainer)Filled(typeof(SaveContainer), 0);
            save.missionIndex = 7;
            var path = Path.Combine(UnityEngine.Application.persistentDataPath, "Quick.sav");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
#pragma warning disable SYSLIB0011
            using (var file = File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                new BinaryFormatter().Serialize(file, save);
            SaveContainer loaded;
            using (var file = File.OpenRead(path))
                loaded = (SaveContainer)new BinaryFormatter().Deserialize(file);
#pragma warning restore SYSLIB0011

            Assert.Equal(7, loaded.missionIndex);
            foreach (var field in typeof(SaveContainer).GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => f.FieldType.IsArray))
                Assert.Single((Array)field.GetValue(loaded));
        }

        // A value of the type with every serialized field set: arrays and lists with one element, nested records
        // filled in turn (to a few levels).
        private static object Filled(Type type, int depth)
        {
            if (type == typeof(string))
                return "x";
            if (type.IsArray)
            {
                var array = Array.CreateInstance(type.GetElementType(), 1);
                array.SetValue(Filled(type.GetElementType(), depth + 1), 0);
                return array;
            }
            if (type.IsPrimitive || type.IsEnum || type.IsAbstract || type.IsInterface || depth > 6 ||
                typeof(UnityEngine.Object).IsAssignableFrom(type) || type.ContainsGenericParameters)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            object value;
            try { value = Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return null; }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
            {
                ((System.Collections.IList)value).Add(Filled(type.GetGenericArguments()[0], depth + 1));
                return value;
            }
            if (!type.IsDefined(typeof(SerializableAttribute)) || type.Namespace?.StartsWith("System") == true)
                return value;
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsInitOnly && !field.IsNotSerialized)
                {
                    var fieldValue = Filled(field.FieldType, depth + 1);
                    if (fieldValue != null)
                        field.SetValue(value, fieldValue);
                }
            return value;
        }
    }
}
