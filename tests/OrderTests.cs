using System.Linq;
using Components;
using Components.RawComponents;
using Tests.Support;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using UnityStubs;
using Xunit;

namespace Tests
{
    // 3.2 and 3.11: the player's orders to the mission's garrison given with the mouse's drags.
    public class OrderTests : ArmyTest
    {
        // A drag of a mouse button (0 left, 1 right) over the ground, from one point to another in steps, held a moment
        // at the end before it is let go.
        private void Drag(float2 from, float2 to, int button)
        {
            var camera = EntityManager.GetComponentObject<Camera>(Singleton<MainCameraRoot>().camera);
            Vector2 Screen(float2 ground) => (Vector2)new float3(ground.x, 0f, ground.y).ConvertWorldToScreenCoordinates(WorldToScreen.Create(camera));
            PlayerHost.SetMousePosition(Screen(from));
            RunFrames(2);
            PlayerHost.SetMouseButton(button, true);
            for (int i = 1; i <= 10; i++)
            {
                RunFrames(2);
                PlayerHost.SetMousePosition(Screen(from + (to - from) * (i / 10f)));
            }
            RunFrames(20);
            PlayerHost.SetMouseButton(button, false);
            RunFrames(5);
        }

        // A left drag over the garrison selects its three swordsmen; a drag over empty ground clears the selection.
        [Fact]
        public void AFrameSelectsWhatItHolds()
        {
            StartMatch();
            RunFrames(60);
            var garrison = Garrison();
            var where = garrison.Select(unit => Position(unit).xz).ToArray();
            var min = where.Aggregate((a, b) => math.min(a, b)) - 3f;
            var max = where.Aggregate((a, b) => math.max(a, b)) + 3f;
            Drag(min, max, 0);
            Assert.True(garrison.All(unit => EntityManager.HasComponent<Selected>(unit)), Logged);

            Drag(max + 6f, max + 12f, 0);
            Assert.Equal(0, Count(typeof(Selected)));
        }
    }
}
