using System.Diagnostics;
using System.IO;
using System.Linq;
using Audio;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Door407.Integrations.Runtime;
using Systems;
using TwitchSDK.Interop;
using UI;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    // 4.x: the outside services a match talks to, each through its stand-in.
    public class IntegrationTests : RunningMatchTest
    {
        // The store is not ready unless a test says so, so the game's check stays in force: the achievements system
        // keeps waiting (it stays enabled) and makes no achievements data.
        [Fact]
        public void WithTheStoreNotReadyNoAchievementIsTracked()
        {
            StartMatch();
            RunFrames(10);

            Assert.True(System<SteamIntegrationSystem>().Enabled);
            Assert.False(Has<AchievementsDataSingleton>());
        }

        // Twitch connects only when the player (here a test) connects it; a match without a connection switches
        // the Twitch system off for the mission at its start: no poll is set up and nothing is spawned.
        [Fact]
        public void WithoutATwitchConnectionTheMatchSwitchesTwitchOff()
        {
            TwitchAPI.Disconnect();
            StartMatch();

            Assert.False(System<TwitchIntegrationSystem>().Enabled);
            Assert.False(Has<TwitchPollSingleton>());
        }

        // With a stream connected, the mission's Twitch config sets up its polls, and a raid from another channel
        // comes as the wave's enemies do: as many enemies as the raid has viewers, the first named for the raider, whose
        // minimap indicator the UI shows each second while it lives, with no exception.
        [Fact]
        public void AConnectedStreamsRaidComesAsEnemiesLedByTheRaider()
        {
            TwitchAPI.Connect("streamer");
            try
            {
                StartMatch();
                Play();
                var enemies = EntityManager.CreateEntityQuery(typeof(Enemy), typeof(Unit));
                var count = enemies.CalculateEntityCount();
                Assert.True(System<TwitchIntegrationSystem>().Enabled);
                Assert.True(Has<TwitchPollSingleton>());

                Assert.True(TwitchAPI.EventsService.FeedRaidEvent(new ChannelRaidEvent { FromBroadcasterName = "raider", Viewers = 5 }));
                RunFrames(5);

                Assert.Equal(count + 5, enemies.CalculateEntityCount());
                var raider = EntityManager.CreateEntityQuery(typeof(TwitchUserNameComponent)).GetSingletonEntity();
                Assert.Equal("raider", EntityManager.GetComponentData<TwitchUserNameComponent>(raider).value.ToString());
                Assert.True(EntityManager.HasComponent<Enemy>(raider));
                RunFrames(180);
                Assert.False(EntityManager.HasComponent<Dead>(raider));
                Assert.DoesNotContain("Exception", Logged);
            }
            finally
            {
                TwitchAPI.Disconnect();
            }
        }

        // The match's music follows the waves: at the start the idle music plays; when the mission's wave comes,
        // AudioBridge switches to battle music: the battle emitter holds a started FMOD instance, at full volume, of the
        // scene's battle event for the mission's sound biome, and the idle emitter's instance is stopped.
        [Fact]
        public void TheMissionsWaveSwitchesTheMusicToBattle()
        {
            StartMatch();
            var audio = EntityManager.GetComponentObject<AudioManager>(
                EntityManager.CreateEntityQuery(typeof(AudioDataSingleton)).GetSingletonEntity());
            FMODUnity.StudioEventEmitter Emitter(string name) =>
                audio.GetComponentsInChildren<FMODUnity.StudioEventEmitter>().Single(e => e.gameObject.name == name);
            Assert.Equal(MusicState.Idle, AudioManager.CurrentMusicState);

            Play();
            RunUntil(() => AudioManager.CurrentMusicState == MusicState.Battle, 240, "the battle music");

            Assert.Equal(audio.defaultBattleEventReference.Path, Emitter("_battleMusicEmitter").Event);
            Assert.StartsWith("event:/", Emitter("_battleMusicEmitter").Event);
            var battle = Emitter("_battleMusicEmitter").EventInstance;
            Assert.True(battle.isValid(), "no battle music instance\n" + Logged);
            battle.getVolume(out var volume);
            Assert.Equal(1f, volume);
            Assert.False(Emitter("_idleMusicEmitter").EventInstance.isValid());
        }

        // The strings come from the catalogue's tables for the selected locale: the mission's title and the UI's
        // prefix name the autosave a new game makes at the mission's start, written in the profile's folder.
        [Fact]
        public void TheMissionStartAutosaveIsNamedFromTheStringTables()
        {
            StartMatch();
            var title = Settings.missionDifficultyConfiguration.missionEvents.missionTittle.GetMissionsString();
            var name = LocalizationStrings.GetUIString("autosave_prefix_mission_begin", title);

            Assert.Equal("UI_en", LocalizationStrings.currentTables["UI"].name);
            Assert.DoesNotContain("Key not found", name);
            Assert.Contains(title, name);
            RunUntil(() => File.Exists(Profiles.CurrentProfilePath + name + SaveLoadSystem.ProfileHeaderFileExtension), 60, "the autosave");
        }
    }

    // With the store ready, an achievement is earned by play: the hospital built by the town hall cures the
    // citizen mission 0's fever falls on, and the store has the cured citizen's achievement unlocked.
    public class StoreAchievementTests : PlayTest
    {
        [Fact]
        public void ACitizenCuredInTheHospitalUnlocksItsAchievement()
        {
            StoreAPI.SetReady(true);
            try
            {
                StartMatch();
                OrderBuilding(2601, new float2(14f, 14f));
                Hud.Click("_thirdSpeed");
                var clock = Stopwatch.StartNew();
                while (!StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_CITIZEN_CURED") && clock.Elapsed.TotalSeconds < 150)
                    RunFrames(10);

                Assert.True(StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_CITIZEN_CURED"), "no citizen cured\n" + Logged);
                Assert.Equal(1, Count(typeof(AchievementsDataSingleton)));
                Assert.DoesNotContain("Exception", Logged);
            }
            finally
            {
                StoreAPI.SetReady(false);
            }
        }
    }
}
