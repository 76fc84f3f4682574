using System.Linq;
using Components;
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
    // 3.31 Minimap and ground cursors: the minimap's pixels show the ground, the player's town and garrison and the
    // wave's enemy in the UI settings' colours; the garrison sent with a right click at the enemy draws the attack
    // cursor there, which plays its animation and goes.
    public class MinimapTests : WaveAtTheTownTest
    {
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

            var camera = EntityManager.GetComponentObject<UnityEngine.Camera>(Singleton<MainCameraRoot>().camera);
            UnityStubs.PlayerHost.SetMousePosition(Position(enemy).ConvertWorldToScreenCoordinates(WorldToScreen.Create(camera)));
            RunFrames(2);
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

            // The garrison come to the enemy, the enemy is in their sight.
            RunUntil(() => garrison.Any(unit => EntityManager.Exists(unit) && math.distance(Position(unit), Position(enemy)) < 3f), 1200, "the garrison at the enemy");
            RunFrames(90);
            Assert.True(Shows(ui.enemyColor) || Shows(ui.enemyAndPlayerColor), string.Join(" ", GameState.MinimapPixelArray.ToArray().Distinct()));
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
