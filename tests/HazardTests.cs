using System.Collections.Generic;
using System.Linq;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Systems;
using Tests.Support;
using UI.MainMenuScripts;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    // The disasters, the trap and the spell gate: the menu's special mission has a drought at its easy difficulty (the
    // tutorial's map with its berry bushes and its shop with the berry pickers, no wave) and the rituals at its hard one
    // (mission 0's map with a ritual circle, no wave); in mission 0 the walls pour oil after the school's oil research,
    // and the heal needs the obelisk of the shop's second category.
    public class HazardTests : WaveAtTheTownTest
    {
        // The special missions' first block's mission at the difficulty's button, started from the menu.
        private void StartSpecialMission(int difficulty)
        {
            StartSpecialMission(0, difficulty);
            Assert.Equal(300, Systems.GameStateSystems.GameState.Settings.missionConfiguration.missionId);
        }

        private float Now => Singleton<CurrentSessionTimeSingleton>().elapsedTime;

        // A view of the indicator's type among the building's indicators.
        private bool HasIndicator(Entity building, IndicatorType type)
        {
            if (!EntityManager.HasComponent<IndicatorReference>(building))
                return false;
            var indicator = EntityManager.GetComponentData<IndicatorReference>(building).IndicatorEntity;
            return EntityManager.HasComponent<LinkedEntityGroup>(indicator) && EntityManager.GetBuffer<LinkedEntityGroup>(indicator).AsNativeArray()
                .ToArray().Any(v => EntityManager.HasComponent<IndicatorViewType>(v.Value) && EntityManager.GetComponentData<IndicatorViewType>(v.Value).Value == type);
        }

        // The special mission's normal difficulty, mission 0's without the campaign's start cutscene (the loader preloads
        // cutscenes for campaign and tutorial missions alone), starts from the menu with its HUD.
        [Fact]
        public void TheSpecialMissionsNormalDifficultyStartsWithItsHud()
        {
            StartSpecialMission(1);
            RunFrames(60);
            Assert.False(Systems.GameStateSystems.GameState.UIState.missionPanelOpened);
            Assert.DoesNotContain("Exception", Logged);
            Assert.DoesNotContain("has no key", Output);
        }

        // The special mission's drought (60 s from the first minute): the berry pickers built by the bushes west of the town
        // (with a storage beside them) pick berries before it, pick none while it lasts and show its indicator, and pick
        // again without it once it is over.
        [Fact]
        public void ADroughtStopsTheBerryPickersWithItsIndicatorUntilItEnds()
        {
            StartSpecialMission(0);
            var drought = Settings.missionDifficultyConfiguration.optionalDisastersConfig.disasters.Single();
            Assert.Equal(DisasterType.DroughtAndPestilence, drought.type);
            Assert.True(PanTo(new float2(-55f, 0f)));
            foreach (var (building, place) in new[] { (2701, new float2(-50f, 0f)), (103, new float2(-60f, 0f)) })
            {
                OrderBuilding(building, place);
                Click(place, 1);
            }
            Hud.Click("_thirdSpeed");
            var pickers = EntityManager.CreateEntityQuery(typeof(BerryPickerHouse)).GetSingletonEntity();
            var bushes = EntityManager.CreateEntityQuery(typeof(BerryBush));
            var last = new Dictionary<Entity, float>();
            // The berries picked since the last look: what the bushes lost (regrowth only adds).
            float Picked()
            {
                float picked = 0f;
                foreach (var bush in bushes.ToEntityArray(Allocator.Temp))
                {
                    var now = EntityManager.GetComponentData<BerryBush>(bush).currentFoodAmount;
                    if (last.TryGetValue(bush, out var before) && now < before)
                        picked += before - now;
                    last[bush] = now;
                }
                return picked;
            }
            float PickedUntil(float second)
            {
                float picked = 0f;
                while (Now < second)
                {
                    RunFrames(5);
                    picked += Picked();
                }
                return picked;
            }

            Picked();
            Assert.True(PickedUntil(drought.startTime - 1f) > 0f, "no berries picked before the drought\n" + Logged);
            Assert.False(HasIndicator(pickers, IndicatorType.DroughtAndPestilence));
            // The pickers at a bush when it starts finish their picking.
            PickedUntil(drought.startTime + 10f);
            Assert.Equal(DisasterType.DroughtAndPestilence, Singleton<CurrentDisasterSingleton>().type);
            Assert.True(HasIndicator(pickers, IndicatorType.DroughtAndPestilence), "no drought indicator");
            Assert.Equal(0f, PickedUntil(drought.startTime + drought.duration - 1f));
            Assert.True(PickedUntil(drought.startTime + drought.duration + 40f) > 0f, "no berries picked after the drought\n" + Logged);
            Assert.False(Has<CurrentDisasterSingleton>());
            Assert.False(HasIndicator(pickers, IndicatorType.DroughtAndPestilence));
            Assert.True(!Logged.Contains("Exception"), Logged);
        }

        // The heal needs an obelisk (level 1): in mission 0 its button is off and its hint asks for the obelisk, so its click
        // chooses no spell; the obelisk built from the shop's second category opens it, and a heal cast by the garrison
        // takes its souls.
        [Fact]
        public void TheHealIsRefusedWithItsHintUntilAnObeliskIsBuilt()
        {
            StartMatch();
            var hint = Field<UI.HintableElement>(UnityEngine.Object.FindObjectOfType<UI.MainButtonsManager>(), "_healSpellHintable");
            var obelisk = UI.LocalizationStrings.GetObjectString("obelisk_1_name");
            Assert.Equal("Obelisk", obelisk);
            RunFrames(10);
            Assert.StartsWith("<sprite=1>", hint.data.Restrictions);
            Assert.Contains(obelisk, hint.data.Restrictions);
            var souls = Systems.GameStateSystems.GameState.ResourceState.soulsValue;
            var garrison = Position(Garrison()[0]).xz;
            Hud.Click("_healSpellButton");
            RunFrames(3);
            Assert.Equal(SpellType.None, Singleton<SpellCastSingleton>().spellType);
            Click(new float2(14f, 14f));
            Assert.Equal(souls, Systems.GameStateSystems.GameState.ResourceState.soulsValue);

            OrderBuilding(3001, new float2(14f, 14f));
            var built = EntityManager.CreateEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { typeof(Obelisk) },
                None = new ComponentType[] { typeof(InConstruction), typeof(CurrentBuildingForConstruction) }
            });
            RunUntil(() => !built.IsEmpty, 1200, "the obelisk built");
            RunFrames(10);
            Assert.StartsWith("<sprite=0>", hint.data.Restrictions);
            Hud.Click("_healSpellButton");
            RunFrames(3);
            Assert.Equal(SpellType.Heal, Singleton<SpellCastSingleton>().spellType);
            Click(garrison);
            Assert.Equal(souls - 10, Systems.GameStateSystems.GameState.ResourceState.soulsValue);
            Assert.True(!Logged.Contains("Exception"), Logged);
        }

        // The oil research (the school's third, 10 s) done, walls drawn across the wave's way east of the town hall: an enemy
        // of the wave striking them gets the oil the struck wall pours on the cells around it (20, half at its corners),
        // its effect shown there.
        [Fact]
        public void AfterTheOilResearchAnEnemyStrikingAWallIsHurtByTheOil()
        {
            StartMatch();
            TakeUp(106);
            Click(new float2(12f, -12f));
            Click(new float2(12f, 12f));
            Click(new float2(12f, 12f));
            Click(new float2(12f, 12f), 1);
            foreach (var key in new[] { UnityEngine.KeyCode.DownArrow, UnityEngine.KeyCode.LeftArrow })
            {
                UnityStubs.PlayerHost.SetKey(key, true);
                RunFrames(30);
                UnityStubs.PlayerHost.SetKey(key, false);
            }
            RunFrames(30);
            Click(new float2(-24f, -12f));
            PressGridKey(Systems.InputSystems.PlayerActionGroups.PlayerActionType.ResearchPanel, -1);
            UnityEngine.Object.FindObjectsOfType<UI.Research.ResearchItemBehaviour>().Single(node => node.researchId == 3).button.onClick.Invoke();
            RunFrames(2);
            Press(UnityEngine.KeyCode.Escape);
            Hud.Click("_thirdSpeed");
            RunUntil(() => Has<OilTrapSingleton>(), 600, "the oil research");

            var walls = EntityManager.CreateEntityQuery(typeof(OilTrapBase), typeof(SectionBuilding));
            var enemies = EntityManager.CreateEntityQuery(typeof(Enemy), typeof(UnitBase), typeof(Health));
            Dictionary<Entity, float> Healths() => enemies.ToEntityArray(Allocator.Temp).ToArray()
                .ToDictionary(e => e, e => EntityManager.GetComponentData<Health>(e).currentHealth);
            bool Fired() => walls.ToComponentDataArray<OilTrapBase>(Allocator.Temp).ToArray().Any(w => w.cooldownEndTime > 0f);
            RunUntil(() => Fired(), 3000, "a wall struck pouring oil");
            var before = Healths();
            RunFrames(3);
            var lost = before.Where(e => EntityManager.Exists(e.Key)).Select(e => e.Value - EntityManager.GetComponentData<Health>(e.Key).currentHealth).ToArray();
            Assert.True(lost.Any(l => l >= 10f), string.Join(", ", lost) + "\n" + Logged);
            Assert.True(!Logged.Contains("Exception"), Logged);
        }

        // The special mission's ritual (10 s to 50 s): the pinata appears at the map's ritual circle, the garrison sent at it
        // (a double click, a right click on it) strikes it and its blows count, and at the ritual's end it dies and the loot
        // of its damage (three purses) lies around the circle.
        [Fact]
        public void TheRitualsPinataAppearsAtTheCircleCountsTheBlowsAndLeavesItsLootThere()
        {
            StartSpecialMission(2);
            var ritual = Settings.missionDifficultyConfiguration.optionalDisastersConfig.disasters.Single();
            Assert.Equal(DisasterType.SarangaRituals, ritual.type);
            var circle = Position(EntityManager.CreateEntityQuery(typeof(RitualCircleTag)).GetSingletonEntity()).xz;
            Hud.Click("_thirdSpeed");
            var pinatas = EntityManager.CreateEntityQuery(typeof(PinataComponent), typeof(Enemy), ComponentType.Exclude<Prefab>());
            RunUntil(() => !pinatas.IsEmpty, 1200, "the pinata");
            var pinata = pinatas.GetSingletonEntity();
            Assert.True(math.distance(Position(pinata).xz, circle) < 1f, $"the pinata at {Position(pinata)}, the circle at {circle}");
            Assert.Equal(DisasterType.SarangaRituals, Singleton<CurrentDisasterSingleton>().type);

            // The camera's turn to the circle at the ritual's start over.
            RunFrames(150);
            DoubleClick(Position(Garrison()[0]).xz);
            Click(Position(pinata).xz, 1);
            Hud.Click("_thirdSpeed");
            RunUntil(() => EntityManager.GetComponentData<PinataComponent>(pinata).gatheredDamageAmount > 0f, 1200, "a blow on the pinata");

            var purses = EntityManager.CreateEntityQuery(typeof(PickableResource), typeof(Translation));
            RunUntil(() => EntityManager.HasComponent<Dead>(pinata), 2400, "the ritual's end");
            Assert.True(Now >= ritual.startTime + ritual.duration, $"the pinata died at {Now}");
            RunFrames(2);
            var loot = purses.ToComponentDataArray<Translation>(Allocator.Temp).ToArray();
            Assert.Equal(3, loot.Count(p => math.distance(p.Value.xz, circle) <= 12.5f));
            Assert.True(!Logged.Contains("Exception"), Logged);
        }

        // The ritual's start (10 s) puts up the HUD's ritual warning: it fades in over half its 5 s and fades away after
        // them.
        [Fact]
        public void TheRitualsWarningFadesInOnTheHudAndGoesAgain()
        {
            StartSpecialMission(2);
            var warning = Field<UI.WarningMessageUIControl>(UnityEngine.Object.FindObjectOfType<UI.WarningsManager>(), "_ritualMessage");
            var group = Field<UnityEngine.CanvasGroup>(warning, "_canvasGroup");
            Hud.Click("_thirdSpeed");
            RunUntil(() => warning.Active, 1200, "the ritual's warning");
            Assert.Equal(UI.LocalizationStrings.GetUIString("warning_saranga_ritual_start"), Field<TMPro.TMP_Text>(warning, "_text").text);
            RunUntil(() => group.alpha >= 1f, 600, "the warning faded in");
            RunUntil(() => !warning.Active, 900, "the warning gone");
            Assert.Equal(0f, group.alpha);
        }

        private bool Has<T>() => !EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).IsEmpty;

        private static CurrentSettingsSingleton Settings => Systems.GameStateSystems.GameState.Settings;
    }
}
