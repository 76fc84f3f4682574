using Components;
using Components.Commands;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 3.1 / 3.3 The camera on the catalogue's game settings (its allowed area, zoom limits, speeds) and the default
    // keys of the player's input (the arrows pan, Home turns).
    public class CameraTests : PlayTest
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

        // 3.1: the held right arrow goes through the player's input (raw key, interaction, action, camera command) and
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

        // 3.3: the saved view of a camera slot (the slot keys' CameraSavePosition/CameraLoadPosition actions) comes back
        // after the camera moved; an empty slot leaves the camera where it is.
        [Fact]
        public void ACameraSlotBringsTheSavedViewBack()
        {
            StartMatch();
            var saved = Rig;
            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.CameraSavePosition, 1);
            RunFrames(1);
            Hold(KeyCode.RightArrow, 60);
            RunFrames(120);
            var moved = Rig;

            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.CameraLoadPosition, 2);
            RunFrames(60);
            Assert.Equal(moved, Rig);

            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.CameraLoadPosition, 1);
            RunFrames(300);
            Assert.Equal(saved.x, Rig.x, 2);
            Assert.Equal(saved.z, Rig.z, 2);
        }

        // 3.3: the minimap's north button (CameraNorth) turns a camera the Home key turned back to north over a few
        // frames.
        [Fact]
        public void TheNorthButtonTurnsTheCameraBackToNorth()
        {
            StartMatch();
            Hold(KeyCode.Home, 30);
            Assert.True(math.abs(Heading) > 5f, $"heading {Heading}");

            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.CameraNorth);
            RunFrames(30);
            Assert.Equal(0f, Heading, 1);
        }

        // 3.3: a minimap click (the CameraInstantMoveToPositionCommandData MinimapSystem makes) puts the camera over the
        // point at once, held within the allowed movement area.
        [Fact]
        public void AMinimapPointPutsTheCameraThereWithinTheAllowedArea()
        {
            StartMatch();
            var edge = Limits.cameraAllowedMovementAreaSize / 2f;

            EntityManager.AddComponentData(EntityManager.CreateEntity(), new CameraInstantMoveToPositionCommandData { position = new float3(20f, 0f, -30f) });
            RunFrames(1);
            Assert.Equal(new float3(20f, 0f, -30f), Rig);

            EntityManager.AddComponentData(EntityManager.CreateEntity(), new CameraInstantMoveToPositionCommandData { position = new float3(edge + 30f, 0f, -edge - 20f) });
            RunFrames(1);
            Assert.Equal(new float3(edge, 0f, -edge), Rig);
        }

        // 3.1 / 3.3: the mouse's wheel turned a notch up through the host (the catalogue's zoom hotkey, an axis scroll)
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
    }
}
