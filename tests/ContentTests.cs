using System.Collections.Generic;
using System.Linq;
using Components;
using Components.RawComponents;
using Systems.InputSystems.PlayerActionGroups;
using Utility.EnumsStorage;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Xunit;

namespace Tests
{
    // The catalogue's and scene 3's content, played from a match started from the menu.
    public class ContentTests : PlayTest
    {
        // The mission panel lists mission 0's targets, a row each with its text, none done yet.
        [Fact]
        public void TheMissionPanelListsTheMissionsTargets()
        {
            StartMatch();
            var rows = Field<List<ToggleCheck>>(UnityEngine.Object.FindObjectOfType<MissionPanel>(), "_targetItems");
            Assert.All(rows, row => Assert.True(row.IsActive));
            // The text is the string table's.
            Assert.Collection(rows, row => Assert.Contains(UI.LocalizationStrings.GetMissionsString("target_destroy_wave"), Field<TMPro.TMP_Text>(row, "_text").text),
                row => Assert.Contains(UI.LocalizationStrings.GetMissionsString("target_keep_town_hall"), Field<TMPro.TMP_Text>(row, "_text").text));
            Assert.All(rows, row => Assert.False(Field<UnityEngine.RectTransform>(row, "_checkOnMark").gameObject.activeSelf));
            Assert.DoesNotContain("Exception", Logged);
        }

        // The town hall's stock of wood shows as stacks on it, a piece a unit, which grow as the sawmill's woodcutters
        // bring wood.
        [Fact]
        public void AStoragesStacksGrowWithItsWood()
        {
            StartMatch();
            var hall = SingletonEntity<TownHall>();
            var pieces = EntityManager.CreateEntityQuery(typeof(Wood), typeof(OnStorage), typeof(Parent));
            int Stacked() => pieces.ToComponentDataArray<Parent>(Allocator.Temp).ToArray().Count(parent => parent.Value == hall);
            int Stored() => EntityManager.GetComponentData<WoodStorage>(hall).stored;
            Assert.Equal(Stored(), Stacked());

            OrderBuilding(102, new float2(14f, 14f));
            RunFrames(600);
            var before = Stacked();
            Assert.Equal(Stored(), before);
            RunFrames(1800);
            Assert.True(Stacked() > before, Logged);
            Assert.Equal(Stored(), Stacked());
        }

        // A built house, selected with a click, is upgraded with the grid's upgrade key: the builders work at it
        // again, and it becomes the next level (house II, 108) with the price's difference taken.
        [Fact]
        public void ABuildingIsUpgradedToItsNextLevel()
        {
            StartMatch();
            var place = new float2(14f, 14f);
            OrderBuilding(101, place);
            Click(place, 1);
            RunFrames(600);
            Assert.Equal(0, Count(typeof(InConstruction)));

            Click(place);
            var wood = Singleton<CurrentWood>().CurrentAmount();
            PressGridKey(Systems.InputSystems.PlayerActionGroups.PlayerActionType.UpgradeBuilding, -1);
            Assert.Equal(1, Count(typeof(HouseBase), typeof(InUpgrade)));
            Assert.Equal(wood - 15, Singleton<CurrentWood>().CurrentAmount());
            RunFrames(600);
            var houses = EntityManager.CreateEntityQuery(typeof(HouseBase), typeof(ObjectId), ComponentType.Exclude<InUpgrade>(), ComponentType.Exclude<Prefab>())
                .ToComponentDataArray<ObjectId>(Allocator.Temp).ToArray();
            Assert.Contains(houses, id => id.value == 108);
            Assert.DoesNotContain(houses, id => id.value == 101);
        }

        // The wall taken up with the grid's keys is drawn as a line of sections: a click at its start, one at its end
        // and one more there to build it, then a right click to put it away; each cell of the line (4 m) is a wall section
        // in construction, in one row, paid for (2 stone each); a tower built first beside the line's end merges with
        // the end section: both have a merge group, and the merge piece 7108 stands between them.
        [Fact]
        public void AWallIsDrawnAsALine()
        {
            StartMatch();
            OrderBuilding(105, new float2(22f, 22f));
            Click(new float2(22f, 22f), 1);
            var stone = Singleton<CurrentStone>().CurrentAmount();
            TakeUp(106);
            Click(new float2(-2f, 24f));
            Click(new float2(18f, 24f));
            Click(new float2(18f, 24f));
            Click(new float2(18f, 24f), 1);
            var walls = EntityManager.CreateEntityQuery(typeof(SectionBuilding), typeof(InConstruction), typeof(Translation))
                .ToComponentDataArray<Translation>(Allocator.Temp).ToArray();
            Assert.Equal(6, walls.Length);
            Assert.All(walls, wall => Assert.Equal(walls[0].Value.z, wall.Value.z));
            Assert.Equal(20f, walls.Max(wall => wall.Value.x) - walls.Min(wall => wall.Value.x), 1);
            Assert.Equal(0, Count(typeof(CurrentBuildingForConstruction)));
            Assert.Equal(stone - 6 * 2, Singleton<CurrentStone>().CurrentAmount());
            var merged = EntityManager.CreateEntityQuery(typeof(WallMergeGroup), typeof(ObjectId)).ToComponentDataArray<ObjectId>(Allocator.Temp).ToArray();
            Assert.Equal(new[] { 105, 106 }, merged.Select(id => id.value).OrderBy(id => id));
            Assert.Single(EntityManager.CreateEntityQuery(typeof(ObjectId)).ToComponentDataArray<ObjectId>(Allocator.Temp).ToArray(), id => id.value == 7108);
            Assert.DoesNotContain("Exception", Logged);
        }
    }

    // What the wave's enemies drop when they fall, picked up by the player's units.
    public class PickableTests : Support.WaveAtTheTownTest
    {
        // An enemy swordsman killed by the garrison sent at it (a double click, a right click on it) drops a purse of 10
        // money where it falls; the garrison sent onto it picks it up, and the money is the player's.
        [Fact]
        public void APurseDroppedByAFallenEnemyIsPickedUp()
        {
            StartFast();
            DoubleClick(Position(Garrison()[0]).xz);
            var enemy = EnemyAtRest();
            var money = Singleton<CurrentMoney>().CurrentAmount();
            Click(Position(enemy).xz, 1);
            var purses = EntityManager.CreateEntityQuery(typeof(PickableResource), typeof(PickableResourceCustomValue), ComponentType.Exclude<HealPickable>());
            RunUntil(() => !purses.IsEmpty, 1200, "the fallen enemy's purse");
            var purse = purses.ToEntityArray(Allocator.Temp)[0];
            var at = Position(purse);
            bool PickedUp() => !EntityManager.Exists(purse) || EntityManager.HasComponent<DelayedDestroy>(purse);
            // The garrison, still selected, sent onto the purse with the move key and a click on it: a right click there is an
            // attack on the wave's other enemy where it stands before the purse on the screen.
            PressGridKey(PlayerActionType.UnitSwitchAction, (int)UnitActionType.Move);
            Click(at.xz);
            RunUntil(PickedUp, 600, $"the purse at {at} to be picked up by the garrison");
            RunFrames(5);
            Assert.True(Singleton<CurrentMoney>().CurrentAmount() >= money + 10, Logged);
        }
    }
}

namespace Tests
{
    // The tutorial, started from the main menu's tutorial button, played step by step with keys and clicks.
    public partial class TutorialTests : Support.WaveAtTheTownTest
    {
        private int Step => Singleton<Components.SingletonComponents.Tutorial>().CurrentStepIndex;

        // Frames until the tutorial is at the step.
        private void ToStep(int step, int frames, string what)
        {
            for (int i = 0; i < frames && Step < step; i++)
                RunFrames();
            Assert.True(Step == step, $"waited for {what}: at step {Step}\n{Logged}");
        }

        private void Hold(UnityEngine.KeyCode key, int frames)
        {
            UnityStubs.PlayerHost.SetKey(key, true);
            RunFrames(frames);
            UnityStubs.PlayerHost.SetKey(key, false);
            RunFrames(2);
        }

        // A profile made and the menu's tutorial button clicked; the camera panned every way with the arrows, zoomed with the wheel and turned with End; the town hall clicked;
        // the garrison selected with a double click; the two peasants the tutorial then sets at 48,-41 (207, 208) killed
        // by the garrison sent at them with a right click; the units' bars shown with a tap of Alt; the berry pickers, the
        // fisher and the sawmill built; the sawmill's work radius widened and its workers' flag set: each step passes to
        // the next; the corpses' message closed; the gravedigger, the cemetery, two houses and the builders' house built;
        // its message closed, the global auto-repair turned on with the HUD's button; a research started in the window the
        // HUD's button opens; the hospital built and the wave's message closed; the barracks built and five archers trained
        // from its shop; a wall drawn; the archers sent up the tower and the gate; a summon cast for the dark knights; the
        // wave met by the tower's archers brought down (or the knights): to the tutorial's end (31).
        [Fact]
        public void TheTutorialRunsFromTheMenuToItsEnd()
        {
            StartTutorial();

            foreach (var key in new[] { UnityEngine.KeyCode.UpArrow, UnityEngine.KeyCode.RightArrow, UnityEngine.KeyCode.DownArrow, UnityEngine.KeyCode.LeftArrow })
                Hold(key, 60);
            ToStep(1, 300, "the camera step");
            UnityStubs.PlayerHost.SetMouseWheel(1f);
            ToStep(2, 300, "the zoom step");
            Hold(UnityEngine.KeyCode.End, 30);
            ToStep(3, 300, "the rotation step");
            Click(new float2(0f, 0f));
            ToStep(4, 300, "the town hall's step");
            DoubleClick(Position(Garrison()[0]).xz);
            ToStep(6, 300, "the units' step");

            var peasants = EntityManager.CreateEntityQuery(typeof(Enemy), typeof(InnerMissionEventObject)).ToEntityArray(Allocator.Temp).ToArray();
            Assert.Equal(new[] { 207, 208 }, peasants.Select(e => EntityManager.GetComponentData<ObjectId>(e).value).OrderBy(id => id));
            RunFrames(150);
            Click(Position(peasants[0]).xz, 1);
            ToStep(8, 4000, "the demo fight");
            Press(UnityEngine.KeyCode.LeftAlt);
            ToStep(9, 300, "the bars' step");

            // Back over the town with the arrows, the garrison let go with a click on the ground: the berry pickers, the
            // fisher (on the shore east of the shoal at -2,36, north of the town) and the sawmill built beside it, each
            // dropped after its order with a right click.
            float3 Rig() => EntityManager.GetComponentData<Unity.Transforms.Translation>(SingletonEntity<MainCameraRoot>()).Value;
            for (int i = 0; i < 30 && Rig().x > 2f; i++)
                Hold(UnityEngine.KeyCode.LeftArrow, 10);
            for (int i = 0; i < 30 && Rig().z < 6f; i++)
                Hold(UnityEngine.KeyCode.UpArrow, 10);
            Click(new float2(-14f, 30f));
            foreach (var (building, place, step) in new[] { (2701, new float2(14f, 14f), 10), (2702, new float2(2f, 34f), 11), (102, new float2(14f, 30f), 12) })
            {
                // The fisher's two fishers leave no citizen for the sawmill's workers: the fisher selected, its grid's
                // "workers -" key lets them go, and Escape lets the fisher go.
                if (building == 102)
                {
                    Click(new float2(2f, 34f));
                    for (int i = 0; i < 2; i++)
                        PressGridKey(PlayerActionType.WorkerDistributionLimit, (int)BuildingWorkerActionType.RemoveWorker);
                    Press(UnityEngine.KeyCode.Escape);
                    RunUntil(() => Count(typeof(Citizen), typeof(Unemployed)) >= 2, 600, "two citizens for the sawmill");
                }
                OrderBuilding(building, place);
                Click(place, 1);
                ToStep(step, 1800, $"the building {building}");
            }

            // The sawmill selected: its work radius widened with the grid's key, and its workers' flag set with the grid's
            // key and a click on the ground.
            Click(new float2(14f, 30f));
            for (int i = 0; i < 3; i++)
                PressGridKey(PlayerActionType.WorkersRadiusChange, (int)BuildingWorkerRadiusActionType.Increase);
            Assert.False(Logged.Contains("Exception"), Logged);
            PressGridKey(PlayerActionType.WorkTargetLinkFlag, -1);
            Click(new float2(8f, -2f));
            // Step 13 sets down three soldiers (59) and strikes them dead for the corpses' message (14); they fight no one.
            ToStep(14, 900, "the work radius and flag step");
            // The corpses' message closed with its OK button, the sawmill let go with Escape; the gravedigger and the
            // cemetery built beside the town.
            var chain = Field<UI.TutorialAndMessageChain>(UnityEngine.Object.FindObjectOfType<UI.New.UIViewManager>(), "_tutorialAndMessageChain");
            var ok = Field<UnityEngine.GameObject>(Field<UI.TutorialMessage>(chain, "_tutorialMessage"), "_okButton");
            RunUntil(() => ok.activeSelf, 300, "the OK button");
            ok.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            ToStep(15, 300, "the gravedigger's step");
            Press(UnityEngine.KeyCode.Escape);
            foreach (var (building, place) in new[] { (2703, new float2(0f, 14f)), (2704, new float2(28f, 14f)) })
            {
                OrderBuilding(building, place);
                Click(place, 1);
            }
            ToStep(16, 1800, "the gravedigger and the cemetery");
            Assert.DoesNotContain("UnitFightState", Logged);
            // Two houses south and east of the town hall (north of it the lake's shore, which the map's seed moves,
            // may take a house's cells), built by the town hall's builders.
            foreach (var place in new[] { new float2(14f, -14f), new float2(30f, 0f) })
            {
                OrderBuilding(101, place);
                Click(place, 1);
            }
            ToStep(17, 3600, "the two houses");
            // The builders' house built; its message (18) closed; the global auto-repair turned on with the HUD's button.
            var builders = new float2(-14f, -14f);
            OrderBuilding(2705, builders);
            Click(builders, 1);
            ToStep(18, 1800, "the builders' house");
            RunUntil(() => ok.activeSelf, 300, "the OK button");
            Hud.Click("_okButton");
            ToStep(19, 300, "the builders' message");
            Hud.Click("GlobalAutoRepairButton");
            ToStep(20, 300, "the global auto-repair");
            // Once the sawmill has brought the research's wood, the research window opened with the HUD's button, the
            // first research clicked and the window closed with Escape.
            var research = Systems.GameStateSystems.GameState.Settings.missionDifficultyConfiguration.researchConfig.researches[0].researchSetting;
            Hud.Click("_thirdSpeed");
            RunUntil(() => Singleton<CurrentWood>().CurrentAmount() >= research.price.woodPrice, 12000, "the research's wood");
            Hud.Click("_researchButton");
            RunFrames(2);
            UnityEngine.Object.FindObjectsOfType<UI.Research.ResearchItemBehaviour>().Single(node => node.researchId == research.id).button.onClick.Invoke();
            RunFrames(2);
            Press(UnityEngine.KeyCode.Escape);
            // Step 21 infects two citizens and passes on: a hospital built once its wood is in, its message (24) closed.
            ToStep(22, 300, "the research");
            RunUntil(() => Singleton<CurrentWood>().CurrentAmount() >= 20, 12000, "the hospital's wood");
            var hospital = new float2(0f, -24f);
            OrderBuilding(2601, hospital);
            Click(hospital, 1);
            ToStep(24, 3600, "the hospital");
            RunUntil(() => ok.activeSelf, 300, "the OK button");
            Hud.Click("_okButton");
            ToStep(25, 300, "the wave's message");
            // The barracks built south-east of the town and selected; the map holds berry bushes for the berry pickers.
            RunUntil(() => Singleton<CurrentWood>().CurrentAmount() >= 30, 12000, "the barracks' wood");
            var barracks = new float2(30f, -20f);
            OrderBuilding(104, barracks);
            Click(barracks, 1);
            RunUntil(() => Count(typeof(Barraks)) > 0 && !EntityManager.HasComponent<InConstruction>(SingletonEntity<Barraks>()), 3600, "the barracks");
            Click(barracks);
            Assert.True(EntityManager.HasComponent<Selected>(SingletonEntity<Barraks>()));
            Assert.NotEqual(0, Count(typeof(BerryBush)));
            // Five archers trained from the barracks' shop, its grid's archer key pressed whenever the button is
            // enabled (the archer's food, wood and person in the town). Up to the walls' step (26).
            for (int i = 0; i < 600 && Step < 26; i++)
            {
                if (!Systems.GameStateSystems.GameState.PlayerActionState.IsRestricted(PlayerActionType.StartTrainUnit, 301))
                    PressGridKey(PlayerActionType.StartTrainUnit, 301);
                RunFrames(60);
            }
            ToStep(26, 1, "the five archers");

            // The barracks let go; the mission's tower and gate are the step's two towers: a wall drawn south of the town
            // through cell centres (eleven sections of 2 stone), built by the builders.
            Press(UnityEngine.KeyCode.Escape);
            var (wallFrom, wallTo) = (new float2(-22f, -34f), new float2(18f, -34f));
            PanTo((wallFrom + wallTo) / 2f);
            TakeUp(106);
            Click(wallFrom);
            Click(wallTo);
            Click(wallTo);
            Click(wallTo, 1);
            ToStep(27, 3000, "the walls");
            // The five archers selected with a double click on one and sent up the tower with a right click (as many as
            // its free places take).
            var onGround = EntityManager.CreateEntityQuery(typeof(Archer), typeof(UnitBase), ComponentType.Exclude<UnitOnTower>(), ComponentType.Exclude<Dead>(),
                ComponentType.Exclude<InTraining>());
            var archer = Position(onGround.ToEntityArray(Allocator.Temp)[0]).xz;
            PanTo(archer);
            DoubleClick(archer);
            var tower = Position(SingletonEntity<TowerData>()).xz;
            PanTo(tower);
            Click(tower, 1);
            RunFrames(900);
            // One archer on the ground at a time sent up the gate with a click on it and a right click on the gate.
            var gate = Position(SingletonEntity<GateBase>()).xz;
            for (int round = 0; round < 6 && Step < 28; round++)
            {
                var left = Position(onGround.ToEntityArray(Allocator.Temp)[0]).xz;
                PanTo(left);
                Click(left);
                PanTo(gate);
                Click(gate, 1);
                for (int i = 0; i < 900 && Step < 28 && !onGround.IsEmpty; i++)
                    RunFrames();
                RunFrames(30);
            }
            ToStep(28, 1, "the archers on the towers");
            // The summon cast with the HUD's spell button and a click by the town hall: its knights are dark knights.
            PanTo(new float2(6f, 4f));
            Hud.Click("_summonSpellButton");
            RunFrames(3);
            Click(new float2(6f, 4f));
            // Step 29 sends the tutorial's wave from the west. Once it is at the town, the tower's archers brought down with
            // the tower's out key and a click beside it, selected with a double click on one and sent at an enemy with a
            // right click: the wave beaten, the tutorial ends (31).
            ToStep(30, 600, "the dark knight and the wave");
            var wave = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<WaveHolderReference>(), ComponentType.Exclude<Dead>());
            Entity[] AtTheTown() => wave.ToEntityArray(Allocator.Temp).ToArray().Where(enemy => math.length(Position(enemy).xz) < 45f).ToArray();
            RunUntil(() => AtTheTown().Length > 0, 6000, "the wave at the town");
            Press(UnityEngine.KeyCode.Escape);
            PanTo(tower);
            Click(tower);
            PressGridKey(PlayerActionType.TowerOutSwitchState, 50);
            Click(tower + new float2(8f, -8f));
            RunFrames(240);
            // Each round the player's unit on the ground nearest to an enemy left (an archer, or a dark knight where the
            // archers have fallen) selected with a double click on it, with those of its kind beside it, and sent at the
            // enemy with a right click.
            var fighters = EntityManager.CreateEntityQuery(typeof(UnitBase), ComponentType.Exclude<Enemy>(), ComponentType.Exclude<UnitOnTower>(),
                ComponentType.Exclude<Dead>(), ComponentType.Exclude<InTraining>());
            for (int k = 0; k < 20 && Step < 31; k++)
            {
                var enemies = wave.ToEntityArray(Allocator.Temp).ToArray();
                if (enemies.Length > 0 && !fighters.IsEmpty)
                {
                    var target = Position(enemies[0]).xz;
                    var nearest = fighters.ToEntityArray(Allocator.Temp).ToArray().Select(unit => Position(unit).xz).OrderBy(at => math.distance(at, target)).First();
                    if (PanTo(nearest))
                    {
                        DoubleClick(nearest);
                        if (PanTo(target) && EntityManager.Exists(enemies[0]))
                            Click(Position(enemies[0]).xz, 1);
                    }
                }
                for (int i = 0; i < 300 && Step < 31; i++)
                    RunFrames();
            }
            var remaining = string.Join(", ", wave.ToEntityArray(Allocator.Temp).ToArray().Select(enemy => Position(enemy).xz));
            Assert.True(Step == 31, $"the wave beaten: enemies left at {remaining}, {fighters.CalculateEntityCount()} units of the player on the ground, food {Singleton<CurrentFood>().CurrentAmount()}");
            Assert.DoesNotContain("Exception", Logged);
            // Nor is a string the tutorial looks up on the way missing from its table (the mission panel, the
            // selected objects' info, alerts and indicators, the grids' buttons, the research window); the game logs
            // each one missing.
            Assert.DoesNotContain("has no key", Output);
        }

        // Berry bushes grow on the tutorial's map (mission 0's generator places none), two at -66,±2. The berry pickers
        // built beside them, with a storage by the bushes for the berries (the town hall's 500 food is over its room of
        // 200), empty one, which regrows over the game settings' regrow time (60 s): it is not full 5 s after (75 frames
        // at the HUD's third speed), and full again once the time has passed.
        [Fact]
        public void AnEmptiedBerryBushRegrowsOverItsRegrowTime()
        {
            StartTutorial();
            PanTo(new float2(-55f, 0f));
            foreach (var (building, place) in new[] { (2701, new float2(-50f, 0f)), (103, new float2(-60f, 0f)) })
            {
                OrderBuilding(building, place);
                Click(place, 1);
            }
            Hud.Click("_thirdSpeed");
            var emptied = EntityManager.CreateEntityQuery(typeof(BerryBush), typeof(EmptyingTime));
            RunUntil(() => !emptied.IsEmpty, 6000, "a bush emptied by the berry pickers");
            var bush = emptied.ToEntityArray(Allocator.Temp)[0];
            var since = EntityManager.GetComponentData<EmptyingTime>(bush).time;
            float Now() => Singleton<Components.SingletonComponents.CurrentSessionTimeSingleton>().elapsedTime;
            BerryBush Berries() => EntityManager.GetComponentData<BerryBush>(bush);
            RunFrames(75);
            Assert.True(Berries().currentFoodAmount < Berries().maxFoodAmount, $"{Berries().currentFoodAmount} berries {Now() - since} s after");
            RunUntil(() => Berries().currentFoodAmount == Berries().maxFoodAmount, 1200, "the bush full again");
            Assert.InRange(Now() - since, 60f, 61f);
        }

        // A profile made (New game, a name, Create), then the menu's tutorial button clicked; the tutorial's first message
        // closed with Escape once its match runs.
        private void StartTutorial()
        {
            StartFromMenu(menu => MenuTest.Click(Field<MainMenuButton>(menu, "tutorialButton")));
            Press(UnityEngine.KeyCode.Escape);
            Assert.Equal(0, Step);
        }

        // The camera panned with the arrows until the ground point is near the screen's middle (false where it did not get there).
        private bool PanTo(float2 ground)
        {
            var camera = EntityManager.GetComponentObject<UnityEngine.Camera>(Singleton<MainCameraRoot>().camera);
            for (int i = 0; i < 60; i++)
            {
                var off = new float3(ground.x, 0f, ground.y).ConvertWorldToScreenCoordinates(WorldToScreen.Create(camera)) -
                          new float2(UnityEngine.Screen.width, UnityEngine.Screen.height) / 2f;
                if (math.all(math.abs(off) < 120f))
                    return true;
                if (math.abs(off.x) >= 120f)
                    Hold(off.x > 0 ? UnityEngine.KeyCode.RightArrow : UnityEngine.KeyCode.LeftArrow, 5);
                if (math.abs(off.y) >= 120f)
                    Hold(off.y > 0 ? UnityEngine.KeyCode.UpArrow : UnityEngine.KeyCode.DownArrow, 5);
            }
            return false;
        }
    }
}
