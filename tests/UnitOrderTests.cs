using Components;
using Components.Commands;
using Components.Commands.SelectionCommands;
using Components.Commands.UnitCommands;
using Components.RawComponents;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace Tests
{
    public class UnitOrderTests : PlayTest
    {
        // A new game whose mission's initial army is one swordsman, near the town hall.
        private Entity StartWithASwordsman()
        {
            Fill<InitialArmySettingsDefinition>("Missions/Mission0/InitialArmyConfig", army => army.initialArmy = new[]
            {
                new InitialArmyData { spawnType = InitialArmySpawnType.Random, spawnCenterPosition = new float2(10f, 0f), spawnRadius = 1f, count = 1, prefab = 300 }
            });
            StartMatch();
            return EntityManager.CreateEntityQuery(typeof(UnitBase), typeof(Translation)).GetSingletonEntity();
        }

        // 3.11: a swordsman of the mission's initial army, selected with a click, walks to the ground point of a move
        // order (UnitMoveCommand with its ground position, as the HUD's right click makes it).
        [Fact]
        public void ASelectedUnitWalksToTheOrderedPoint()
        {
            var unit = StartWithASwordsman();
            Command<ObjectSelectCommand>(-1, unit);
            RunFrames(2);
            Assert.True(EntityManager.HasComponent<Selected>(unit));

            var target = new float2(20f, 8f);
            Command<UnitMoveCommand>(0);
            World.GetExistingSystem<CommandsOfInput>().Queue.Add(em =>
                em.AddComponentData(em.CreateEntityQuery(typeof(UnitMoveCommand)).GetSingletonEntity(), new CommandGroundPositionData { value = target }));
            RunFrames(600);
            var at = EntityManager.GetComponentData<Translation>(unit).Value;
            Assert.True(math.distance(at.xz, target) < 1.5f, $"unit at {at}");
        }
    }
}
