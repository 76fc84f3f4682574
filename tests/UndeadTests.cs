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
using Unity.Transforms;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    // Undead faction economy, on the menu's undead special mission: the town hall curses the ground around it, the
    // burial ground raises zombies, the spirit well makes spirit by itself, and a zombie sent to be converted turns into
    // bones.
    public class UndeadTests : PlayTest
    {
        [Fact]
        public void TheGroundIsCursedSpiritIsMadeAndAZombieIsConvertedToBones()
        {
            StartUndeadMission();
            RunFrames(60 * 7);
            var map = EntityManager.CreateEntityQuery(typeof(GlobalMapFriendlySingleton)).GetSingleton<GlobalMapFriendlySingleton>().Container;
            Assert.True(Enumerable.Range(0, map.CursedGroundCells.Length).Count(i => map.CursedGroundCells[i].x > 0) > 0);
            Assert.True(GameState.ResourceState.spiritValue > 0);
            var zombies = EntityManager.CreateEntityQuery(typeof(UndeadCitizen), typeof(Translation)).ToEntityArray(Allocator.Temp).ToArray();
            Assert.NotEmpty(zombies);

            Click(EntityManager.GetComponentData<Translation>(zombies[0]).Value.xz);
            var selected = zombies.Single(zombie => EntityManager.HasComponent<Selected>(zombie));
            PressGridKey(PlayerActionType.SelectedUndeadToConvert, -1);
            // The zombie walks to the town hall (its path is worked out on threads: a loaded machine takes more frames).
            for (int i = 0; i < 60 * 20 && EntityManager.Exists(selected); i++)
                RunFrames();

            Assert.False(EntityManager.Exists(selected));
            Assert.Equal(2, GameState.ResourceState.bonesValue);
            Assert.DoesNotContain("Exception", Logged);

            // The conversion wins the mission; Escape leaves the win screen for the special missions screen, which counts
            // the undead block passed.
            Assert.True(Singleton<WinLoseSingleton>().isWin, Logged);
            for (int i = 0; i < 120 && !GameState.UIState.winLosePanelOpened; i++)
                RunFrames();
            Press(UnityEngine.KeyCode.Escape);
            for (int i = 0; i < 600 && (MainMenu.Instance == null || MainMenu.Instance.inGame || !MainMenu.Instance.isActiveAndEnabled); i++)
                RunFrames();
            RunFrames(5);
            var panel = Field<SpecialMissionsPanel>(MainMenu.Instance, "_specialMissionsPanel");
            Assert.True(Field<UnityEngine.Canvas>(panel, "_canvas").enabled);
            Assert.Equal("1/2", Field<TMPro.TMP_Text>(panel, "_passedBlocksCount").text);
        }

        // A zombie clicked and sent to base with its grid key walks to the town hall.
        [Fact]
        public void AZombieSentToBaseWalksToTheTownHall()
        {
            StartUndeadMission();
            // A zombie clicked as soon as the burial ground raises it, where it rises: loitering may take it 21 m from the
            // town hall, more than it walks in the 5 s.
            var raised = EntityManager.CreateEntityQuery(typeof(UndeadCitizen), typeof(Translation));
            for (int i = 0; i < 60 * 7 && raised.IsEmpty; i++)
                RunFrames();
            var zombies = raised.ToEntityArray(Allocator.Temp).ToArray();
            Click(EntityManager.GetComponentData<Translation>(zombies[0]).Value.xz);
            var zombie = zombies.Single(z => EntityManager.HasComponent<Selected>(z));
            PressGridKey(PlayerActionType.SelectedUndeadToBase, -1);
            RunFrames(60 * 5);

            var townHall = EntityManager.CreateEntityQuery(typeof(TownHall), typeof(Translation)).GetSingleton<Translation>().Value.xz;
            var at = EntityManager.GetComponentData<Translation>(zombie).Value.xz;
            Assert.True(Unity.Mathematics.math.distance(at, townHall) < 8f, $"{at}");
            Assert.DoesNotContain("Exception", Logged);
        }

        // The spreader of the mission's army, clicked, curses the ground with its grid key: it becomes a cursed totem
        // where it stands, which curses the cells around it.
        [Fact]
        public void ASpreaderCursesTheGroundWhereItStands()
        {
            StartUndeadMission();
            RunFrames(60);
            var spreader = EntityManager.CreateEntityQuery(typeof(CursedGroundSpreader), typeof(UnitBase)).GetSingletonEntity();
            var at = EntityManager.GetComponentData<Translation>(spreader).Value.xz;
            var map = EntityManager.CreateEntityQuery(typeof(GlobalMapFriendlySingleton)).GetSingleton<GlobalMapFriendlySingleton>().Container;
            int Cursed() => Enumerable.Range(0, map.CursedGroundCells.Length).Count(i => map.CursedGroundCells[i].x > 0);
            var cursed = Cursed();

            Click(at);
            Assert.True(EntityManager.HasComponent<Selected>(spreader));
            PressGridKey(PlayerActionType.CurseGround, -1);
            RunFrames(30);

            Assert.False(EntityManager.HasComponent<UnitBase>(spreader));
            var totem = EntityManager.CreateEntityQuery(typeof(CursedGroundSpreader), typeof(BuildingBase), typeof(ObjectId)).ToEntityArray(Allocator.Temp)
                .ToArray().Single(building => EntityManager.GetComponentData<ObjectId>(building).value == 153);
            Assert.True(Unity.Mathematics.math.distance(EntityManager.GetComponentData<Translation>(totem).Value.xz, at) < 4f);
            Assert.True(Cursed() > cursed, $"{Cursed()} cells cursed, {cursed} before");
            Assert.DoesNotContain("Exception", Logged);
            // Nor is a string the undead HUD shows on the way missing from its table (the spells' hints, the town hall's,
            // the spreader's and the totem's names, the curse's hint); the game logs each one missing.
            Assert.DoesNotContain("has no key", Output);
        }
    }
}
