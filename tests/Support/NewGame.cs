// Test support: a new game started from the main menu through the program's own path (player/Program.NewGameStep).
using System.Diagnostics;
using Components.SingletonComponents;
using Unity.Entities;
using UnityEngine;

namespace Tests
{
    public static class NewGame
    {
        // Opens the start's scenes and runs frames, clicking the menu's new game and answering the loading screen,
        // until the match runs (GameRunningSingleton) and its world is uncovered, after the mission's start cutscene, or
        // the time is up (the map is generated on a thread).
        public static bool Start(World world, int seconds = 120)
        {
            Program.OpenFirstScene();
            EntityQuery running = world.EntityManager.CreateEntityQuery(typeof(GameRunningSingleton));
            var clock = Stopwatch.StartNew();
            bool clicked = false;
            while ((running.IsEmpty || Object.FindObjectOfType<Components.RawComponents.AutoHider>() != null) && clock.Elapsed.TotalSeconds < seconds)
            {
                clicked = Program.NewGameStep(clicked);
                Program.RunFrame(world);
            }
            UnityStubs.PlayerHost.SetKey(KeyCode.Return, false);
            return !running.IsEmpty;
        }
    }
}
