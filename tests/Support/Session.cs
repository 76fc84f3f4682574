// Test support for the session systems (clock, research, market, disasters, waves, fight): a match as the loader
// leaves it in the world - the boot data, the current settings of the small mission, the session clock and the
// running game - without the map and its environment.
using Components.SingletonComponents;
using Tests.Support;

namespace Tests.Support
{
    public abstract class SessionTest : MatchTest
    {
        protected void StartSession(ScriptableObjectDefinitions.CommonConfigurationDefinition common = null)
        {
            common ??= MatchSettings.Common();
            BootData(common);
            var em = EntityManager;
            var settings = new CurrentSettingsSingleton
            {
                globalSettings = common.globalSettings,
                missionConfiguration = common.endlessMissions[0],
                isNewGame = true
            };
            em.SetComponentData(em.CreateEntity(typeof(CurrentSettingsSingleton)), settings);
            Systems.GameStateSystems.GameState.Settings = settings;
            em.CreateEntity(typeof(CurrentSessionTimeSingleton));
            em.CreateEntity(typeof(GameRunningSingleton));
            RunFrames(2);
        }
    }
}
