using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI.MainMenuScripts;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine.UI;
using Utility;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    // The producers that draw on the map (mines at their deposits, the fisher at a shoal, the farm and its
    // fields, the forester, the soul stone mine), each built from the shop with the grid's keys and clicks, at the HUD's
    // third speed. Mission 0's map (seed 1) holds a stone deposit at -10,-20, an iron deposit at -22,16, a shoal at 4,42
    // and an infinite stone deposit at -4,22 (four cells along x); a click's cell decides where an even-sized building's
    // centre goes (the cell's border away from zero).
    public class ResourceTests : Support.WaveAtTheTownTest
    {
        private Entity Built<T>() => EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>(), ComponentType.Exclude<CurrentBuildingForConstruction>()).GetSingletonEntity();

        // The building ordered at the place and dropped with a right click; the one built.
        private Entity Order<T>(int prefabId, float2 place)
        {
            OrderBuilding(prefabId, place);
            Click(place, 1);
            return Built<T>();
        }

        private bool Shows(Entity building, IndicatorType type) =>
            EntityManager.HasComponent<IndicatorReference>(building) &&
            EntityManager.GetBuffer<LinkedEntityGroup>(EntityManager.GetComponentData<IndicatorReference>(building).IndicatorEntity).AsNativeArray().ToArray()
                .Skip(1).Any(l => EntityManager.HasComponent<IndicatorViewType>(l.Value) && EntityManager.GetComponentData<IndicatorViewType>(l.Value).Value == type);

        // Frames until the town's food goes up from one frame to the next (the citizens eat it in ticks).
        private void FoodRises(int frames, string what)
        {
            var food = Singleton<CurrentFood>().CurrentAmount();
            RunUntil(() =>
            {
                var now = Singleton<CurrentFood>().CurrentAmount();
                var rose = now > food;
                food = now;
                return rose;
            }, frames, what);
        }

        // A stone mine against the deposit south-west of the town: its stonecutters bring stone to the storage built beside
        // it until the deposit runs out, when the mine shows its no-stone indicator. (Carried to the town hall, the last
        // loads would meet the mission's wave standing there, and the stonecutters would flee from it.)
        [Fact]
        public void AStoneMineAtADepositRaisesTheTownsStoneAndEmptiedShowsNoStone()
        {
            StartFast();
            var stone = Singleton<CurrentStone>().CurrentAmount();
            Assert.True(PanTo(new float2(-4f, -20f)));
            OrderBuilding(103, new float2(4f, -18f));
            Click(new float2(4f, -18f), 1);
            var mine = Order<StoneMine>(2811, new float2(-2f, -18f));
            Assert.NotEqual(Entity.Null, EntityManager.GetComponentData<ResourceSourceReference>(mine).sourceReference);
            RunUntil(() => Singleton<CurrentStone>().CurrentAmount() > stone, 60 * 60, "the mine's stone");
            RunUntil(() => Shows(mine, IndicatorType.NoStone), 60 * 60, "the no-stone indicator");
            Assert.True(EntityManager.CreateEntityQuery(typeof(StoneStorage), typeof(Translation)).ToEntityArray(Allocator.Temp).ToArray()
                .Any(e => EntityManager.GetComponentData<Translation>(e).Value.z < -10f && EntityManager.GetComponentData<StoneStorage>(e).stored > 0));
        }

        // An iron mine against the deposit at -22,16: its steelmakers bring iron.
        [Fact]
        public void AnIronMineAtADepositRaisesTheTownsIron()
        {
            StartFast();
            Order<IronMine>(2812, new float2(-14f, 14f));
            RunUntil(() => Singleton<CurrentIron>().CurrentAmount() > 0, 60 * 60, "the mine's iron");
        }

        // An infinite stone mine (the shop's second category) against the infinite deposit north of the town: bound to no
        // source (the deposit holds no amount, so a mine that drew on it would run dry at its first load), its stonecutters
        // bring load after load and it never shows no-stone. (The wave's enemies at the town hall scare them off after
        // about eight loads.)
        [Fact]
        public void AnInfiniteStoneMineRaisesTheTownsStoneAndNeverRunsOut()
        {
            StartFast();
            var stone = Singleton<CurrentStone>().CurrentAmount();
            var mine = Order<InfiniteStoneMine>(2852, new float2(-2f, 14f));
            Assert.False(EntityManager.HasComponent<ResourceSourceReference>(mine), Logged);
            RunUntil(() => Singleton<CurrentStone>().CurrentAmount() >= stone + 20, 60 * 60, "the mine's fourth load");
            Assert.False(Shows(mine, IndicatorType.NoStone));
        }

        // A fisher on the shore by the shoal north of the town: its fishers bring food. Panned and ordered at the first
        // speed, so that their first catch reaches the town hall before the mission's wave: once its enemies stand by
        // the town hall, the fishers carrying food there flee from them and never deliver it.
        [Fact]
        public void AFisherAtTheShoreRaisesFood()
        {
            StartMatch();
            var place = new float2(2f, 34f);
            Assert.True(PanTo(place));
            var fisher = Order<FisherHouse>(2702, place);
            Hud.Click("_thirdSpeed");
            Assert.True(EntityManager.HasComponent<ResourceSourceReference>(fisher), Logged);
            FoodRises(60 * 60, "the fishers' food");
        }

        // A farm south-east of the town with its five fields laid round it, a click each: its farmers bring food.
        [Fact]
        public void AFarmWithItsFiveFieldsRaisesFood()
        {
            StartFast();
            Assert.True(PanTo(new float2(18f, -14f)));
            OrderBuilding(2813, new float2(14f, -14f));
            foreach (var field in new[] { new float2(6f, -14f), new float2(22f, -14f), new float2(14f, -6f), new float2(14f, -22f), new float2(30f, -14f) })
                Click(field);
            var farm = Built<Farm>();
            Assert.Equal(5, EntityManager.GetBuffer<FarmFieldElement>(farm).Length);
            Click(new float2(14f, -14f), 1);
            FoodRises(60 * 90, "the farmers' food");
        }

        // A forester south of the town and a sawmill beside it, their work radii narrowed with the grid's "radius -" key
        // while the game is paused: the foresters plant on the cells round the forester alone (radius 1), and the
        // woodcutters reach two of those cells and no tree of the map (radius 2): they cut a tree the foresters planted.
        // The wave, coming from the east, goes for the workers and buildings near its way to the town hall (and would
        // scare them away), and the garrison stays home, as the wave's end wins the mission, which stops every worker.
        [Fact]
        public void AForestersTreesAreCutByASawmillsWoodcutters()
        {
            StartFast();
            var trees = EntityManager.CreateEntityQuery(typeof(Tree)).ToEntityArray(Allocator.Temp).ToArray();
            Assert.True(PanTo(new float2(8f, -36f)));
            Hud.Click("_pause");
            foreach (var (prefabId, place, radius) in new[] { (2815, new float2(2f, -34f), 1), (102, new float2(10f, -34f), 2) })
            {
                OrderBuilding(prefabId, place);
                Click(place, 1);
                Click(place);
                for (int i = 20; i > radius; i--)
                    PressGridKey(PlayerActionType.WorkersRadiusChange, (int)BuildingWorkerRadiusActionType.Decrease);
                Press(UnityEngine.KeyCode.Escape);
            }
            Assert.Equal(2, EntityManager.GetComponentData<WorkRadius>(Built<SawmillHouse>()).Value);
            Hud.Click("_thirdSpeed");
            // A planted tree that a woodcutter went for, gone, and the woodcutter carrying its wood.
            var cutters = new Dictionary<Entity, Entity>();
            RunUntil(() =>
            {
                foreach (var woodcutter in EntityManager.CreateEntityQuery(typeof(Woodcutter), typeof(WorkerTarget)).ToEntityArray(Allocator.Temp).ToArray())
                {
                    var tree = EntityManager.GetComponentData<WorkerTarget>(woodcutter).target;
                    if (EntityManager.HasComponent<Tree>(tree) && !trees.Contains(tree))
                        cutters[woodcutter] = tree;
                }
                return cutters.Any(c => !EntityManager.Exists(c.Value) && EntityManager.Exists(c.Key) && EntityManager.HasComponent<WorkerCatchResource>(c.Key)
                    && EntityManager.GetComponentData<WorkerCatchResource>(c.Key).type == ResourceType.DirtyWood);
            }, 60 * 20, "a planted tree cut");
        }

        // The soul stone mine in the undead mission (the special missions' undead block), taken up from the shop's
        // second category and clicked at its placement on the map: its soul blacksmiths make souls, and the game logs no
        // exception while it is ordered and built (the undead's construction helpers are the game settings' own).
        [Fact]
        public void TheSoulStoneMineInTheUndeadMissionRaisesSouls()
        {
            StartUndeadMission();
            Hud.Click("_thirdSpeed");
            var souls = Singleton<CurrentSouls>().CurrentAmount();
            var place = new float2(-8f, -12f);
            Assert.True(PanTo(place));
            // The undead build only on cursed ground: the town hall curses it round itself.
            var map = EntityManager.CreateEntityQuery(typeof(GlobalMapFriendlySingleton)).GetSingleton<GlobalMapFriendlySingleton>().Container;
            RunUntil(() => map.Cursed(map.GetFullMapCellIndexByPos(place - 2f)) && map.Cursed(map.GetFullMapCellIndexByPos(place + 2f)), 60 * 30, "the cursed ground");
            var mine = Order<SoulMine>(2816, place + 2f);
            Assert.Equal(place, EntityManager.GetComponentData<Translation>(mine).Value.xz);
            RunUntil(() => Singleton<CurrentSouls>().CurrentAmount() > souls, 60 * 90, "the mine's souls");
            Assert.DoesNotContain("Exception", Logged);
        }

        // The stone deposit south-west of the town, clicked once a swordsman of the garrison sent beside it has lifted the fog
        // there (resources under fog are hidden from the mouse): selected, the info panel shows the stone left in it, and
        // the stone a mine built against it draws from it.
        [Fact]
        public void AClickedDepositShowsTheStoneLeftInIt()
        {
            StartFast();
            var deposit = new float2(-10f, -20f);
            SelectASwordsman();
            Assert.True(PanTo(new float2(-8f, -20f)));
            MoveTo(deposit - new float2(4f, 0f));
            Press(UnityEngine.KeyCode.Escape);
            var mine = Order<StoneMine>(2811, new float2(-2f, -18f));
            RunUntil(() => Garrison().Any(unit => math.distance(Position(unit).xz, deposit - new float2(4f, 0f)) < 0.5f), 1200, "a swordsman by the deposit");
            RunFrames(60);
            Click(deposit);
            var source = EntityManager.CreateEntityQuery(typeof(ResourceSource), typeof(Selected)).GetSingletonEntity();
            Assert.Equal(source, EntityManager.GetComponentData<ResourceSourceReference>(mine).sourceReference);
            var panel = UnityEngine.Object.FindObjectOfType<UI.New.InfoPanel>();
            string StoneLeft() => Field<List<UI.HelpersStorage.ObjectInfoUIParameterData>>(panel, "_parameters").Single(p => p.hint.Tittle == "Stone left").text;
            Assert.Equal("40", StoneLeft());
            RunUntil(() => EntityManager.GetComponentData<ResourceSource>(source).currentAmount < 40, 60 * 60, "the mine's first stone");
            RunFrames(2);
            Assert.Equal(EntityManager.GetComponentData<ResourceSource>(source).currentAmount.ToString(), StoneLeft());
        }

        // The infinite stone deposit north of the town, clicked once a swordsman sent behind it has lifted the fog there
        // (one in front of it would stand in the mouse's way): the info panel shows its stone as endless.
        [Fact]
        public void AClickedInfiniteDepositShowsItsStoneEndless()
        {
            StartFast();
            var deposit = new float2(-4f, 22f);
            SelectASwordsman();
            MoveTo(deposit + new float2(0f, 4f));
            Press(UnityEngine.KeyCode.Escape);
            RunUntil(() => Garrison().Any(unit => math.distance(Position(unit).xz, deposit + new float2(0f, 4f)) < 0.5f), 1200, "a swordsman behind the deposit");
            RunFrames(60);
            Click(deposit);
            var source = EntityManager.CreateEntityQuery(typeof(ResourceSource), typeof(Selected)).GetSingletonEntity();
            Assert.True(EntityManager.GetComponentData<ResourceSourceBase>(source).value.Value.infinite);
            var panel = UnityEngine.Object.FindObjectOfType<UI.New.InfoPanel>();
            Assert.Equal("∞", Field<List<UI.HelpersStorage.ObjectInfoUIParameterData>>(panel, "_parameters").Single(p => p.hint.Tittle == "Stone left").text);
        }
    }
}
