/*
 * Drives the game's audio through FMOD Studio using the FMODUnity runtime. Music uses a state
 * machine (none, menu, idle, battle) over three music emitters whose event references are picked
 * by the mission's sound biome, and a looping ambience emitter is steered by seven parameters. UI
 * sounds, notifications, unit voices and map events play as fire-and-forget 2D or 3D one-shots,
 * and looping 3D emitters are kept per ECS Entity. Init must run first because it registers the
 * instance that static methods use, and each mission is bracketed by InitAtWorld and ClearAtWorld.
 * Volumes go through VCAs and the master bus, with optional timed fades run as coroutines in
 * unscaled time and tracked in dictionaries so they can be cancelled or finished early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMOD.Studio;
using FMODUnity;
using Options;
using UI.MainMenuScripts;
using Unity.Entities;
using UnityEngine;
using Utility;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;
using EnumsStorage = Utility.EnumsStorage;

namespace Audio
{
    /// <summary>
    /// Init stores this component in the static _instance, and a later Init call on another
    /// component replaces it.
    /// </summary>
    public class AudioManager : MonoBehaviour
    {
        [SerializeField] private StudioEventEmitter _menuMusicEmitter;
        [SerializeField] private StudioEventEmitter _idleMusicEmitter;
        [SerializeField] private StudioEventEmitter _battleMusicEmitter;
        [SerializeField] private StudioEventEmitter _ambienceEmitter;
        [SerializeField] private StudioListener _listener;
        /// <summary>
        /// Seconds during which a repeated Done voice for the same event name is skipped in
        /// PlayUnit2dAudio. It is compared against Time.fixedUnscaledTime, so timeScale changes do
        /// not stretch it.
        /// </summary>
        [SerializeField] private float _doneUnitSoundDelay = 5.0f;

        /// <summary>
        /// Idle music references, one per sound biome, which UpdateMusicEvents copies into
        /// _idleMusicEmitter. There is no cave idle field, so the Cave biome uses
        /// defaultIdleEventReference.
        /// </summary>
        [SerializeField] public EventReference defaultIdleEventReference;
        [SerializeField] public EventReference seaIdleEventReference;
        [SerializeField] public EventReference tropicIdleEventReference;
        [SerializeField] public EventReference swampIdleEventReference;
        [SerializeField] public EventReference snowIdleEventReference;
        [SerializeField] public EventReference fallIdleEventReference;
        [SerializeField] public EventReference capitalIdleEventReference;

        /// <summary>
        /// Battle music references per sound biome, which UpdateMusicEvents copies into
        /// _battleMusicEmitter. Unlike idle, Cave has its own reference here.
        /// </summary>
        [SerializeField] public EventReference defaultBattleEventReference;
        [SerializeField] public EventReference seaBattleEventReference;
        [SerializeField] public EventReference tropicBattleEventReference;
        [SerializeField] public EventReference swampBattleEventReference;
        [SerializeField] public EventReference snowBattleEventReference;
        [SerializeField] public EventReference fallBattleEventReference;
        [SerializeField] public EventReference capitalBattleEventReference;
        [SerializeField] public EventReference caveBattleEventReference;

        /// <summary>
        /// The Undead biome's pair, chosen by both switches in UpdateMusicEvents.
        /// </summary>
        [SerializeField] public EventReference undeadIdleEventReference;
        [SerializeField] public EventReference undeadBattleEventReference;

        /// <summary>
        /// Swapped into the idle music emitter by PlayCredits.
        /// </summary>
        [SerializeField] public EventReference credits;

        /// <summary>
        /// Looping 3D emitters, at most one per entity. Set3dEventEmitter creates their
        /// GameObjects, and RemoveMapEventEmitter or ClearAtWorld destroys them.
        /// </summary>
        private Dictionary<Entity, StudioEventEmitter> _emittersByEntityMap =
            new Dictionary<Entity, StudioEventEmitter>();

        /// <summary>
        /// Last parameter written to each map emitter. It is written again when the emitter resumes
        /// from pause or when the same event is requested again. Only one name/value pair is kept
        /// per emitter, so setting a second parameter name replaces the first in this cache.
        /// </summary>
        private Dictionary<StudioEventEmitter, (string parameter, float value)> _parametersByEmitter =
            new Dictionary<StudioEventEmitter, (string parameter, float value)>();


        private List<StudioEventEmitter> _freeMapEmitters;
        /// <summary>
        /// Checked by the three music-playing methods, which return early when it is false.
        /// SetMusicState still records the requested state in that case.
        /// </summary>
        private bool _musicIsOn = true;
        /// <summary>
        /// False by default. While it is false, TryPlayNotification drops the six attack-related
        /// notification types. SetAttackNotifications changes it.
        /// </summary>
        private bool _hasAttackNotifications;

        // ReSharper disable once InconsistentNaming
        public bool _initedAtWorld;

        /// <summary>
        /// The last state accepted by SetMusicState, shared statically and reset to None by Init.
        /// Because SetMusicState ignores a request equal to this value, it decides whether a call
        /// does anything.
        /// </summary>
        public static MusicState CurrentMusicState { get; private set; }

        /// <summary>
        /// Crowd loop created per world by InitAtWorld, started, stopped and moved by
        /// PlayMassGroupAudio, then stopped and released by ClearAtWorld.
        /// </summary>
        private static EventInstance _crowdEvent;
        /// <summary>
        /// Tracks whether _crowdEvent was last started or stopped, so start and stop are sent only
        /// when crowd activity changes.
        /// </summary>
        private bool _crowdActive;

        /// <summary>
        /// Set by Init. Static methods that touch emitters, flags or coroutines reach them through
        /// this field, so calling them before Init throws a NullReferenceException.
        /// </summary>
        private static AudioManager _instance;

        /// <summary>
        /// Running fade-out coroutine per music emitter. PlayBattleMusic uses it to cancel a battle
        /// fade started by PlayIdleMusic.
        /// </summary>
        private Dictionary<StudioEventEmitter, IEnumerator> _emitterFadeCoroutines =
            new Dictionary<StudioEventEmitter, IEnumerator>();

        /// <summary>
        /// Running fade coroutine per VCA path. The target volume for the same key lives in
        /// _vcaFadeCoroutinesEndValues, and the two dictionaries are written together by
        /// StartFadeVolumeCoroutine.
        /// </summary>
        private Dictionary<string, IEnumerator> _vcaFadeCoroutines =
            new Dictionary<string, IEnumerator>();

        private Dictionary<string, float> _vcaFadeCoroutinesEndValues =
            new Dictionary<string, float>();

        /// <summary>
        /// Static state for the Done-voice throttle; Init resets both fields.
        /// </summary>
        private static float _previousDoneUnitTime;
        private static string _previousDoneUnitEventType;
        /// <summary>
        /// Holds the seven ambience parameter values; SetAmbientToData sends all of them to the
        /// ambience emitter at once.
        /// </summary>
        private AmbientSoundData _currentAmbientData;

        /// <summary>
        /// Registers this component for the static API and resets the throttle and music state.
        /// With CurrentMusicState back at None, the next Idle or Menu request always takes effect.
        /// </summary>
        public void Init()
        {
            _instance = this;
            _previousDoneUnitTime = 0f;
            _previousDoneUnitEventType = "";
            CurrentMusicState = MusicState.None;
        }

        /// <summary>
        /// Sets up world audio once per mission: it returns false if already done and true
        /// otherwise. The flag is set before the runtime check, so with FMOD not initialized the
        /// call still returns true, creates nothing, and later calls return false.
        /// </summary>
        public bool InitAtWorld()
        {
            if (_initedAtWorld) return false;
            _initedAtWorld = true;

            if (!RuntimeManager.IsInitializedCustom) return true;

            // Created here but not started; PlayMassGroupAudio starts it once a crowd reaches its
            // threshold.
            _crowdEvent = RuntimeManager.CreateInstance("event:/SFX/group_event");
            _crowdEvent.set3DAttributes(RuntimeUtils.To3DAttributes(Vector3.zero));
            // A new listener GameObject is created on each world setup and replaces the serialized
            // reference. SetListenerPosition moves it afterwards.
            _listener = new GameObject("FMODListener").AddComponent<StudioListener>();
            _ambienceEmitter.Play(true);

            // Selects the biome references before anything plays, so the idle music started below
            // belongs to the mission's biome.
            UpdateMusicEvents();

            // The swamp parameter is 1 for both the Swamp and Undead biomes and 0 otherwise. Each
            // of these setters sends all parameters immediately.
            SetAmbientSwamp(Systems.GameStateSystems.GameState.Settings.missionDifficultyConfiguration.mapGenerator
                .data.common.soundTemplate
                == EnumsStorage.SoundBiome.Swamp
                || Systems.GameStateSystems.GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.common
                    .soundTemplate
                == EnumsStorage.SoundBiome.Undead
                    ? 1
                    : 0);
            // The tropic parameter is 1 only for the Tropic biome.
            SetAmbientTropic(Systems.GameStateSystems.GameState.Settings.missionDifficultyConfiguration.mapGenerator
                .data.common.soundTemplate
                == EnumsStorage.SoundBiome.Tropic
                    ? 1
                    : 0);
            // The cave parameter is 1 only for the Cave biome; cave battle music is chosen
            // separately in UpdateMusicEvents.
            SetAmbientCave(Systems.GameStateSystems.GameState.Settings.missionDifficultyConfiguration.mapGenerator.data
                .common.soundTemplate
                == EnumsStorage.SoundBiome.Cave
                    ? 1
                    : 0);
            SetAmbientSnow(Systems.GameStateSystems.GameState.Settings.missionDifficultyConfiguration.mapGenerator.data
                .common.soundTemplate
                == EnumsStorage.SoundBiome.Snow
                    ? 1
                    : 0);
            // Sea is always reset to 0 here whatever the biome, and SetAmbientSea can raise it
            // later.
            SetAmbientSea(0);

            // Sends the full set again, including height and day_time, whose setters only store
            // values.
            SetAmbientToData();
            // ClearAtWorld leaves the state at None, so this call starts idle music on every world
            // setup.
            SetMusicState(MusicState.Idle);

            // For these open states, when the mission has a start cutscene, music and effect VCAs
            // are muted and the music state goes to None right after idle music began. The
            // interface, notification and cutscene VCAs are not touched.
            switch (Options.Options.Instance.currentMissionOpenState)
            {
                case MissionOpenState.Menu:
                case MissionOpenState.Restart:
                case MissionOpenState.Trigger:
                    if (Systems.GameStateSystems.GameState.Settings.missionDifficultyConfiguration.cutScenesConfig
                        .startScene.Exist)
                        SetPreCutsceneSoundState();
                    break;
            }

            return true;
        }

        /// <summary>
        /// Reverses InitAtWorld. The flag is cleared only after the runtime check, so without an
        /// initialized FMOD runtime the manager stays marked as set up.
        /// </summary>
        public void ClearAtWorld()
        {
            if (!_initedAtWorld) return;

            if (!RuntimeManager.IsInitializedCustom) return;

            // Stops the crowd loop with fade-out and releases it so FMOD can free it; the next
            // InitAtWorld creates a new one.
            _crowdEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            _crowdEvent.release();
            _initedAtWorld = false;

            // Each per-entity emitter is stopped and its GameObject destroyed before the map is
            // emptied.
            foreach (var mapEventEmitter in _emittersByEntityMap)
            {
                mapEventEmitter.Value.Stop();
                Destroy(mapEventEmitter.Value.gameObject);
            }

            _emittersByEntityMap.Clear();
            // Moves the listener to a fixed distant point facing forward.
            SetListenerPosition(new Vector3(999, 999, 999), Vector3.forward);
            _ambienceEmitter.Stop();

            // Stops all music and the ambience through StopMusic and records None, so the next
            // InitAtWorld's Idle request is not skipped as unchanged.
            SetMusicState(MusicState.None);
        }

        /// <summary>
        /// Calls one play method per state and records the state. A repeat of the current state
        /// returns early. A state whose play method returned early because of _musicIsOn is still
        /// recorded and is not retried by asking for the same state again.
        /// </summary>
        public void SetMusicState(MusicState state)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            if (CurrentMusicState == state) return;

            switch (state)
            {
                case MusicState.Idle:
                    PlayIdleMusic();
                    break;
                case MusicState.Battle:
                    PlayBattleMusic();
                    break;
                case MusicState.Menu:
                    PlayMenuMusic();
                    break;
                case MusicState.None:
                    StopMusic();
                    break;
            }

            CurrentMusicState = state;
        }

        /// <summary>
        /// Static entry that forwards to the registered instance.
        /// </summary>
        public static void SetMusicStateStatic(MusicState state)
        {
            _instance.SetMusicState(state);
        }

        /// <summary>
        /// Stops menu music at once, fades battle music out over the default second, resumes
        /// ambience, and refreshes the biome references before starting idle music.
        /// </summary>
        private void PlayIdleMusic()
        {
            if (!_musicIsOn) return;

            _menuMusicEmitter.Stop();
            // The fade is stored in _emitterFadeCoroutines so that switching back to battle can
            // cancel it.
            StopEmitterWithFade(_battleMusicEmitter);
            _ambienceEmitter.Play(false);

            UpdateMusicEvents();

            _idleMusicEmitter.Play(true);
        }

        private void PlayBattleMusic()
        {
            if (!_musicIsOn) return;

            _menuMusicEmitter.Stop();
            _idleMusicEmitter.Stop();
            _ambienceEmitter.Play(false);
            // Cancels a battle fade-out still running from PlayIdleMusic. Otherwise that coroutine
            // would keep lowering the battle music restarted below and end by setting its volume
            // to 0.
            if (_emitterFadeCoroutines.ContainsKey(_battleMusicEmitter))
            {
                StopCoroutine(_emitterFadeCoroutines[_battleMusicEmitter]);
                _emitterFadeCoroutines.Remove(_battleMusicEmitter);
            }

            UpdateMusicEvents();

            // Puts the instance back at full volume, since an interrupted or finished fade can
            // leave it lowered.
            _battleMusicEmitter.EventInstance.setVolume(1f);
            _battleMusicEmitter.Play(true);
        }

        /// <summary>
        /// Copies the battle and idle references matching the mission's sound biome into the two
        /// music emitters. It returns without changes when Settings is null, and an unlisted biome
        /// throws ArgumentOutOfRangeException. Example: Cave selects caveBattleEventReference for
        /// battle but defaultIdleEventReference for idle.
        /// </summary>
        private void UpdateMusicEvents()
        {
            if (Systems.GameStateSystems.GameState.Settings == null) return;

            var battleEmitter = _battleMusicEmitter;
            EventReference battleEventReference;

            switch (Systems.GameStateSystems.GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.common
                .soundTemplate)
            {
                case EnumsStorage.SoundBiome.Default:
                    battleEventReference = defaultBattleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Sea:
                    battleEventReference = seaBattleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Tropic:
                    battleEventReference = tropicBattleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Swamp:
                    battleEventReference = swampBattleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Snow:
                    battleEventReference = snowBattleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Fall:
                    battleEventReference = fallBattleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Capital:
                    battleEventReference = capitalBattleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Cave:
                    battleEventReference = caveBattleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Undead:
                    battleEventReference = undeadBattleEventReference;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            battleEmitter.EventReference = battleEventReference;

            // Read through _instance, which is this component after Init.
            var idleEmitter = _instance._idleMusicEmitter;
            EventReference eventReference;

            switch (Systems.GameStateSystems.GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.common
                .soundTemplate)
            {
                case EnumsStorage.SoundBiome.Default:
                    eventReference = defaultIdleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Sea:
                    eventReference = seaIdleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Tropic:
                    eventReference = tropicIdleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Swamp:
                    eventReference = swampIdleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Snow:
                    eventReference = snowIdleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Fall:
                    eventReference = fallIdleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Capital:
                    eventReference = capitalIdleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Cave:
                    eventReference = defaultIdleEventReference;
                    break;
                case EnumsStorage.SoundBiome.Undead:
                    eventReference = undeadIdleEventReference;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            idleEmitter.EventReference = eventReference;
        }

        /// <summary>
        /// Writes the battle emitter's Battle parameter as 1 or 0 without changing
        /// CurrentMusicState.
        /// </summary>
        public void SetBattleMusicState(bool fightStarted)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            _battleMusicEmitter.SetParameter("Battle", fightStarted ? 1 : 0);
        }

        /// <summary>
        /// Starts menu music and stops battle, idle and ambience at once, with no fades.
        /// </summary>
        private void PlayMenuMusic()
        {
            if (!_musicIsOn) return;

            _menuMusicEmitter.Play(false);
            _battleMusicEmitter.Stop();
            _idleMusicEmitter.Stop();
            _ambienceEmitter.Stop();
        }

        /// <summary>
        /// Stops ambience as well as the three music emitters. SetMusicState(None) and therefore
        /// ClearAtWorld end up here.
        /// </summary>
        public static void StopMusic()
        {
            _instance._menuMusicEmitter.Stop();
            _instance._battleMusicEmitter.Stop();
            _instance._idleMusicEmitter.Stop();
            _instance._ambienceEmitter.Stop();
        }

        /// <summary>
        /// Only stores the value. It reaches FMOD on the next SetAmbientToData call, for example
        /// from any biome setter below.
        /// </summary>
        public void SetAmbientHeight(float value)
        {
            _currentAmbientData.height = value;
        }

        /// <summary>
        /// Only stores the value, like SetAmbientHeight, and is sent with the next SetAmbientToData
        /// call.
        /// </summary>
        public void SetAmbientDayTime(float value)
        {
            _currentAmbientData.dayTime = value;
        }

        /// <summary>
        /// Each biome setter stores its value and then sends all seven parameters.
        /// </summary>
        public void SetAmbientSea(float value)
        {
            _currentAmbientData.sea = value;
            SetAmbientToData();
        }

        public void SetAmbientCave(float value)
        {
            _currentAmbientData.cave = value;
            SetAmbientToData();
        }

        public void SetAmbientSwamp(float value)
        {
            _currentAmbientData.swamp = value;
            SetAmbientToData();
        }

        public void SetAmbientTropic(float value)
        {
            _currentAmbientData.tropic = value;
            SetAmbientToData();
        }

        public void SetAmbientSnow(float value)
        {
            _currentAmbientData.snow = value;
            SetAmbientToData();
        }

        /// <summary>
        /// Writes every stored value under the parameter names the ambience event uses. It is
        /// static but reads _instance, so Init must have run.
        /// </summary>
        public static void SetAmbientToData()
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            _instance._ambienceEmitter.SetParameter("tropic", _instance._currentAmbientData.tropic);
            _instance._ambienceEmitter.SetParameter("swamp", _instance._currentAmbientData.swamp);
            _instance._ambienceEmitter.SetParameter("sea", _instance._currentAmbientData.sea);
            _instance._ambienceEmitter.SetParameter("cave", _instance._currentAmbientData.cave);
            _instance._ambienceEmitter.SetParameter("day_time", _instance._currentAmbientData.dayTime);
            _instance._ambienceEmitter.SetParameter("height", _instance._currentAmbientData.height);
            _instance._ambienceEmitter.SetParameter("snow", _instance._currentAmbientData.snow);
        }

        /// <summary>
        /// Plays a one-shot of the shared UI event, where the UIState parameter is set to the
        /// enum's byte value to pick the sound. Releasing right after start lets FMOD free the
        /// instance when it stops.
        /// </summary>
        public static void PlayUISound(UIAudioEvent uiAudioEvent)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            const string eventName = "event:/SFX/UI/UI";
            var instance = RuntimeManager.CreateInstance(eventName);

            instance.setParameterByName("UIState", (byte)uiAudioEvent);

            instance.start();
            instance.release();
        }

        public static void PlayEventSound(EventReference eventReference)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            // default gives the one-shot a zero position.
            RuntimeManager.PlayOneShot(eventReference, default);
        }

        /// <summary>
        /// Handle of the last started cutscene instance, kept so a new cutscene or
        /// StopCutSceneSound can reach it.
        /// </summary>
        private static EventInstance _cutsceneEvent;

        /// <summary>
        /// Replaces any running cutscene sound with a new instance, whose video_number parameter
        /// selects the track. A positive milisecondsTime jumps the timeline after start, so 2500
        /// resumes 2.5 s in; 0 or less plays from the beginning.
        /// </summary>
        public static void PlayCutSceneSound(int videoNumber, int milisecondsTime = 0)
        {
            if (!RuntimeManager.IsInitializedCustom) return;
            const string eventName = "event:/CutScenes/cutscene";

            // The previous instance is cut immediately, not faded, so two cutscene tracks do not
            // overlap.
            if (_cutsceneEvent.isValid())
            {
                _cutsceneEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                _cutsceneEvent.release();
            }

            _cutsceneEvent = RuntimeManager.CreateInstance(eventName);
            _cutsceneEvent.setParameterByName("video_number", videoNumber);
            _cutsceneEvent.start();
            if (milisecondsTime > 0) _cutsceneEvent.setTimelinePosition(milisecondsTime);
            // Releasing right after start lets FMOD free the instance once it finishes. The handle
            // is still used by StopCutSceneSound to stop it early.
            _cutsceneEvent.release();
        }

        /// <summary>
        /// Fades the current cutscene instance out and releases the handle.
        /// </summary>
        public static void StopCutSceneSound()
        {
            if (!RuntimeManager.IsInitializedCustom) return;
            
            _cutsceneEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            _cutsceneEvent.release();
        }

        /// <summary>
        /// Maps a map event type to an event path and an optional parameter, then plays it at
        /// position through the string overload. The caller's parameterValue is used for Stone,
        /// Open_gate and Close_gate. The three Destroy*ByDamage cases overwrite it with 0, 1 or 2
        /// on one shared event, and cases without a parameter name ignore it. An unlisted type
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static void Play3dOneShotEvent(MapOneShotEventType audioEvent, Vector3 position,
            float parameterValue = 0)
        {
            var eventName = "";
            var parameterName = "";

            // Without an initialized runtime the method returns before the switch, so an unlisted
            // type does not throw in that case.
            if (!RuntimeManager.IsInitializedCustom) return;

            switch (audioEvent)
            {
                case MapOneShotEventType.CatapultStone:
                    eventName = "event:/SFX/Unit_sfx/catapult_stone";
                    parameterName = "Stone";
                    break;

                case MapOneShotEventType.TrebuchetStone:
                    eventName = "event:/SFX/Unit_sfx/trebuchet_stone";
                    parameterName = "Stone";
                    break;

                case MapOneShotEventType.MeteoriteStone:
                    eventName = "event:/SFX/Magic/meteorite_fall";
                    break;

                case MapOneShotEventType.SummonOne:
                    eventName = "event:/SFX/Magic/summoned_unit_fall";
                    break;

                case MapOneShotEventType.GateOpen:
                    eventName = "event:/SFX/Buildings/gate_open";
                    parameterName = "Open_gate";
                    break;

                case MapOneShotEventType.GateClose:
                    eventName = "event:/SFX/Buildings/gate_close";
                    parameterName = "Close_gate";
                    break;
                case MapOneShotEventType.CrystalPickUp:
                    eventName = "event:/SFX/crystal_pickup";
                    break;

                case MapOneShotEventType.ResourcePickUp:
                    eventName = "event:/SFX/resource_pickup";
                    break;

                case MapOneShotEventType.DestroySmallByDamage:
                    eventName = "event:/SFX/UI/build_destroy_enemy";
                    parameterName = "Destroy_enemy";
                    parameterValue = 0;
                    break;

                case MapOneShotEventType.DestroyMediumByDamage:
                    eventName = "event:/SFX/UI/build_destroy_enemy";
                    parameterName = "Destroy_enemy";
                    parameterValue = 1;
                    break;

                case MapOneShotEventType.DestroyBigByDamage:
                    eventName = "event:/SFX/UI/build_destroy_enemy";
                    parameterName = "Destroy_enemy";
                    parameterValue = 2;
                    break;

                case MapOneShotEventType.BranderExplode:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_brander_explode";
                    break;

                case MapOneShotEventType.KamikazeExplode:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_kamikaze_explode";
                    break;

                case MapOneShotEventType.UndeadCatapultStone:
                    eventName = "event:/SFX/Unit_sfx/undead_catapult_stone";
                    break;

                case MapOneShotEventType.OilTrap:
                    eventName = "event:/SFX/Buildings/oil_trap";
                    break;

                case MapOneShotEventType.MineTrap:
                    eventName = "event:/SFX/Buildings/mine_trap";
                    break;

                case MapOneShotEventType.ArrowExplode:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_arrow_explode";
                    break;

                case MapOneShotEventType.ResurrectFromSkill:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_ressurect";
                    break;

                case MapOneShotEventType.SummonFromSkill:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_summoned_unit";
                    break;

                case MapOneShotEventType.CocoonExplode:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_boss_cocoon_end";
                    break;

                case MapOneShotEventType.CocoonEnter:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_boss_cocoon_start";
                    break;

                case MapOneShotEventType.SummonBoss:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_boss_summon";
                    break;

                case MapOneShotEventType.SummonLich:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_lich_summon";
                    break;

                case MapOneShotEventType.UndeadKamikazeExplode:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_undead_kamikaze_explode";
                    break;

                case MapOneShotEventType.UndeadChestExplode:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_undead_chest_explode";
                    break;

                // Shares its event path with UndeadKamikazeExplode.
                case MapOneShotEventType.NativesBomberExplode:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_undead_kamikaze_explode";
                    break;

                case MapOneShotEventType.NativesChestExplode:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_natives_chest_explode";
                    break;

                case MapOneShotEventType.BossMeteorite:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_boss_meteorite";
                    break;

                case MapOneShotEventType.HealSkill:
                    eventName = "event:/SFX/Unit_sfx/Skills/3d/skill_heal";
                    break;

                case MapOneShotEventType.AirshipUnload:
                    eventName = "event:/SFX/airship_unload";
                    break;

                // No parameter is set for this event, so the caller's parameterValue is ignored.
                case MapOneShotEventType.DestroyByPlayerDamage:
                    eventName = "event:/SFX/UI/build_destroy_by_player";

                    break;

                case MapOneShotEventType.PinataBorn:
                    eventName = "event:/SFX/Unit_sfx/pinata_born";
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(audioEvent), audioEvent, null);
            }

            Play3dOneShotEvent(position, eventName, parameterName, parameterValue);
        }

        /// <summary>
        /// Creates, positions and starts a one-shot at position, then releases it so FMOD frees it
        /// when it ends. If the runtime check or the per-frame gate fails, the sound is dropped,
        /// not queued. A null or empty parameterName skips the parameter.
        /// </summary>
        public static void Play3dOneShotEvent(Vector3 position, string eventName, string parameterName = null,
            float parameterValue = 0)
        {
            if (!RuntimeManager.IsInitializedCustom) return;
            if (!RuntimeManager.CanCreateEventAtThisFrame) return;
            var instance = RuntimeManager.CreateInstance(eventName);
            
            if (!string.IsNullOrEmpty(parameterName)) instance.setParameterByName(parameterName, parameterValue);
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            instance.start();
            instance.release();
        }

        /// <summary>
        /// Drops the six attack-related types, TownhallDestroy among them, unless
        /// SetAttackNotifications(true) was called; every other type is passed on to
        /// PlayNotification.
        /// </summary>
        public static void TryPlayNotification(NotificationAudioEventType type)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            if (!_instance._hasAttackNotifications &&
                (type == NotificationAudioEventType.CivilianBuildingUnderAttack ||
                 type == NotificationAudioEventType.CitizenUnderAttack ||
                 type == NotificationAudioEventType.UnitUnderAttack ||
                 type == NotificationAudioEventType.WallsBuildingUnderAttack ||
                 type == NotificationAudioEventType.FortificationsUnderAttack ||
                 type == NotificationAudioEventType.TownhallDestroy)) return;

            PlayNotification(type);
        }

        /// <summary>
        /// An empty event name means the type has no sound, as with the hunger deaths, or the
        /// runtime is not initialized, and then no instance is created.
        /// </summary>
        private static void PlayNotification(NotificationAudioEventType type)
        {
            SetNotificationEventArguments(type, out var eventName, out var parameterName, out var parameterValue);

            if (string.IsNullOrEmpty(eventName)) return;
            var instance = RuntimeManager.CreateInstance(eventName);

            if (!string.IsNullOrEmpty(parameterName)) instance.setParameterByName(parameterName, parameterValue);
            instance.start();
            instance.release();
        }

        /// <summary>
        /// Resolves a notification type to an event path and an optional parameter. The outputs
        /// start empty, so callers get an empty name when the runtime is not initialized. Several
        /// types share one event and differ only by value: sound_ui_buildings_attack uses
        /// city_attacked 0 for civilian buildings, 1 for walls, 2 for the townhall and 3 for
        /// fortifications.
        /// </summary>
        public static void SetNotificationEventArguments(NotificationAudioEventType type, out string eventName,
            out string parameterName, out int parameterValue)
        {
            eventName = "";
            parameterName = "";
            parameterValue = 0;

            if (!RuntimeManager.IsInitializedCustom) return;

            switch (type)
            {
                case NotificationAudioEventType.WaveStart:
                    eventName = "event:/Music/Jingles/new_wave";
                    break;
                case NotificationAudioEventType.Win:
                    eventName = "event:/Music/Jingles/win";
                    break;
                case NotificationAudioEventType.Lose:
                    eventName = "event:/Music/Jingles/lose";
                    break;
                case NotificationAudioEventType.Heal:
                    eventName = "event:/SFX/Magic/healing_spell";
                    break;
                case NotificationAudioEventType.Lightning:
                    eventName = "event:/SFX/Magic/lightning_spell";
                    break;
                case NotificationAudioEventType.Meteorite:
                    eventName = "event:/SFX/Magic/meteorite_spell";
                    break;
                case NotificationAudioEventType.MeteoriteRain:
                    eventName = "event:/SFX/Magic/meteorite_rain_spell";
                    break;
                case NotificationAudioEventType.Summon:
                    eventName = "event:/SFX/Magic/summon_spell";
                    break;

                case NotificationAudioEventType.Disease:
                    eventName = "event:/UI_voice/sound_ui_disease";
                    break;
                case NotificationAudioEventType.Homeless:
                    eventName = "event:/UI_voice/sound_ui_homeless";
                    break;
                case NotificationAudioEventType.Hungry:
                    eventName = "event:/UI_voice/sound_ui_hungry";
                    break;

                // The four wave-attack types share one event, and Wave_attack_way values 0 to 3
                // select the variant.
                case NotificationAudioEventType.WaveAttack:
                    eventName = "event:/UI_voice/sound_ui_wave_attack";
                    parameterName = "Wave_attack_way";
                    parameterValue = 0;
                    break;
                case NotificationAudioEventType.WaveAttackLast:
                    eventName = "event:/UI_voice/sound_ui_wave_attack";
                    parameterName = "Wave_attack_way";
                    parameterValue = 1;
                    break;
                case NotificationAudioEventType.WaveAttackAllSide:
                    eventName = "event:/UI_voice/sound_ui_wave_attack";
                    parameterName = "Wave_attack_way";
                    parameterValue = 2;
                    break;
                case NotificationAudioEventType.WaveAttackHuge:
                    eventName = "event:/UI_voice/sound_ui_wave_attack";
                    parameterName = "Wave_attack_way";
                    parameterValue = 3;
                    break;
                case NotificationAudioEventType.UnitUnderAttack:
                    eventName = "event:/UI_voice/sound_ui_unit_attack";
                    break;
                case NotificationAudioEventType.CitizenUnderAttack:
                    eventName = "event:/UI_voice/sound_ui_citizen_attack";
                    break;
                case NotificationAudioEventType.CivilianBuildingUnderAttack:
                    eventName = "event:/UI_voice/sound_ui_buildings_attack";
                    parameterName = "city_attacked";
                    parameterValue = 0;
                    break;
                case NotificationAudioEventType.WallsBuildingUnderAttack:
                    eventName = "event:/UI_voice/sound_ui_buildings_attack";
                    parameterName = "city_attacked";
                    parameterValue = 1;
                    break;
                case NotificationAudioEventType.FortificationsUnderAttack:
                    eventName = "event:/UI_voice/sound_ui_buildings_attack";
                    parameterName = "city_attacked";
                    parameterValue = 3;
                    break;
                case NotificationAudioEventType.TownhallDestroy:
                    eventName = "event:/UI_voice/sound_ui_buildings_attack";
                    parameterName = "city_attacked";
                    parameterValue = 2;
                    break;

                case NotificationAudioEventType.NewDay:
                    eventName = "event:/Music/Jingles/new_day";
                    break;
                case NotificationAudioEventType.NewDayUndead:
                    eventName = "event:/Music/Jingles/new_day_undead";
                    break;

                // The four research types share one event, selected by research values 0 to 3.
                case NotificationAudioEventType.ResearchComplete:
                    eventName = "event:/UI_voice/sound_ui_research";
                    parameterName = "research";
                    parameterValue = 0;
                    break;
                case NotificationAudioEventType.ResearchNewUnit:
                    eventName = "event:/UI_voice/sound_ui_research";
                    parameterName = "research";
                    parameterValue = 1;
                    break;
                case NotificationAudioEventType.ResearchNewBuilding:
                    eventName = "event:/UI_voice/sound_ui_research";
                    parameterName = "research";
                    parameterValue = 2;
                    break;
                case NotificationAudioEventType.ResearchNewTech:
                    eventName = "event:/UI_voice/sound_ui_research";
                    parameterName = "research";
                    parameterValue = 3;
                    break;

                // An empty name marks a type that plays nothing; PlayNotification checks for it.
                case NotificationAudioEventType.PeopleDieFromHunger:
                    eventName = "";
                    break;
                case NotificationAudioEventType.SoldiersDieFromHunger:
                    eventName = "";
                    break;

                // Any type not listed above throws instead of playing silence.
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// Plays a one-shot of the shared actions event, with ActionState set to the enum's byte
        /// value. Like the 3D one-shots it is skipped when the per-frame gate fails.
        /// </summary>
        public static void PlayActionSound(ActionAudioEventType audioEventType)
        {
            if (!RuntimeManager.IsInitializedCustom) return;
            if (!RuntimeManager.CanCreateEventAtThisFrame) return;

            const string eventName = "event:/SFX/UI/actions";
            var instance = RuntimeManager.CreateInstance(eventName);

            instance.setParameterByName("ActionState", (byte)audioEventType);

            instance.start();
            instance.release();
        }

        /// <summary>
        /// Plays the given event path as a 2D one-shot. Unlike the unit methods, it has no
        /// per-frame gate.
        /// </summary>
        public void PlayBuildingSelectionAudio(string eventName)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            var instance = RuntimeManager.CreateInstance(eventName);

            instance.start();
            instance.release();
        }

        /// <summary>
        /// Plays a 2D unit voice, with Unit_event_type set to the type's byte value. Done voices go
        /// through a throttle first.
        /// </summary>
        public void PlayUnit2dAudio(string eventName, EnumsStorage.Unit2dVoiceEventType type)
        {
            if (!RuntimeManager.IsInitializedCustom) return;
            if (!RuntimeManager.CanCreateEventAtThisFrame) return;

            // Only Done voices are throttled, keyed on the last event name. With a delay of 5,
            // Done for event A at t=10 plays; A again at t=13 is skipped because 10 + 5 > 13; at
            // t=15.5 it plays and becomes the new time. Done for a different event plays at once
            // and takes over the key, so alternating two events is never throttled.
            if (type == EnumsStorage.Unit2dVoiceEventType.Done)
            {
                if (_previousDoneUnitEventType == eventName &&
                                _previousDoneUnitTime + _doneUnitSoundDelay > Time.fixedUnscaledTime) return;

                _previousDoneUnitTime = Time.fixedUnscaledTime;
                _previousDoneUnitEventType = eventName;
            }
            var instance = RuntimeManager.CreateInstance(eventName);

            instance.setParameterByName("Unit_event_type", (byte)type);

            instance.start();
            instance.release();
        }

        public void PlayUnit3dAudio(string eventName, EnumsStorage.Unit3dVoiceEventType type, Vector3 position)
        {
            if (!RuntimeManager.IsInitializedCustom) return;
            if (!RuntimeManager.CanCreateEventAtThisFrame) return;

            var instance = RuntimeManager.CreateInstance(eventName);

            var eventValue = (byte)type;
            // Random.Range(0, 10) returns 0 to 9 and only 7, 8 or 9 pass > 6, so a Hit request
            // plays the Damaged variant about 3 times in 10.
            if (type == EnumsStorage.Unit3dVoiceEventType.Hit)
                if (Random.Range(0, 10) > 6)
                    eventValue = (byte)EnumsStorage.Unit3dVoiceEventType.Damaged;

            instance.setParameterByName("Unit_event_type", eventValue);
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            instance.start();
            instance.release();
        }

        /// <summary>
        /// Plays the horse movement one-shot at position, with no parameter, through
        /// Play3dOneShotEvent.
        /// </summary>
        public void PlayHorseMovingAudio(Vector3 position)
        {
            Play3dOneShotEvent(position, "event:/SFX/Unit_sfx/horse_moving");
        }

        /// <summary>
        /// Starts the crowd loop when crowdSize reaches crowdStartSize and fades it out when it
        /// drops below, acting only when _crowdActive changes. The position moves only when the
        /// size is strictly above the threshold: with crowdStartSize 10, a size of 10 starts the
        /// event without moving it, and 11 also moves it. It needs the _crowdEvent created by
        /// InitAtWorld.
        /// </summary>
        public void PlayMassGroupAudio(int crowdStartSize, int crowdSize, Vector3 position)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            var isActive = crowdSize >= crowdStartSize;

            if (_crowdActive != isActive)
            {
                _crowdActive = isActive;
                if (_crowdActive) _crowdEvent.start();
                else _crowdEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            }

            if (crowdSize > crowdStartSize)
                _crowdEvent.set3DAttributes(RuntimeUtils.To3DAttributes(position));
        }


        /// <summary>
        /// Binds a looping 3D emitter to an entity, reusing the entity's existing emitter if there
        /// is one. For the same event, only the cached parameter is written again and the method
        /// returns without restarting. For a different event, the old one is stopped, its cached
        /// parameter dropped, and the new event played with forceReloadEvent true.
        /// </summary>
        public void Set3dEventEmitter(Vector3 position, Entity sourceEntity, string eventName, bool limit = true)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            // New emitters get a GameObject named after the event path.
            var emitter = _emittersByEntityMap.ContainsKey(sourceEntity)
                ? _emittersByEntityMap[sourceEntity]
                : new GameObject(eventName + " Emitter").AddComponent<StudioEventEmitter>();

            emitter.transform.position = position;
            emitter.Preload = true;
            var forceReloadEvent = false;
            if (_emittersByEntityMap.ContainsKey(sourceEntity))
            {
                if (emitter.Event != eventName)
                {
                    emitter.Stop();
                    forceReloadEvent = true;
                    _parametersByEmitter.Remove(emitter);
                }
                else
                {
                    if (_parametersByEmitter.ContainsKey(emitter))
                        Set3dEventEmitterParameter(emitter, _parametersByEmitter[emitter]);
                    return;
                }
            }

            // The entity is registered before the empty-name check, so an empty eventName still
            // reserves an enabled emitter that plays nothing.
            _emittersByEntityMap[sourceEntity] = emitter;
            emitter.enabled = true;
            if (string.IsNullOrEmpty(eventName)) return;

            emitter.EventReference = RuntimeManager.PathToEventReference(eventName);
            emitter.AllowFadeout = true;
            emitter.Play(forceReloadEvent);
            // Follows the game's pause, so an emitter started while paused stays paused until
            // SetAll3dEmitterPause(false).
            if (Systems.GameStateSystems.GameState.CommonState.timeSpeed == EnumsStorage.TimeSpeed.Pause)
                emitter.EventInstance.setPaused(true);
        }

        /// <summary>
        /// Ignored for entities without an emitter. Otherwise the value is applied and cached for
        /// later reapplication.
        /// </summary>
        public void Set3dEventEmitterParameter(Entity sourceEntity, string parameter, float value)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            if (!_emittersByEntityMap.ContainsKey(sourceEntity)) return;
            var emitter = _emittersByEntityMap[sourceEntity];
            (string parameter, float value) parameters = (parameter, value);
            Set3dEventEmitterParameter(emitter, parameters);
        }

        /// <summary>
        /// Applies the parameter and replaces the emitter's cached pair.
        /// </summary>
        private void Set3dEventEmitterParameter(StudioEventEmitter emitter, (string parameter, float value) valueTuple)
        {
            emitter.SetParameter(valueTuple.parameter, valueTuple.value);
            _parametersByEmitter[emitter] = valueTuple;
        }

        /// <summary>
        /// Moves an entity's emitter GameObject; unknown entities are ignored.
        /// </summary>
        public void Set3dEventEmitterPosition(Entity sourceEntity, Vector3 position)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            if (!_emittersByEntityMap.ContainsKey(sourceEntity)) return;
            _emittersByEntityMap[sourceEntity].transform.position = position;
        }

        /// <summary>
        /// Pauses or resumes every per-entity emitter. Right after resuming, each emitter's cached
        /// parameter is written again.
        /// </summary>
        public void SetAll3dEmitterPause(bool value)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            foreach (var emitterValue in _emittersByEntityMap.Values)
                if (!value)
                {
                    emitterValue.EventInstance.setPaused(false);
                    if (_parametersByEmitter.ContainsKey(emitterValue))
                        Set3dEventEmitterParameter(emitterValue, _parametersByEmitter[emitterValue]);
                }
                else
                {
                    emitterValue.EventInstance.setPaused(true);
                }
        }

        /// <summary>
        /// Takes the entry out of the map first, then stops the emitter, drops its cached parameter
        /// and destroys its GameObject. Unknown entities are ignored.
        /// </summary>
        public void RemoveMapEventEmitter(Entity sourceEntity)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            if (!_emittersByEntityMap.ContainsKey(sourceEntity)) return;

            var emitter = _emittersByEntityMap[sourceEntity];
            _emittersByEntityMap.Remove(sourceEntity);
            emitter.Stop();
            if (_parametersByEmitter.ContainsKey(emitter))
                _parametersByEmitter.Remove(emitter);
            Destroy(emitter.gameObject);
        }

        /// <summary>
        /// Uses the listener created in InitAtWorld, or the serialized one before that.
        /// </summary>
        public void SetListenerPosition(Vector3 pos, Vector3 forward)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            _listener.transform.position = pos;
            // LookAt toward pos + forward turns the listener along forward; for example, forward
            // (0, 0, 1) faces +Z.
            _listener.transform.LookAt(pos + forward);
        }

        /// <summary>
        /// Sets the master bus volume directly with no fade; AppFocusHandler uses 0 to mute on
        /// focus loss.
        /// </summary>
        public static void SetCommonVolume(float value)
        {
            if (!RuntimeManager.IsInitializedCustom) return;
            RuntimeManager.GetBus("bus:/").setVolume(value);
        }

        /// <summary>
        /// A fadeTime of exactly zero stops the emitter at once. Any other value starts a coroutine
        /// that lowers the instance volume to 0 over fadeTime seconds and is stored per emitter.
        /// </summary>
        public static void StopEmitterWithFade(StudioEventEmitter emitter, float fadeTime = 1f)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            if (fadeTime == 0f)
            {
                emitter.Stop();
                return;
            }

            IEnumerator coroutine = FadeEmitterCoroutine(emitter, 0f, fadeTime);
            _instance._emitterFadeCoroutines[emitter] = coroutine;
            _instance.StartCoroutine(coroutine);
        }

        /// <summary>
        /// Mutes the music VCA and the three effect VCAs at once and moves the music state to None.
        /// Interface, notification and cutscene volumes are left as they are.
        /// </summary>
        public static void SetPreCutsceneSoundState()
        {
            SetMusicVolume(0, 0);
            SetMusicStateStatic(MusicState.None);
            SetAllEffectsVolume(0, 0);
        }

        /// <summary>
        /// A zero fadeTime sets the VCA at once. Otherwise a coroutine fades toward value, and its
        /// bookkeeping replaces that of any earlier fade on the same VCA.
        /// </summary>
        public static void SetVcaVolume(string vca, float value, float fadeTime = 0f)
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            if (fadeTime == 0f)
            {
                RuntimeManager.GetVCA(vca).setVolume(value);
                return;
            }

            StartFadeVolumeCoroutine(vca, value, fadeTime);
        }

        public static void SetMusicVolume(float value, float fadeTime = 0f)
        {
            SetVcaVolume("vca:/Music", value, fadeTime);
        }

        public static void SetNotificationsVolume(float value, float fadeTime = 0f)
        {
            SetVcaVolume("vca:/Notifications", value, fadeTime);
        }

        /// <summary>
        /// Enables or disables the attack-related notifications filtered in TryPlayNotification.
        /// </summary>
        public static void SetAttackNotifications(bool value)
        {
            _instance._hasAttackNotifications = value;
        }

        public static void SetSfxVolume(float value, float fadeTime = 0)
        {
            SetVcaVolume("vca:/SFX", value, fadeTime);
        }

        public static void SetAmbienceVolume(float value, float fadeTime = 0f)
        {
            SetVcaVolume("vca:/Ambience", value, fadeTime);
        }

        public static void SetUnitResponseVolume(float value, float fadeTime = 0f)
        {
            SetVcaVolume("vca:/UnitsResponse", value, fadeTime);
        }

        public static void SetInterfaceVolume(float value, float fadeTime = 0f)
        {
            SetVcaVolume("vca:/Interface", value, fadeTime);
        }

        public static void SetCutscenesVolume(float value, float fadeTime = 0f)
        {
            SetVcaVolume("vca:/Cutscenes", value, fadeTime);
        }

        /// <summary>
        /// Covers the SFX, Ambience and UnitsResponse VCAs; music, interface, notifications and
        /// cutscenes are separate.
        /// </summary>
        public static void SetAllEffectsVolume(float value, float fadeTime = 0f)
        {
            SetSfxVolume(value, fadeTime);
            SetAmbienceVolume(value, fadeTime);
            SetUnitResponseVolume(value, fadeTime);
        }

        /// <summary>
        /// Fades six VCAs over one second to the saved levels. When DefaultSettings is null, each
        /// one fades to 0. The master bus level is not set here.
        /// </summary>
        public static void SetVolumeToGameStateSettings()
        {
            SetMusicVolume(Systems.GameStateSystems.GameState.DefaultSettings?.сommonConfiguration
                .currentMainSettings.data.musicVolumeLevel ?? 0, 1f);
            SetSfxVolume(Systems.GameStateSystems.GameState.DefaultSettings?.сommonConfiguration.currentMainSettings
                .data.effectVolumeLevel ?? 0, 1f);
            SetInterfaceVolume(Systems.GameStateSystems.GameState.DefaultSettings?.сommonConfiguration
                .currentMainSettings.data.interfaceVolumeLevel ?? 0, 1f);
            SetUnitResponseVolume(Systems.GameStateSystems.GameState.DefaultSettings?.сommonConfiguration
                .currentMainSettings.data.unitResponseVolumeLevel ?? 0, 1f);
            SetAmbienceVolume(Systems.GameStateSystems.GameState.DefaultSettings?.сommonConfiguration
                .currentMainSettings.data.ambienceVolumeLevel ?? 0, 1f);
            SetCutscenesVolume(Systems.GameStateSystems.GameState.DefaultSettings?.сommonConfiguration
                .currentMainSettings.data.cutscenesVolumeLevel ?? 0, 1f);
        }

        /// <summary>
        /// Releases every instance of the win and lose jingles.
        /// </summary>
        public static void ClearWorldSounds()
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            RuntimeManager.GetEventDescription("event:/Music/Jingles/win").releaseAllInstances();
            RuntimeManager.GetEventDescription("event:/Music/Jingles/lose").releaseAllInstances();
        }

        /// <summary>
        /// StopAllCoroutines stops every coroutine on this component, emitter fades included, and
        /// all fade bookkeeping is cleared. Volumes stay wherever the fades left them.
        /// </summary>
        public void ClearFadeProcesses()
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            StopAllCoroutines();
            _emitterFadeCoroutines.Clear();
            _vcaFadeCoroutines.Clear();
            _vcaFadeCoroutinesEndValues.Clear();
        }

        /// <summary>
        /// Stops only the VCA fades and clears their bookkeeping, leaving emitter fades running.
        /// VCAs keep their current values.
        /// </summary>
        public void ClearVcaFadeProcesses()
        {
            if (!RuntimeManager.IsInitializedCustom) return;

            foreach (var value in _vcaFadeCoroutines.Values)
                StopCoroutine(value);

            _vcaFadeCoroutines.Clear();
            _vcaFadeCoroutinesEndValues.Clear();
        }

        /// <summary>
        /// Stores the coroutine and its target volume under the VCA path before starting it, so
        /// EndFadeVolumeCoroutine can finish the fade early.
        /// </summary>
        private static void StartFadeVolumeCoroutine(string vcaName, float endValue, float duration)
        {
            IEnumerator coroutine = FadeVolumeCoroutine(vcaName, endValue, duration);
            _instance._vcaFadeCoroutines[vcaName] = coroutine;
            _instance._vcaFadeCoroutinesEndValues[vcaName] = endValue;

            _instance.StartCoroutine(coroutine);
        }

        /// <summary>
        /// Jumps a VCA to its recorded target and drops both bookkeeping entries. It does nothing
        /// unless both dictionaries hold the VCA.
        /// </summary>
        private static void EndFadeVolumeCoroutine(string vcaName)
        {
            if (!_instance._vcaFadeCoroutines.ContainsKey(vcaName) ||
                !_instance._vcaFadeCoroutinesEndValues.ContainsKey(vcaName)) return;

            var vca = RuntimeManager.GetVCA(vcaName);
            vca.getVolume(out var cVolume);
            vca.setVolume(_instance._vcaFadeCoroutinesEndValues[vcaName]);
            vca.getVolume(out cVolume);
            _instance._vcaFadeCoroutines.Remove(vcaName);
            _instance._vcaFadeCoroutinesEndValues.Remove(vcaName);
        }

        /// <summary>
        /// Fades a VCA toward endValue over duration seconds of unscaled time, then sets the exact
        /// end value.
        /// </summary>
        private static IEnumerator FadeVolumeCoroutine(string vcaName, float endValue, float duration)
        {
            var vca = RuntimeManager.GetVCA(vcaName);
            vca.getVolume(out var cVolume);
            // step is per second and fixed from the starting volume. Fading from 0.8 to 0.2 over 2
            // s gives 0.3, so a 0.016 s frame lowers the volume by about 0.005. A rising fade
            // gives a negative step.
            var step = (cVolume - endValue) / duration;
            while (duration > 0)
            {
                // Yields first, so the first change happens on the next frame. Unscaled time keeps
                // the fade running while timeScale is 0.
                yield return null;
                duration -= Time.unscaledDeltaTime;
                // The current volume is read each frame, so the fade carries on from any value set
                // in the meantime, clamped to 0 to 1.
                vca.getVolume(out cVolume);
                vca.setVolume(Mathf.Clamp(cVolume - step * Time.unscaledDeltaTime, 0, 1));
            }

            // Removes its own bookkeeping if still present, so focus handling no longer treats the
            // fade as pending.
            if (_instance != null && _instance._vcaFadeCoroutines.ContainsKey(vcaName))
            {
                _instance._vcaFadeCoroutines.Remove(vcaName);
                _instance._vcaFadeCoroutinesEndValues.Remove(vcaName);
            }

            // The final exact set clears any error left by the per-frame steps.
            vca.setVolume(endValue);
            vca.getVolume(out cVolume);
        }

        /// <summary>
        /// Same stepping as FadeVolumeCoroutine but on the emitter's event instance volume. It
        /// leaves _emitterFadeCoroutines unchanged; PlayBattleMusic removes its entry when it
        /// cancels the fade.
        /// </summary>
        private static IEnumerator FadeEmitterCoroutine(StudioEventEmitter emitter, float endValue, float duration)
        {
            emitter.EventInstance.getVolume(out var cVolume);
            var step = (cVolume - endValue) / duration;
            while (duration > 0)
            {
                yield return null;
                duration -= Time.unscaledDeltaTime;
                emitter.EventInstance.getVolume(out cVolume);
                emitter.EventInstance.setVolume(Mathf.Clamp(cVolume - step * Time.unscaledDeltaTime, 0, 1));
            }

            emitter.EventInstance.setVolume(endValue);
            emitter.EventInstance.getVolume(out cVolume);
        }

        /// <summary>
        /// Focus changes and application pause both go through AppFocusHandler.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            AppFocusHandler(hasFocus);
        }

        /// <summary>
        /// A pause counts as losing focus and a resume as regaining it.
        /// </summary>
        private void OnApplicationPause(bool pauseStatus)
        {
            AppFocusHandler(!pauseStatus);
        }

        /// <summary>
        /// Mutes the master bus on focus loss and restores sound when focus returns. Nothing
        /// happens before Options is initialized.
        /// </summary>
        private void AppFocusHandler(bool focused)
        {
            if (!Options.Options.Inited) return;
            // When the unfocused-sound setting is on, losing focus changes nothing and audio keeps
            // playing.
            if (Systems.GameStateSystems.GameState.DefaultSettings.сommonConfiguration.currentMainSettings.data
                .soundUnfocus && !focused) return;

            if (focused && Options.Options.Instance != null)
            {
                // When focus returns in the middle of a fade, every pending fade is completed at
                // once instead of reapplying the settings, and the master bus muted on focus loss
                // goes back to its setting. Keys are copied to an array because
                // EndFadeVolumeCoroutine removes entries while the loop runs.
                if (_vcaFadeCoroutines.Count == 0) Options.Options.Instance.SoundAdjustToCurrentSettings();
                else
                {
                    foreach (var vcaName in _vcaFadeCoroutines.Keys.ToArray()) EndFadeVolumeCoroutine(vcaName);
                    SetCommonVolume(Systems.GameStateSystems.GameState.DefaultSettings.сommonConfiguration.currentMainSettings.data.commonVolumeLevel);
                }
            }
            else
            {
                // Losing focus mutes the master bus; the VCA levels are left as they are.
                SetCommonVolume(0);
            }

            // While a cutscene plays, music and effect VCAs are forced back to 0 on either path,
            // since restoring settings on focus would otherwise raise them.
            if (CutScene.InPlay)
            {
                SetMusicVolume(0f, 0f);
                SetAllEffectsVolume(0f, 0f);
            }
        }

        /// <summary>
        /// Swaps the credits reference into the idle emitter, fades the music VCA to the saved
        /// level over one second and starts playback. It bypasses SetMusicState, so
        /// CurrentMusicState is unchanged, and a later UpdateMusicEvents call puts the biome idle
        /// reference back.
        /// </summary>
        public static void PlayCredits()
        {
            _instance._idleMusicEmitter.EventReference = _instance.credits;
            SetMusicVolume(Systems.GameStateSystems.GameState.DefaultSettings?.сommonConfiguration
                .currentMainSettings.data.musicVolumeLevel ?? 0, 1f);
            _instance._idleMusicEmitter.Play(true);
        }
    }
}
