using System.Linq;
using Components;
using Systems.GameStateSystems;
using Tests.Support;
using UI.HelpersStorage;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Tests
{
    // The camera on the catalogue's game settings (its allowed area, zoom limits, speeds) and the default
    // keys of the player's input (the arrows pan, Home turns, Space goes to the next event).
    public class CameraTests : WaveAtTheTownTest
    {
        private static ScriptableObjectDefinitions.GameWorldSettings Limits => GameState.Settings.globalSettings.data;

        // The camera's heading in degrees from north (its forward on the ground).
        private float Heading
        {
            get
            {
                var forward = math.mul(EntityManager.GetComponentData<Rotation>(SingletonEntity<MainCameraRoot>()).Value, new float3(0f, 0f, 1f));
                return math.degrees(math.atan2(forward.x, forward.z));
            }
        }

        private float3 Rig => EntityManager.GetComponentData<Translation>(SingletonEntity<MainCameraRoot>()).Value;

        private void Hold(KeyCode key, int frames)
        {
            UnityStubs.PlayerHost.SetKey(key, true);
            RunFrames(frames);
            UnityStubs.PlayerHost.SetKey(key, false);
            RunFrames(2);
        }

        // The held right arrow goes through the player's input (raw key, interaction, action, camera command) and
        // pans the camera to the right, up to the edge of the allowed area.
        [Fact]
        public void HoldingTheRightArrowPansTheCameraToTheEdgeOfTheAllowedArea()
        {
            StartMatch();
            var start = Rig;

            Hold(KeyCode.RightArrow, 20);
            Assert.True(Rig.x > start.x + 1f, $"camera at {Rig}");
            Assert.Equal(start.z, Rig.z, 3);

            Hold(KeyCode.RightArrow, 900);
            Assert.Equal(Limits.cameraAllowedMovementAreaSize / 2f, Rig.x, 2);
        }

        // The saved view of a camera slot (saved with Ctrl and the slot's key, F2, loaded with the key) comes back
        // after the camera moved; an empty slot (F3) leaves the camera where it is.
        [Fact]
        public void ACameraSlotBringsTheSavedViewBack()
        {
            StartMatch();
            var saved = Rig;
            Press(KeyCode.F2, KeyCode.LeftControl);
            Hold(KeyCode.RightArrow, 60);
            RunFrames(120);
            var moved = Rig;

            Press(KeyCode.F3);
            RunFrames(60);
            Assert.Equal(moved, Rig);

            Press(KeyCode.F2);
            RunFrames(300);
            Assert.Equal(saved.x, Rig.x, 2);
            Assert.Equal(saved.z, Rig.z, 2);
        }

        // The minimap's north button (CameraNorth) turns a camera the Home key turned back to north over a few
        // frames.
        [Fact]
        public void TheNorthButtonTurnsTheCameraBackToNorth()
        {
            StartMatch();
            Hold(KeyCode.Home, 30);
            Assert.True(math.abs(Heading) > 5f, $"heading {Heading}");

            Hud.Click("_northButton");
            RunFrames(30);
            Assert.Equal(0f, Heading, 1);
        }

        // A click on the minimap (the mouse over a point of it, and the pointer's enter and click the event system
        // hands it) goes through the player's input (MinimapClick, the minimap's command) and puts the camera over that
        // point of the map at once.
        [Fact]
        public void AMinimapClickPutsTheCameraOverThePoint()
        {
            StartMatch();
            var minimap = Object.FindObjectOfType<UI.Minimap>();
            var rect = (RectTransform)minimap.transform;
            UnityStubs.PlayerHost.SetMousePosition(new Vector2(rect.position.x + rect.rect.width * 0.75f, rect.position.y + rect.rect.height * 0.25f));
            minimap.OnPointerEnter(new PointerEventData(EventSystem.current));
            RunFrames(2);
            minimap.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            RunFrames(4);
            // The mouse leaves the minimap (its over flag is the game's static, which the next match would read).
            minimap.OnPointerExit(new PointerEventData(EventSystem.current) { fullyExited = true });

            // A quarter of the map's width east and south of its centre.
            var quarter = GameState.CommonState.cellSize * GameState.CommonState.playableMapCellSize / 4f;
            Assert.Equal(quarter, Rig.x, 2);
            Assert.Equal(-quarter, Rig.z, 2);
        }

        // The mouse's wheel turned a notch up through the host (the catalogue's zoom hotkey, an axis scroll)
        // zooms the match's camera in by the game settings' zoom step; further notches stop at the nearest limit.
        [Fact]
        public void TheMouseWheelZoomsTheCameraInUpToTheLimit()
        {
            StartMatch();
            var camera = Singleton<MainCameraRoot>().camera;
            float Distance() => -EntityManager.GetComponentData<Translation>(camera).Value.z;
            Assert.Equal(Limits.initialZoom, Distance(), 3);
            UnityStubs.PlayerHost.SetMouseWheel(1f);
            RunFrames(300);
            Assert.Equal(Limits.initialZoom - Limits.zoomSpeed, Distance(), 1);

            for (int i = 0; i < 8; i++)
            {
                UnityStubs.PlayerHost.SetMouseWheel(1f);
                RunFrames(60);
            }
            RunFrames(240);
            Assert.Equal(Limits.zoomLimit.x, Distance(), 1);
        }

        // With the wave attacking the town and the game paused (P), Space (the next event: the under-attack
        // indicator, which lasts the game settings' lifetime) puts the camera over an attacked place of the town.
        [Fact]
        public void SpaceGoesToTheAttackOnTheTown()
        {
            StartFast();
            EnemyAtRest();
            Hold(KeyCode.LeftArrow, 120);
            Press(KeyCode.P);
            var away = Rig;
            Press(KeyCode.Space);
            var townHall = EntityManager.GetComponentData<Translation>(SingletonEntity<TownHall>()).Value;
            Assert.True(math.distance(Rig.xz, away.xz) > 20f && math.distance(Rig.xz, townHall.xz) < 15f, $"camera at {Rig} (from {away})\n{Logged}");

            // An attacked area raises its next event only after the settings' per-area cooldown: at third speed an
            // indicator's life sees at most four from one place, where every hit used to add one.
            var underAttack = EntityManager.GetBuffer<UiIndicatorsBufferSingleton>(SingletonEntity<UiIndicatorsBufferSingleton>())
                .AsNativeArray().ToArray().First(b => b.uiIndicatorType == UIIndicatorType.UnderAttack).positions;
            var places = Enumerable.Range(0, underAttack.Length).Select(i => underAttack[i]).ToArray();
            Assert.True(places.Length <= 4 * places.Distinct().Count(), $"{places.Length} events from {places.Distinct().Count()} places");
        }
    }
}
