using System.Linq;
using Components;
using Components.RawComponents;
using Systems.GameStateSystems;
using Tests.Support;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Xunit;

namespace Tests
{
    // Minimap and ground cursors: the minimap's pixels show the ground, the player's town and garrison and the
    // wave's enemy in the UI settings' colours; the garrison sent with a right click at the enemy draws the attack
    // cursor there, which plays its animation and goes.
    public class MinimapTests : WaveAtTheTownTest
    {
        private const int House = 101;

        private bool Shows(Color color) => GameState.MinimapPixelArray.ToArray().Contains((Color32)color);

        [Fact]
        public void TheMinimapShowsTheTownAndTheEnemyAndAnAttackOrderDrawsItsCursor()
        {
            StartFast();
            var garrison = Garrison();
            DoubleClick(Position(garrison[0]).xz);
            var enemy = EnemyAtRest();
            var ui = GameState.Settings.globalSettings.data.uiSettings;
            var pixels = string.Join(" ", GameState.MinimapPixelArray.ToArray().Distinct());
            Assert.True(Shows(ui.staticFogColor) && Shows(ui.playerColor) && (Shows(ui.lightForestColor) || Shows(ui.grassColor)), pixels);

            // The right click goes to the unit the mouse shows: the wave's other enemy when it stands before this one.
            var camera = EntityManager.GetComponentObject<UnityEngine.Camera>(Singleton<MainCameraRoot>().camera);
            UnityStubs.PlayerHost.SetMousePosition(Position(enemy).ConvertWorldToScreenCoordinates(WorldToScreen.Create(camera)));
            RunFrames(2);
            enemy = SingletonEntity<Hovered>();
            var health = EntityManager.GetComponentData<Health>(enemy).currentHealth;
            UnityStubs.PlayerHost.SetMouseButton(1, true);
            RunFrames(2);
            UnityStubs.PlayerHost.SetMouseButton(1, false);
            RunFrames(4);
            var cursor = SingletonEntity<GroundCursorData>();
            Assert.True(math.distance(EntityManager.GetComponentData<Translation>(cursor).Value.xz, Position(enemy).xz) < 1f);
            var circle = EntityManager.GetComponentData<GroundCursorData>(cursor).circleCursor;
            var scale = EntityManager.GetComponentData<Scale>(circle).Value;
            RunFrames(5);
            Assert.True(EntityManager.GetComponentData<Scale>(circle).Value > scale);

            RunFrames(30);
            Assert.Equal(0, Count(typeof(GroundCursorData)));

            // The garrison come to the enemy and strike it twice (10 a blow): it is in their sight. The minimap redraws at
            // once when a building or unit comes or goes, else a second after its last redraw when a unit moves to another
            // cell, which none may do in the fight before the enemy falls; so, the game paused, a house is laid out (the
            // click on the ground lets the garrison go, for the command grid's buildings).
            RunUntil(() => garrison.Any(unit => EntityManager.Exists(unit) && math.distance(Position(unit), Position(enemy)) < 3f)
                && EntityManager.GetComponentData<Health>(enemy).currentHealth <= health - 20f, 1200, "the garrison's blows on the enemy");
            Hud.Click("_pause");
            RunFrames(2);
            var place = new float2(-14f, 14f);
            Click(place);
            OrderBuilding(House, place);
            Assert.True(Shows(ui.enemyColor) || Shows(ui.enemyAndPlayerColor), string.Join(" ", GameState.MinimapPixelArray.ToArray().Distinct()));
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
