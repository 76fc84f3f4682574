// Test support for play against mission 0's wave: a match from the menu at the HUD's third speed, and the wave's
// enemy that has come to a building and stands there attacking it.
using System;
using System.Linq;
using Components;
using Components.RawComponents;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Utility;
using Utility.EnumsStorage;
using Xunit;

namespace Tests.Support
{
    public abstract class WaveAtTheTownTest : ArmyTest
    {
        // A new game from the menu at the third speed (the HUD's time button).
        protected void StartFast()
        {
            StartMatch();
            Hud.Click("_thirdSpeed");
            RunFrames(2);
        }

        // A double click of the left button on a ground point: the units of the clicked one's type on the screen selected.
        protected void DoubleClick(float2 ground)
        {
            var camera = EntityManager.GetComponentObject<UnityEngine.Camera>(Singleton<MainCameraRoot>().camera);
            UnityStubs.PlayerHost.SetMousePosition(new float3(ground.x, 0f, ground.y).ConvertWorldToScreenCoordinates(WorldToScreen.Create(camera)));
            RunFrames(2);
            for (int i = 0; i < 2; i++)
            {
                UnityStubs.PlayerHost.SetMouseButton(0, true);
                RunFrames(2);
                UnityStubs.PlayerHost.SetMouseButton(0, false);
                RunFrames(2);
            }
            RunFrames(20);
        }

        protected void RunUntil(Func<bool> done, int frames, string what)
        {
            for (int i = 0; i < frames; i++)
            {
                if (done())
                    return;
                RunFrames();
            }
            Assert.True(false, $"waited for {what}\n{Logged}");
        }

        // An enemy of the wave that has stood still for a quarter of a second, by the town's buildings.
        protected Entity EnemyAtRest()
        {
            var enemies = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<WaveHolderReference>(), ComponentType.Exclude<Dead>());
            Entity enemy = Entity.Null;
            RunUntil(() =>
            {
                var wave = enemies.ToEntityArray(Allocator.Temp).ToArray().Where(e => EntityManager.Exists(e) && math.length(Position(e).xz) < 40f).ToArray();
                var before = wave.Select(Position).ToArray();
                RunFrames(15);
                enemy = wave.Where((e, i) => EntityManager.Exists(e) && !EntityManager.HasComponent<Dead>(e) && math.distance(Position(e), before[i]) < 0.05f)
                    .FirstOrDefault();
                return enemy != Entity.Null;
            }, 400, "an enemy of the wave at the town");
            return enemy;
        }
    }
}
