using Components;
using Components.Commands;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class CameraTests : PlayTest
    {
        // 3.3: a minimap click (CameraInstantMoveToPositionCommandData) puts the camera over the point at once, within
        // the allowed movement area.
        [Fact]
        public void TheCameraJumpsToAMinimapPointWithinTheAllowedArea()
        {
            StartPlay();
            var data = Settings.globalSettings.data;
            data.cameraAllowedMovementAreaSize = 100f;
            data.zoomLimit = new float2(10f, 40f);
            data.initialZoom = 20f;
            RunFrames(2);
            var rig = CameraRig;

            EntityManager.AddComponentData(EntityManager.CreateEntity(), new CameraInstantMoveToPositionCommandData { position = new float3(20f, 0f, -30f) });
            RunFrames(1);
            Assert.Equal(new float3(20f, 0f, -30f), EntityManager.GetComponentData<Translation>(rig).Value);

            EntityManager.AddComponentData(EntityManager.CreateEntity(), new CameraInstantMoveToPositionCommandData { position = new float3(80f, 0f, -70f) });
            RunFrames(1);
            Assert.Equal(new float3(50f, 0f, -50f), EntityManager.GetComponentData<Translation>(rig).Value);

        }
    }
}
