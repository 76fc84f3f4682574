using System.Collections.Generic;
using System.Linq;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems.InputSystems.PlayerActionGroups;
using UI.HelpersStorage;
using UI.New;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    // Rules the catalogue reaches through its data, on mission 0: the brothel.
    public class RuleTests : Support.WaveAtTheTownTest
    {
        private bool Gone(Entity entity) => !EntityManager.Exists(entity) || EntityManager.HasComponent<DelayedDestroy>(entity);

        // The camera moved with the arrow keys (along its own right and forward on the ground) until the ground point it
        // looks at is by the point.
        private void PanTo(float2 ground)
        {
            var camera = EntityManager.GetComponentObject<UnityEngine.Camera>(Singleton<MainCameraRoot>().camera);
            float2 Focus()
            {
                var from = (float3)camera.transform.position;
                var forward = (float3)camera.transform.forward;
                return (from + forward * (-from.y / forward.y)).xz;
            }
            for (int i = 0; i < 100; i++)
            {
                var off = ground - Focus();
                if (math.length(off) < 6f)
                    return;
                var right = math.normalize(((float3)camera.transform.right).xz);
                var forward = math.normalize(((float3)camera.transform.forward).xz);
                float along = math.dot(off, right), ahead = math.dot(off, forward);
                var key = math.abs(along) >= math.abs(ahead) ? (along > 0 ? UnityEngine.KeyCode.RightArrow : UnityEngine.KeyCode.LeftArrow)
                    : ahead > 0 ? UnityEngine.KeyCode.UpArrow : UnityEngine.KeyCode.DownArrow;
                Hold(key);
            }
            Assert.Fail($"the camera did not come to {ground}: it looks at {Focus()}");
        }

        private void Hold(UnityEngine.KeyCode key)
        {
            UnityStubs.PlayerHost.SetKey(key, true);
            RunFrames(5);
            UnityStubs.PlayerHost.SetKey(key, false);
            RunFrames(2);
        }

        // Mission 0's brothel (south-west of the town, a host of the plague, index 1 of its diseases) makes the citizens
        // that come near it ill: the builders of a house ordered beside it.
        [Fact]
        public void TheBuildersOfAHouseBesideTheBrothelFallIll()
        {
            StartFast();
            var brothel = SingletonEntity<Brothel>();
            var at = Position(brothel).xz;
            Assert.Equal(1, EntityManager.GetComponentData<Disease>(brothel).Index);
            PanTo(at);
            var place = at + new float2(10f, 0f);
            OrderBuilding(101, place);
            Click(place, 1);
            var sick = EntityManager.CreateEntityQuery(typeof(Citizen), typeof(Disease), typeof(Translation));
            bool IllBeside() => sick.ToEntityArray(Allocator.Temp).ToArray().Any(citizen => EntityManager.GetComponentData<Disease>(citizen).Index == 1
                && math.distance(Position(citizen).xz, at) < 12.5f);
            RunUntil(IllBeside, 3000, "a citizen ill beside the brothel");
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}

namespace Tests
{
    // A sandbox match (the hub's sandbox button, once a profile is made), whose side panel's brush draws the enemies of the
    // sandbox's enemy army: detection, armour, a lair's defenders, heal pickups and a selected purse.
    public class SandboxRuleTests : MatchTest
    {
        private bool Pulled()
        {
            var entity = EntityManager.CreateEntityQuery(typeof(PulledTriggersSingleton)).GetSingletonEntity();
            return EntityManager.GetBuffer<PulledTriggersElement>(entity).AsNativeArray().ToArray()
                .Any(element => element.trigger.type == ScriptableObjectDefinitions.EventTriggerType.ObjectDetection);
        }

        // The sandbox started (with the whole army panel's army added to its initial army, if asked: a swordsman and an
        // archer at 12,12), its units tab open with one of the enemy army's unit (by its place in the tab) to draw.
        private void StartSandboxToDraw(int unit, bool army = false, int swordsmen = 1, bool noFog = false)
        {
            var menu = OpenMenu();
            CreateProfile(menu, "Alice");
            Click(menu, "sandboxButton");
            SkipTutorialOffer(menu);
            var panel = Field<UI.Sandbox.SandboxPanel>(menu, "_sandboxPanel");
            if (army)
            {
                Click(Field<UnityEngine.UI.Button>(panel, "_unitItemAddButton"));
                RunFrames(2);
                Click(Field<UnityEngine.UI.Button>(Field<UI.Sandbox.SandboxArmyPanel>(panel, "_sandboxArmyPanel"), "_addAllButton"));
                RunFrames(2);
                var swordsmenField = Field<TMPro.TMP_InputField>(Field<List<UI.Sandbox.SandboxUnitUIItem>>(panel, "_unitItems").Single(item => item.prefabId == 300), "_countField");
                swordsmenField.ActivateInputField();
                swordsmenField.text = swordsmen.ToString();
                swordsmenField.DeactivateInputField();
            }
            Field<UnityEngine.UI.Toggle>(panel, "_fogToggle").isOn = noFog;
            Click(Named(panel, "Start"));
            RunUntilMatch();
            var side = UnityEngine.Object.FindObjectOfType<UI.Sandbox.SandboxSidePanel>();
            UnityStubs.PlayerHost.SetKey(UnityEngine.KeyCode.Escape, true);
            RunFrames(2);
            UnityStubs.PlayerHost.SetKey(UnityEngine.KeyCode.Escape, false);
            RunFrames(2);
            if (unit < 0)
                return;
            global::System.Array.Find(side.GetComponentsInChildren<UnityEngine.UI.Toggle>(), t => t.name == "UnitsTab").isOn = true;
            var units = Field<UI.Sandbox.SandboxSideUnitsPanel>(side, "_unitsPanel");
            var count = Field<TMPro.TMP_InputField>(Field<UnityEngine.Transform>(units, "_unitItemsGrid").GetComponentsInChildren<UI.Sandbox.SandboxUnitSpawnItem>()[unit], "_countField");
            count.ActivateInputField();
            count.text = "1";
            count.DeactivateInputField();
            Field<UI.Sandbox.SandboxToggle>(units, "_drawButton").isOn = true;
            RunFrames(60);
        }

        // Clicks of a mouse button on a ground point, where the game's own projection shows it.
        private void ClickAt(float2 ground, int button = 0, int clicks = 1)
        {
            var camera = EntityManager.GetComponentObject<UnityEngine.Camera>(EntityManager.CreateEntityQuery(typeof(MainCameraRoot)).GetSingleton<MainCameraRoot>().camera);
            UnityStubs.PlayerHost.SetMousePosition(new float3(ground.x, 0f, ground.y).ConvertWorldToScreenCoordinates(WorldToScreen.Create(camera)));
            RunFrames(2);
            for (int i = 0; i < clicks; i++)
            {
                UnityStubs.PlayerHost.SetMouseButton(button, true);
                RunFrames(2);
                UnityStubs.PlayerHost.SetMouseButton(button, false);
                RunFrames(2);
            }
        }

        // A left click on a ground point: the brush draws there.
        private Entity DrawAt(float2 ground)
        {
            ClickAt(ground);
            var drawn = EntityManager.CreateEntityQuery(typeof(Enemy), typeof(UnitBase), typeof(Translation)).ToEntityArray(Allocator.Temp).ToArray();
            Assert.True(drawn.Count(e => math.distance(EntityManager.GetComponentData<Translation>(e).Value.xz, ground) < 4f) == 1,
                string.Join(", ", drawn.Select(e => EntityManager.GetComponentData<Translation>(e).Value)));
            return drawn.Single(e => math.distance(EntityManager.GetComponentData<Translation>(e).Value.xz, ground) < 4f);
        }

        // The enemy swordsman drawn where the town hall sees it: the message fires as the town sees it come out of the fog
        // it is spawned in.
        [Fact]
        public void TheSandboxsMessageFiresWhenTheTownSeesAnEnemy()
        {
            StartSandboxToDraw(0);
            Assert.False(Pulled());
            var enemy = DrawAt(new float2(6f, -6f));
            RunFrames(28);
            Assert.True(EntityManager.HasComponent<DetectableObject>(enemy));
            Assert.Equal(0f, EntityManager.GetComponentData<HideUnitInFog>(enemy).Value);
            Assert.True(Pulled(), Logged);
            Assert.True(!Logged.Contains("Exception"), Logged);
        }

        // Armour: the lair guard (heavy armour; the game settings' matrix takes half of a cold weapon's blow on it), drawn
        // beside the sandbox's initial army (the army panel's swordsman and archer), takes half of their first blows.
        [Fact]
        public void AnArmouredLairGuardTakesHalfASwordsmansBlow()
        {
            StartSandboxToDraw(1, true);
            var guard = DrawAt(new float2(12f, 5f));
            Assert.True(EntityManager.HasComponent<ArmorData>(guard));
            float Health() => EntityManager.GetComponentData<Health>(guard).currentHealth;
            for (int i = 0; i < 1200 && Health() == 50f; i++)
                RunFrames();
            // The swordsman's blow of 5, the archer's arrow of 3 or both in the same frame, halved (unarmoured: 5, 3 or 8).
            Assert.Contains(50f - Health(), new[] { 2.5f, 1.5f, 4f });
            Assert.True(!Logged.Contains("Exception"), Logged);
        }

        // The camera moved with the arrow keys until the ground point it looks at is by the point (or the camera stops at
        // its limits), the point on the screen.
        private void PanTo(float2 ground)
        {
            var camera = EntityManager.GetComponentObject<UnityEngine.Camera>(EntityManager.CreateEntityQuery(typeof(MainCameraRoot)).GetSingleton<MainCameraRoot>().camera);
            float2 Focus()
            {
                var from = (float3)camera.transform.position;
                var forward = (float3)camera.transform.forward;
                return (from + forward * (-from.y / forward.y)).xz;
            }
            for (int i = 0; i < 80; i++)
            {
                var off = ground - Focus();
                if (math.all(math.abs(off) < 6f))
                    break;
                var key = math.abs(off.x) >= 6f ? (off.x > 0 ? UnityEngine.KeyCode.RightArrow : UnityEngine.KeyCode.LeftArrow)
                    : off.y > 0 ? UnityEngine.KeyCode.UpArrow : UnityEngine.KeyCode.DownArrow;
                var before = Focus();
                UnityStubs.PlayerHost.SetKey(key, true);
                RunFrames(3);
                UnityStubs.PlayerHost.SetKey(key, false);
                RunFrames(2);
                if (math.all(math.abs(Focus() - before) < 0.01f) && math.abs(off.x) < 6f)
                    break;
            }
            var screen = new float3(ground.x, 0f, ground.y).ConvertWorldToScreenCoordinates(WorldToScreen.Create(camera));
            Assert.True(math.all(screen > 20f & screen < new float2(UnityEngine.Screen.width, UnityEngine.Screen.height) - 20f),
                $"{ground} is off the screen: {screen}, the camera looking at {Focus()}");
        }

        // A lair's defenders: the sandbox's initial army of forty swordsmen (and the archer), all selected with Ctrl+U
        // and sent at mission 0's lair (-16,-72; the sandbox's map) with a right click on it, destroy it, and it lets out its
        // two guards, who stand in defence.
        [Fact]
        public void ADestroyedLairLetsOutItsGuards()
        {
            StartSandboxToDraw(-1, true, 40, true);
            RunFrames(30);
            Hud.Click("_thirdSpeed");
            UnityStubs.PlayerHost.SetKey(UnityEngine.KeyCode.LeftControl, true);
            UnityStubs.PlayerHost.SetKey(UnityEngine.KeyCode.U, true);
            RunFrames(2);
            UnityStubs.PlayerHost.SetKey(UnityEngine.KeyCode.U, false);
            UnityStubs.PlayerHost.SetKey(UnityEngine.KeyCode.LeftControl, false);
            RunFrames(2);
            Assert.Equal(41, EntityManager.CreateEntityQuery(typeof(UnitBase), typeof(Selected)).CalculateEntityCount());
            var lair = EntityManager.CreateEntityQuery(typeof(DestroyUnitSpawner), typeof(Translation)).GetSingletonEntity();
            var at = EntityManager.GetComponentData<Translation>(lair).Value.xz;
            // The camera zoomed out with the mouse's wheel (the lair lies by the map's southern edge) and moved over it.
            for (int i = 0; i < 8; i++)
            {
                UnityStubs.PlayerHost.SetMouseWheel(-1f);
                RunFrames(30);
            }
            RunFrames(120);
            PanTo(at);
            ClickAt(at, 1);
            var guards = new HashSet<Entity>();
            var query = EntityManager.CreateEntityQuery(typeof(ObjectId), typeof(UnitBase), typeof(Translation), typeof(InDefend));
            for (int i = 0; i < 6000 && guards.Count < 2; i++)
            {
                RunFrames();
                foreach (var unit in query.ToEntityArray(Allocator.Temp))
                    if (EntityManager.GetComponentData<ObjectId>(unit).value == 3103 && math.distance(EntityManager.GetComponentData<Translation>(unit).Value.xz, at) < 6f)
                        guards.Add(unit);
            }
            Assert.True(guards.Count == 2, $"{guards.Count} guards; the lair {EntityManager.Exists(lair)} {(EntityManager.Exists(lair) ? $"{EntityManager.HasComponent<BuildingBase>(lair)} {EntityManager.HasComponent<DelayedDestroy>(lair)} {EntityManager.HasComponent<Translation>(lair)}" : "")}; guards anywhere: " +
                string.Join(", ", EntityManager.CreateEntityQuery(typeof(ObjectId), typeof(Translation)).ToEntityArray(Allocator.Temp).ToArray().Where(e => EntityManager.GetComponentData<ObjectId>(e).value == 3103).Select(e => EntityManager.GetComponentData<Translation>(e).Value)) + $"\n{Logged}");
            Assert.True(!EntityManager.Exists(lair) || EntityManager.HasComponent<DelayedDestroy>(lair) || EntityManager.HasComponent<Dead>(lair));
            Assert.True(!Logged.Contains("Exception"), Logged);
        }

        private float3 At(Entity entity) => EntityManager.GetComponentData<Translation>(entity).Value;

        // The mouse moved over points of an object (its ground within the reach, at the heights) until the game shows the
        // object under it, and a button (0 left, 1 right) clicked there.
        private void ClickOn(Entity target, int button, float reach, params float[] heights)
        {
            var camera = EntityManager.GetComponentObject<UnityEngine.Camera>(EntityManager.CreateEntityQuery(typeof(MainCameraRoot)).GetSingleton<MainCameraRoot>().camera);
            var seen = new HashSet<Entity>();
            foreach (var h in heights)
                for (float x = -reach; x <= reach + 0.01f; x += reach / 2f)
                    for (float z = -reach; z <= reach + 0.01f; z += reach / 2f)
                    {
                        UnityStubs.PlayerHost.SetMousePosition((At(target) + new float3(x, h, z)).ConvertWorldToScreenCoordinates(WorldToScreen.Create(camera)));
                        RunFrames(2);
                        var shown = Systems.InputSystems.PlayerInputSystem.PlayerInputState.rayObject;
                        seen.Add(shown);
                        if (shown != target)
                            continue;
                        UnityStubs.PlayerHost.SetMouseButton(button, true);
                        RunFrames(2);
                        UnityStubs.PlayerHost.SetMouseButton(button, false);
                        RunFrames(5);
                        return;
                    }
            Assert.Fail($"the mouse showed {target} nowhere about {At(target)}, but {string.Join(", ", seen)}");
        }

        // A heal pickup is taken only by a unit ordered onto it: of the sandbox's initial army (a swordsman and an archer),
        // the one that an enemy swordsman drawn beside them hurts most is clicked and sent past the heal pickup and the
        // purse the enemy dropped (it takes the purse and stays hurt), then ordered onto the pickup with a right click on
        // it, and is healed to its 50.
        [Fact]
        public void AHurtUnitOrderedOntoAHealPickupIsHealed()
        {
            StartSandboxToDraw(0, true, noFog: true);
            var enemy = DrawAt(new float2(12f, 4f));
            ClickAt(new float2(0f, 0f), 1);
            for (int i = 0; i < 3000 && !EntityManager.HasComponent<Dead>(enemy); i++)
                RunFrames();
            // The army back at its post.
            RunFrames(300);
            var army = EntityManager.CreateEntityQuery(typeof(UnitBase), typeof(Health), ComponentType.Exclude<Enemy>(), ComponentType.Exclude<UnitOnTower>(), ComponentType.Exclude<Dead>()).ToEntityArray(Allocator.Temp).ToArray();
            var unit = army.OrderBy(one => EntityManager.GetComponentData<Health>(one).currentHealth).First();
            float Health() => EntityManager.GetComponentData<Health>(unit).currentHealth;
            var hurt = Health();
            Assert.True(hurt < 50f, $"the army took no blow: {string.Join(", ", army.Select(one => $"{EntityManager.GetComponentData<ObjectId>(one).value} {At(one)} {EntityManager.GetComponentData<Health>(one).currentHealth}"))}; the enemy {At(enemy)}\n{Logged}");
            var heal = EntityManager.CreateEntityQuery(typeof(HealPickable)).GetSingletonEntity();
            var at = At(heal);
            ClickOn(unit, 0, 0.5f, 1f, 1.9f, 0.2f);
            Assert.True(EntityManager.HasComponent<Selected>(unit));
            Assert.Equal(1, EntityManager.CreateEntityQuery(typeof(UnitBase), typeof(Selected)).CalculateEntityCount());

            var past = at.xz + math.normalize(at.xz - At(unit).xz) * 4.5f;
            ClickAt(past, 1);
            for (int i = 0; i < 900 && math.distance(At(unit).xz, past) > 0.5f; i++)
                RunFrames();
            Assert.True(EntityManager.CreateEntityQuery(typeof(PickableResourceCustomValue), ComponentType.Exclude<HealPickable>(), ComponentType.Exclude<DelayedDestroy>()).IsEmpty);
            Assert.Equal(hurt, Health());

            ClickOn(heal, 1, 0.4f, 0.1f);
            for (int i = 0; i < 900 && Health() < 50f; i++)
                RunFrames();
            Assert.Equal(50f, Health());
            Assert.True(!EntityManager.Exists(heal) || EntityManager.HasComponent<DelayedDestroy>(heal));
            Assert.True(!Logged.Contains("Exception"), Logged);
        }

        // A purse dropped by a swordsman drawn by the mission's tower and shot dead by its archers, where the archers do not
        // take it (a swordsman that falls at the tower's foot drops it within their reach: another is drawn), clicked where
        // the mouse shows it (the heal pickup that fell beside it, nearer the camera, covers a part of it), is selected,
        // and the info panel shows its value: 10 money.
        [Fact]
        public void AClickedPurseShowsItsValue()
        {
            StartSandboxToDraw(0, noFog: true);
            var purses = EntityManager.CreateEntityQuery(typeof(PickableResourceCustomValue), ComponentType.Exclude<HealPickable>(), ComponentType.Exclude<DelayedDestroy>());
            for (int attempt = 0; attempt < 5 && purses.IsEmpty; attempt++)
            {
                var enemy = DrawAt(new float2(-22f, 20f));
                for (int i = 0; i < 6000 && !EntityManager.HasComponent<Dead>(enemy); i++)
                    RunFrames();
                RunFrames(30);
            }
            var purse = purses.ToEntityArray(Allocator.Temp)[0];
            ClickAt(new float2(0f, 0f), 1);
            RunFrames(5);
            ClickOn(purse, 0, 0.9f, 0.5f, 0f, 1f);
            Assert.True(EntityManager.HasComponent<Selected>(purse), Logged);
            var parameters = Field<List<ObjectInfoUIParameterData>>(UnityEngine.Object.FindObjectOfType<InfoPanel>(), "_parameters");
            Assert.Contains(parameters, parameter => parameter.hint.Tittle == "Money" && parameter.text == "10");
            Assert.True(!Logged.Contains("Exception"), Logged);
        }

        public override void Dispose()
        {
            UnityStubs.PlayerHost.SetMousePosition(UnityEngine.Vector2.zero);
            base.Dispose();
        }
    }
}

namespace Tests
{
    // The undead limits, on the menu's undead special mission: the undead town hall's spreader limit (its
    // CursedSpreaderLimiterProxy) and the burial ground's army allowance (its UndeadArmyLimiterProxy).
    public class UndeadLimitTests : PlayTest
    {
        // The town hall (a limit of two spreaders, the mission's one among them), clicked, trains spreaders from the
        // burial ground's zombies with its grid's key: of three ordered, one comes out, and the other two wait at the
        // limit the panel shows; the burial ground's allowance of five is the army's limit.
        [Fact]
        public void SpreaderTrainingStopsAtTheTownHallsLimit()
        {
            StartUndeadMission();
            var zombies = EntityManager.CreateEntityQuery(typeof(UndeadCitizen));
            for (int i = 0; i < 60 * 20 && zombies.CalculateEntityCount() < 3; i++)
                RunFrames();
            var spreaders = EntityManager.CreateEntityQuery(typeof(CursedGroundSpreader), typeof(UnitBase));
            Assert.Equal(1, spreaders.CalculateEntityCount());
            Assert.Equal(2, Systems.GameStateSystems.GameState.CommonState.undeadMaxSpreader);
            Assert.Equal(5, Systems.GameStateSystems.GameState.CommonState.undeadArmyMaxAllowance);

            // A click on the town hall, again at another of its points where a zombie stood in the way.
            var selected = EntityManager.CreateEntityQuery(typeof(TownHall), typeof(Selected));
            foreach (var point in new[] { new float2(3f, -3f), new float2(-3f, -3f), new float2(3f, 3f), new float2(-3f, 3f) })
                if (selected.IsEmpty)
                    Click(point);
            var townHall = selected.GetSingletonEntity();
            for (int i = 0; i < 3; i++)
                PressGridKey(PlayerActionType.StartTrainUnit, 251);
            RunFrames(60 * 10);

            Assert.Equal(2, spreaders.CalculateEntityCount());
            Assert.Equal(2, Systems.GameStateSystems.GameState.CommonState.undeadSpreader);
            Assert.Equal(2, EntityManager.GetBuffer<UnitTrainingProcess>(townHall).Length);
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}

namespace Tests
{
    public partial class TutorialTests
    {
        // A berry bush at -66,2 on the tutorial's map, clicked once a swordsman of the garrison sent beside it sees it (a bush
        // under the fog is not picked, and the fog's map follows the units a third of a second behind), shows its food left;
        // emptied by the berry pickers built by it (as the regrow test builds them), its regrow timer counts down.
        [Fact]
        public void AClickedBerryBushShowsItsFoodAndRegrowTimer()
        {
            StartTutorial();
            var swordsman = Position(Garrison()[0]).xz;
            PanTo(swordsman);
            Click(swordsman);
            PanTo(new float2(-55f, 0f));
            Click(new float2(-62f, 4f), 1);
            Press(UnityEngine.KeyCode.Escape);
            foreach (var (building, place) in new[] { (2701, new float2(-50f, 0f)), (103, new float2(-60f, 0f)) })
            {
                OrderBuilding(building, place);
                Click(place, 1);
            }
            RunUntil(() => Garrison().Any(unit => math.distance(Position(unit).xz, new float2(-62f, 4f)) < 0.5f), 1200, "a swordsman by the bushes");
            RunFrames(60);
            Click(new float2(-66f, 2f));
            var bush = EntityManager.CreateEntityQuery(typeof(BerryBush), typeof(Selected)).GetSingletonEntity();
            var panel = UnityEngine.Object.FindObjectOfType<UI.New.InfoPanel>();
            Assert.Contains(Field<List<UI.HelpersStorage.ObjectInfoUIParameterData>>(panel, "_parameters"),
                p => p.hint.Tittle == "Food left" && p.text == EntityManager.GetComponentData<BerryBush>(bush).currentFoodAmount.ToString());
            Hud.Click("_thirdSpeed");
            RunUntil(() => EntityManager.HasComponent<EmptyingTime>(bush), 6000, "the bush emptied by the berry pickers");
            RunFrames(10);
            var alerts = Field<List<string>>(panel, "_alerts");
            var first = alerts.Single(alert => alert.StartsWith("Berries grow again in 0:"));
            RunFrames(60);
            var later = alerts.Single(alert => alert.StartsWith("Berries grow again in 0:"));
            Assert.True(string.CompareOrdinal(later, first) < 0, $"{first}, then {later}");
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
