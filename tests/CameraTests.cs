using Components;
using Components.Commands;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Input;
using Systems.GameStateSystems;
using Systems.InputSystems.Interactions;
using Systems.InputSystems.PlayerActionGroups;
using Systems.InputSystems.Raw;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    public class CameraTests : PlayTest
    {
        // The mission's camera settings (the catalogue's are all zero): a 100 m square to move in, zoom 10..40 from 20.
        private void StartMatch(float rotation, params PlayerHotkey[] hotkeys)
        {
            Fill<GameSettingsDefinition>("Settings/GameSettings", settings =>
            {
                var camera = settings.data;
                camera.cameraAllowedMovementAreaSize = 100f;
                camera.zoomLimit = new float2(10f, 40f);
                camera.initialZoom = 20f;
                camera.moveCameraKeys = true;
                camera.moveCameraSpeed = new float2(30f, 30f);
                camera.slopeLimit = new float2(20f, 80f);
                camera.initialSlope = 45f;
                camera.initialRotation = rotation;
                camera.commandRotationSpeed = 1f;
                camera.northRotationSpeed = 10f;
            });
            Fill<PlayerInputSettings>("Settings/PlayerInput", input => input.playerHotkeys.AddRange(hotkeys));
            base.StartMatch();
        }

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

        // 3.1: a held key bound to the camera's horizontal move goes through the player's input (raw key, interaction,
        // action, camera command) and pans the camera to the right, up to the edge of the allowed area.
        [Fact]
        public void HoldingTheMoveKeyPansTheCameraToTheEdgeOfTheAllowedArea()
        {
            var right = ScriptableObject.CreateInstance<PlayerHotkey>();
            right.hotkeyIdStore = "5b0e7a51-3a4c-4f7e-9d1e-2f6c1b7a9e01";
            right.playerAction = PlayerActionType.CameraStaticHorizontalMove;
            right.actionParameter = (int)DirectionActionType.Positive;
            right.buttonId = (int)KeyCode.D;
            right.sourceType = RawSourceType.Keyboard;
            right.interactionEventType = InteractionEventType.Press;
            StartMatch(0f, right);
            Assert.Equal(float3.zero, Rig);

            UnityStubs.PlayerHost.SetKey(KeyCode.D, true);
            RunFrames(20);
            var moved = Rig;
            Assert.True(moved.x > 1f, $"camera at {moved}");
            Assert.Equal(0f, moved.z, 3);

            RunFrames(600);
            UnityStubs.PlayerHost.SetKey(KeyCode.D, false);
            Assert.Equal(50f, Rig.x, 2);
        }

        // 3.3: a minimap click (the CameraInstantMoveToPositionCommandData MinimapSystem makes) puts the camera over the
        // point at once, held within the allowed movement area.
        [Fact]
        public void AMinimapPointPutsTheCameraThereWithinTheAllowedArea()
        {
            StartMatch(0f);

            EntityManager.AddComponentData(EntityManager.CreateEntity(), new CameraInstantMoveToPositionCommandData { position = new float3(20f, 0f, -30f) });
            RunFrames(1);
            Assert.Equal(new float3(20f, 0f, -30f), Rig);

            EntityManager.AddComponentData(EntityManager.CreateEntity(), new CameraInstantMoveToPositionCommandData { position = new float3(80f, 0f, -70f) });
            RunFrames(1);
            Assert.Equal(new float3(50f, 0f, -50f), Rig);
        }

        // 3.3: the saved view of a camera slot (the slot keys' CameraSavePosition/CameraLoadPosition actions) comes back
        // after the camera moved; an empty slot leaves the camera where it is.
        [Fact]
        public void ACameraSlotBringsTheSavedViewBack()
        {
            StartMatch(0f);
            EntityManager.AddComponentData(EntityManager.CreateEntity(), new CameraInstantMoveToPositionCommandData { position = new float3(10f, 0f, 10f) });
            RunFrames(1);
            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.CameraSavePosition, 1);
            RunFrames(1);
            EntityManager.AddComponentData(EntityManager.CreateEntity(), new CameraInstantMoveToPositionCommandData { position = new float3(-30f, 0f, 40f) });
            RunFrames(1);

            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.CameraLoadPosition, 2);
            RunFrames(60);
            Assert.Equal(new float3(-30f, 0f, 40f), Rig);

            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.CameraLoadPosition, 1);
            RunFrames(300);
            Assert.Equal(10f, Rig.x, 2);
            Assert.Equal(10f, Rig.z, 2);
        }

        // 3.3: the minimap's north button (CameraNorth) turns a rotated camera back to north over a few frames.
        [Fact]
        public void TheNorthButtonTurnsTheCameraBackToNorth()
        {
            StartMatch(95f);
            Assert.Equal(95f, Heading, 1);

            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.CameraNorth);
            RunFrames(3);
            Assert.InRange(Heading, 50f, 90f);
            RunFrames(20);
            Assert.Equal(0f, Heading, 1);
        }

        // 3.1 / 3.3: the mouse's wheel turned a notch up through the host (the catalogue's zoom hotkey, an axis scroll) zooms
        // the match's camera in by the game settings' zoom step, from 30 m to 25 m.
        [Fact]
        public void TheMouseWheelZoomsTheCameraIn()
        {
            base.StartMatch();
            var camera = Singleton<MainCameraRoot>().camera;
            Assert.Equal(-30f, EntityManager.GetComponentData<Translation>(camera).Value.z, 3);
            UnityStubs.PlayerHost.SetMouseWheel(1f);
            RunFrames(300);
            Assert.Equal(-25f, EntityManager.GetComponentData<Translation>(camera).Value.z, 1);
        }

        // 3.3: a zoom asked beyond the limits (the tutorial's CameraSetZoomCommandData) stops at the nearest limit.
        [Fact]
        public void ZoomStopsAtTheLimits()
        {
            StartMatch(0f);
            var camera = Singleton<MainCameraRoot>().camera;
            Assert.Equal(-20f, EntityManager.GetComponentData<Translation>(camera).Value.z, 3);

            EntityManager.AddComponentData(EntityManager.CreateEntity(), new CameraSetZoomCommandData { zoom = 100f });
            RunFrames(1);
            Assert.Equal(-40f, EntityManager.GetComponentData<Translation>(camera).Value.z, 3);

            EntityManager.AddComponentData(EntityManager.CreateEntity(), new CameraSetZoomCommandData { zoom = 2f });
            RunFrames(1);
            Assert.Equal(-10f, EntityManager.GetComponentData<Translation>(camera).Value.z, 3);
        }
    }
}
