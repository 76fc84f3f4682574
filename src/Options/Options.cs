/*
 * Holds the game's video, sound and language settings as a single MonoBehaviour instance, loads
 * them from a JSON file in the persistent data folder and pushes them into the engine. Awake
 * collects the display and resolution lists, and Init must then be given the configuration
 * definition so the saved file can be read. A file is used only if its version matches; otherwise
 * the defaults are rebuilt from the current hardware. Video changes run as a chain of callbacks:
 * move the window to a display, set the resolution, apply quality, refresh resolutions, and then
 * notify the registered change handlers. It also records completed missions in the current
 * profile.
 */
using RenderFeature.Silhouette;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering.Universal;

using Utility;
using Newtonsoft.Json;
namespace Options
{
    public class Options : MonoBehaviour
    {
        /// <summary>
        /// Taken from the default settings in Init. LoadSavedSettings accepts a saved file only if
        /// its text, with whitespace removed, contains "version":&lt;this value&gt;, that is, the
        /// key followed by this number and a comma.
        /// </summary>
        [HideInInspector] public int version;
        private ScriptableObjectDefinitions.CommonConfigurationDefinition _configDefinition;
        
        /// <summary>
        /// Set in Awake. The static Rates helper reads availableRates through it, so it must exist
        /// before any resolution or rate lookup.
        /// </summary>
        public static Options Instance;
        private Audio.AudioManager _audioManager;
        public UI.MainMenuScripts.MenuOpenState currentMenuOpenState;
        public UI.MainMenuScripts.MissionOpenState currentMissionOpenState;
        
        /// <summary>
        /// SetAntialiasing handles Disabled and MSAA the same way, turning camera post-process
        /// antialiasing off. MSAA takes effect only through msaaSampleCount in ApplyToAsset.
        /// </summary>
        public enum AntialiasingMode
        {
            Disabled,
            FXAA,
            MSAA,
            SMAA,
        }
        
        /// <summary>
        /// Snapshot of the URP asset fields the settings menu can change, plus the SSAO level and
        /// antialiasing choice. GetLevel maps a snapshot back to a matching preset quality level,
        /// or reports that none matches.
        /// </summary>
        [Serializable]
        public struct QualitySettingsData
        {
            public int shadows;
            public int msaaSampleCount;
            public float renderScale;
            public bool fsr;
            public float sharpness;
            public int SSAO;
            public AntialiasingMode antialiasingMode;
            
            /// <summary>
            /// Compares all seven fields. renderScale and sharpness use exact float equality, so
            /// values that differ only by rounding count as different.
            /// </summary>
            public static bool operator ==(QualitySettingsData a, QualitySettingsData b )
            {
                return a.msaaSampleCount == b.msaaSampleCount && 
                       a.shadows == b.shadows && 
                       a.renderScale == b.renderScale && 
                       a.fsr == b.fsr && 
                       a.SSAO == b.SSAO && 
                       a.antialiasingMode == b.antialiasingMode && 
                       a.sharpness == b.sharpness;
            }
            
            public static bool operator !=(QualitySettingsData a, QualitySettingsData b)
            {
                return !(a == b);
            }

            /// <summary>
            /// Builds the preset values for a quality level. It assumes that level uses a URP
            /// asset, since the cast throws otherwise. Shadows come from searching for a level with
            /// the same shadow configuration, and SSAO and antialiasing come from the fixed
            /// per-level tables below.
            /// </summary>
            public static QualitySettingsData FromLevelIndex(int level)
            {
                UniversalRenderPipelineAsset urp = (UniversalRenderPipelineAsset)QualitySettings.GetRenderPipelineAssetAt(level);
                return new QualitySettingsData()
                {
                    msaaSampleCount = urp.msaaSampleCount,
                    renderScale = urp.renderScale,
                    fsr = urp.upscalingFilter == UpscalingFilterSelection.FSR,
                    sharpness = urp.fsrSharpness,
                    shadows = GetShadowLevelFromAsset(urp),
                    SSAO = GetDefaultSSAOForQualityLevel(level),
                    antialiasingMode =  GetDefaultAntialiasingModeForQualityLevel(level),
                };
            }

            /// <summary>
            /// The SSAO level is always one above the quality index. For example, level 0 gives 1
            /// and level 2 gives 3.
            /// </summary>
            public static int GetDefaultSSAOForQualityLevel(int level)
            {
                return level + 1;
            }

            /// <summary>
            /// Level 1 gives FXAA and levels 2 and 3 give MSAA. Level 0 and any level above 3 give
            /// Disabled.
            /// </summary>
            public static AntialiasingMode GetDefaultAntialiasingModeForQualityLevel(int level)
            {
                AntialiasingMode mode = AntialiasingMode.Disabled;
                switch (level)
                {
                    case 1:
                        mode = AntialiasingMode.FXAA;
                        break;
                    case 2:
                    case 3:
                        mode = AntialiasingMode.MSAA;
                        break;
                }
                return mode;
            }
            
            /// <summary>
            /// Reads the active pipeline asset. SSAO and antialiasingMode are not set here, so they
            /// keep their default values of 0 and Disabled.
            /// </summary>
            public static QualitySettingsData FromCurrentQualitySettings()
            {
                return new QualitySettingsData
                {
                    msaaSampleCount = UniversalRenderPipeline.asset.msaaSampleCount,
                    renderScale = UniversalRenderPipeline.asset.renderScale,
                    fsr = UniversalRenderPipeline.asset.upscalingFilter == UpscalingFilterSelection.FSR,
                    sharpness = UniversalRenderPipeline.asset.fsrSharpness,
                    shadows = GetShadowLevelFromAsset(UniversalRenderPipeline.asset),
                };
            }
            
            /// <summary>
            /// Returns the first quality level whose asset matches this asset on all five shadow
            /// fields, or 0 if none match. The last level is skipped because ChangeVideoSettings
            /// uses it as the slot for custom combinations, not as a preset.
            /// </summary>
            public static int GetShadowLevelFromAsset(UniversalRenderPipelineAsset asset)
            {
                for (int i = 0; i < QualitySettings.names.Length - 1; i++)
                {
                    UniversalRenderPipelineAsset iAsset = (UniversalRenderPipelineAsset)QualitySettings.GetRenderPipelineAssetAt(i);
                    if(asset.shadowDistance == iAsset.shadowDistance && 
                       asset.shadowCascadeCount == iAsset.shadowCascadeCount &&
                       asset.shadowDepthBias == iAsset.shadowDepthBias &&
                       asset.shadowNormalBias == iAsset.shadowNormalBias &&
                       asset.supportsMainLightShadows == iAsset.supportsMainLightShadows )
                    {
                        return i;
                    }
                }
                return 0;
            }
            
            /// <summary>
            /// Returns the first preset level, again excluding the last one, whose asset and table
            /// defaults match every field of this snapshot. It returns -1 when nothing matches. For
            /// example, if renderScale was changed to a value no preset uses, the result is -1, and
            /// ChangeVideoSettings then builds a custom asset instead of switching presets.
            /// </summary>
            public int GetLevel()
            {
                for (int i = 0; i < QualitySettings.names.Length - 1; i++)
                {
                    UniversalRenderPipelineAsset asset = (UniversalRenderPipelineAsset)QualitySettings.GetRenderPipelineAssetAt(i);
                    if (msaaSampleCount == asset.msaaSampleCount &&
                        renderScale == asset.renderScale &&
                        fsr == (asset.upscalingFilter == UpscalingFilterSelection.FSR) &&
                        sharpness == asset.fsrSharpness &&
                        shadows == GetShadowLevelFromAsset(asset) && 
                        antialiasingMode == GetDefaultAntialiasingModeForQualityLevel(i) &&
                        SSAO == GetDefaultSSAOForQualityLevel(i) )
                    {
                        return i;
                    }
                }
                return -1;
            }
            
            /// <summary>
            /// Writes the upscaling and MSAA fields into a pipeline asset. The MSAA sample count is
            /// used only in MSAA mode; every other mode writes 1, which means no multisampling.
            /// With fsr off, the filter goes back to Auto and the sharpness override is cleared.
            /// Shadows are not written here, because ChangeVideoSettings picks them by choosing
            /// which level's asset it clones.
            /// </summary>
            public void ApplyToAsset(UniversalRenderPipelineAsset asset)
            {
                asset.msaaSampleCount = antialiasingMode == AntialiasingMode.MSAA ? msaaSampleCount : 1;
                asset.renderScale = renderScale;
                asset.upscalingFilter = fsr ? UpscalingFilterSelection.FSR : UpscalingFilterSelection.Auto;
                asset.fsrOverrideSharpness = fsr;
                asset.fsrSharpness = sharpness;
            }
            
            public override string ToString()
            {
                return $"| shadows: {shadows} | antiAliasing: {msaaSampleCount}" +
                       $" | renderScale: {renderScale} | fsr: {fsr} | sharpnes: {sharpness}";
            }
        }
        
        /// <summary>
        /// Full set of display and quality choices saved in the settings file. The read-only
        /// properties forward to qualityData, so callers can read the quality fields without
        /// reaching into the nested struct.
        /// </summary>
        [Serializable]
        public struct VideoSettings : IEquatable<VideoSettings>
        {
            public int displayIndex;
            public FullScreenMode fullScreenMode;
            public int width;
            public int height;
            public int rate;
            public int vSyncCount;
            public bool hdr;
            public int fog;
            public int fpsLimit;
            public QualitySettingsData qualityData;
            public int msaaSampleCount => qualityData.msaaSampleCount;
            public float renderScale => qualityData.renderScale;
            public bool fsr => qualityData.fsr;
            public float sharpness => qualityData.sharpness;
            public int shadows => qualityData.shadows;
            public int SSAO => qualityData.SSAO;
            public AntialiasingMode antialiasingMode => qualityData.antialiasingMode;

            /// <summary>
            /// Includes fpsLimit, and compares qualityData through its field-by-field == operator.
            /// </summary>
            public bool Equals(VideoSettings other)
            {
                return displayIndex == other.displayIndex &&
                       fullScreenMode == other.fullScreenMode &&
                       width == other.width &&
                       height == other.height &&
                       rate == other.rate &&
                       vSyncCount == other.vSyncCount &&
                       hdr == other.hdr &&
                       fog == other.fog &&
                       qualityData == other.qualityData && fpsLimit == other.fpsLimit;
            }

            public override bool Equals(object obj)
            {
                return obj is VideoSettings other && Equals(other);
            }
            
            /// <summary>
            /// Hashes the same ten values that Equals compares, with fullScreenMode hashed as its
            /// integer value.
            /// </summary>
            public override int GetHashCode()
            {
                HashCode hashCode = new HashCode();
                hashCode.Add(displayIndex);
                hashCode.Add((int)fullScreenMode);
                hashCode.Add(width);
                hashCode.Add(height);
                hashCode.Add(rate);
                hashCode.Add(vSyncCount);
                hashCode.Add(qualityData);
                hashCode.Add(hdr);
                hashCode.Add(fog);
                hashCode.Add(fpsLimit);
                return hashCode.ToHashCode();
            }

            public override string ToString()
            {
                return $"| displayIndex: {displayIndex} | fullScreenMode: {fullScreenMode} | width: {width} | height: {height}" +
                       $" | rate: {rate} | SSAO: {SSAO} | antialiasingMode: {antialiasingMode} | msaaSampleCount: {msaaSampleCount}" +
                       $" | hdr: {hdr} | fog: {fog} | vSyncCount:{vSyncCount} | fog: {fpsLimit} {qualityData}";
            }
        }

        /// <summary>
        /// Candidate refresh rates. Rates filters this list against what the monitor reports for a
        /// given size.
        /// </summary>
        public List<int> availableRates = new();

        /// <summary>
        /// Distinct (width, height) pairs from Screen.resolutions, kept in order of first
        /// appearance so that several refresh-rate variants of one size collapse to a single entry.
        /// </summary>
        public static List<(int width, int height)> Resolutions { get; private set; }
        /// <summary>
        /// Keeps each rate from availableRates that is within 2 Hz of some rate the monitor reports
        /// for exactly this size. For example, with available rates 60 and 144 and reported rates
        /// 59 and 143 at 1920x1080, both are kept because each differs by 1. The returned values
        /// come from availableRates, not from the monitor.
        /// </summary>
        public static List<int> Rates(int width, int height)
        {
            return Instance.availableRates.Where(a => 
                Screen.resolutions.Where(r => r.width == width && r.height == height).Select(r => r.refreshRate).Any(r => Mathf.Abs(a - r) < 2)).ToList();
        }
        
        /// <summary>
        /// Filled by RefreshDisplays. It always holds at least one entry, because a synthetic
        /// display is added when the platform reports none.
        /// </summary>
        public static List<DisplayInfo> Displays = new();
        
        public static int CurrentDisplayIndex { get; private set; }
        /// <summary>
        /// Returns -1 when the current window size is not one of the listed resolutions, for
        /// example a size the user dragged a window to.
        /// </summary>
        public static int CurrentResolutionIndex => Resolutions.IndexOf((Screen.width, Screen.height));
        public static int IndexOfResolution(int width, int height) => Resolutions.IndexOf((width, height));
        /// <summary>
        /// Returns the position of the rate within Rates(width, height), using the same 2 Hz
        /// tolerance, or -1 if no listed rate is close enough.
        /// </summary>
        public static int IndexOfRate(int width, int height, int rate)
        {
            var rates = Rates(width, height);
            for(int i = 0; i < rates.Count; i++)
            {
                if (Mathf.Abs(rate - rates[i]) < 2) return i;
            }

            return -1;
        }
        
        public static bool MultipleMonitors => Display.displays.Length > 1;
        
        private ScriptableObjectDefinitions.MainSettingsDefinition defaultSettings => _configDefinition.mainSettings;
        private ScriptableObjectDefinitions.MainSettingsDefinition currentSettings => _configDefinition.currentMainSettings;
        
        /// <summary>
        /// The event and the list are kept together so that ClearChangeHandlers can unsubscribe
        /// exactly the actions added through AddChangeHandler. An action added twice is stored
        /// twice and is removed twice.
        /// </summary>
        private event Action _changeHandler;
        private List<Action> _changeHandlers = new List<Action>();

        /// <summary>
        /// False until Init has finished loading settings, and reset when this object is destroyed.
        /// SoundAdjustToCurrentSettings does nothing while it is false.
        /// </summary>
        public static bool Inited { get; private set; } = false;

        #region MonoBehavior_methods

        /// <summary>
        /// Only gathers display and resolution information and seeds the pending resolution.
        /// Settings are not loaded here, because that needs the configuration passed to Init.
        /// </summary>
        public void Awake()
        {
            Instance = this;
            Inited = false;
            RefreshDisplays();
            RefreshResolutions();
            _targetResolution = Screen.currentResolution;

            Cursor.lockState = CursorLockMode.Confined;
        }

        private void OnDestroy()
        {
            Inited = false;
        }

        #endregion
        
        #region initialization

        /// <summary>
        /// Must be called after Awake. It needs the default ECS world to contain exactly one
        /// AudioManager entity, since GetSingletonEntity throws otherwise. version is set before
        /// LoadSavedSettings because the saved-file check compares against it.
        /// </summary>
        public void Init(ScriptableObjectDefinitions.CommonConfigurationDefinition definition)
        {
            _configDefinition = definition;
            DontDestroyOnLoad(gameObject);
            version = defaultSettings.data.version;

            var em = World.DefaultGameObjectInjectionWorld.EntityManager;
            var query = Utility.ManualQueryCache.GetOrCacheQuery(em, ComponentType.ReadWrite<Audio.AudioManager>());
            _audioManager = em.GetComponentObject<Audio.AudioManager>(query.GetSingletonEntity());

            LoadSavedSettings();
            Inited = true;
        }

        #endregion

        #region handlers

        public void AddChangeHandler(Action action)
        {
            _changeHandlers.Add(action);
            _changeHandler += action;
        }

        /// <summary>
        /// Removes only the handlers registered through AddChangeHandler, then empties the record
        /// of them.
        /// </summary>
        public void ClearChangeHandlers()
        {
            foreach (var action in _changeHandlers)
            {
                _changeHandler -= action;
            }
            _changeHandlers.Clear();
        }
        
        #endregion

        #region settings_setters

        /// <summary>
        /// If serialization fails, the method returns without writing, so any existing file on disk
        /// stays unchanged.
        /// </summary>
        public void SaveCurrentSettingsToJson()
        {
            if (!Utility.JSONSafe.SerializeObject(currentSettings, out string save)) return;
            File.WriteAllText(Application.persistentDataPath + "/CurrentSettings.json", save);
        }
        
        /// <summary>
        /// The temporary object is first filled with a JSON copy of the defaults, so fields missing
        /// from the saved file keep their default values after the file is read over it. A missing
        /// file, a version mismatch or a failed parse all lead to SettingsToDefault. On success,
        /// the change handlers are fired only after the language tables finish updating.
        /// </summary>
        public void LoadSavedSettings()
        {
            if (File.Exists(Application.persistentDataPath + "/CurrentSettings.json"))
            {
                var tempMainSettings = ScriptableObject.CreateInstance<ScriptableObjectDefinitions.MainSettingsDefinition>();
                var cache = JsonUtility.ToJson(defaultSettings);
                JsonUtility.FromJsonOverwrite(cache, tempMainSettings);
                var content = File.ReadAllText(Application.persistentDataPath + "/CurrentSettings.json");
                
                // Whitespace is stripped so that formatting does not matter. The trailing comma
                // prevents a prefix match: with version 3, "version":31, does not pass, because 1
                // follows the 3 instead of a comma.
                if (Regex.Replace(content,"\\s+","")
                        .Contains($"\"version\":{version}," ) &&
                    Utility.JSONSafe.DeserializeScriptableObject(content, tempMainSettings))
                {
                    _configDefinition.currentMainSettings = tempMainSettings;
                    VideoAdjustToCurrentSettings();
                    SoundAdjustToCurrentSettings();
                    LanguageAdjustToCurrentSettings(() => _changeHandler?.Invoke());
                }
                else SettingsToDefault();
            }
            else
                SettingsToDefault();
        }
        
        /// <summary>
        /// Changes the default settings object itself, filling in the main display's size and
        /// current refresh rate, then copies it into the current settings through a JSON round
        /// trip. The fullscreen mode stays Windowed if it was Windowed, and any other mode becomes
        /// FullScreenWindow. Quality uses the second-to-last level, because the last level is the
        /// custom slot.
        /// </summary>
        public void SettingsToDefault()
        {
            defaultSettings.data.videoSettings.width = Display.main.systemWidth;
            defaultSettings.data.videoSettings.height = Display.main.systemHeight;
            defaultSettings.data.videoSettings.rate = Screen.currentResolution.refreshRate;
            defaultSettings.data.videoSettings.fullScreenMode =
                defaultSettings.data.videoSettings.fullScreenMode == FullScreenMode.Windowed
                    ? FullScreenMode.Windowed
                    : FullScreenMode.FullScreenWindow;
            Screen.fullScreenMode = defaultSettings.data.videoSettings.fullScreenMode;
            defaultSettings.data.videoSettings.displayIndex = 0;
            defaultSettings.data.videoSettings.qualityData =
                QualitySettingsData.FromLevelIndex(QualitySettings.names.Length - 2);
            SystemLocaleSelector systemLocaleSelector = new SystemLocaleSelector();
            // IndexOf returns -1 when the startup locale is not among the available locales, and
            // the check below maps that to the first locale.
            defaultSettings.data.languageIndex = LocalizationSettings.AvailableLocales.Locales.IndexOf(
                systemLocaleSelector.GetStartupLocale(LocalizationSettings.AvailableLocales));
            if (defaultSettings.data.languageIndex < 0)
            {
                defaultSettings.data.languageIndex = 0;
            }
            // HDR is forced on only when the chosen preset has antialiasing. Otherwise the
            // default's own hdr value stays as it is.
            if (defaultSettings.data.videoSettings.qualityData.antialiasingMode != AntialiasingMode.Disabled)
            {
                defaultSettings.data.videoSettings.hdr = true;
            }

            // After the settings are saved and applied, the handlers are invoked at once. The
            // video callback chain invokes them again once the resolution change completes.
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(defaultSettings), currentSettings); 
            SaveCurrentSettingsToJson();
            VideoAdjustToCurrentSettings();
            SoundAdjustToCurrentSettings();
            LanguageAdjustToCurrentSettings();
            _changeHandler?.Invoke();
        }
        

        #endregion

        #region video_manage
        
        /// <summary>
        /// Acts only when size, refresh rate or mode differs from the screen; otherwise it calls
        /// the callback at once. A rate not found in Rates is sent as 0, which leaves the choice to
        /// the engine. The size and mode are also written to PlayerPrefs under the Screenmanager
        /// keys and saved before the resolution request. The callback runs from the wait coroutine.
        /// </summary>
        private void SetResolutionWithCallback(int width, int height, int refreshRate, FullScreenMode mode, Action callback)
        {
            if (width != Screen.width || height != Screen.height ||
                refreshRate != Screen.currentResolution.refreshRate ||
                Screen.fullScreenMode != mode)
            {
                _targetResolution.width = width;
                _targetResolution.height = height;
                _targetResolution.refreshRate = Rates(width, height).Contains(refreshRate) ? refreshRate : 0;
                _targetFullScreenMode = mode;
                PlayerPrefs.SetInt("Screenmanager Resolution Width", width);
                PlayerPrefs.SetInt("Screenmanager Resolution Height", height);
                PlayerPrefs.SetInt("Screenmanager Is Fullscreen mode", (int)mode);
                PlayerPrefs.Save();
                Screen.SetResolution(width, height, mode, _targetResolution.refreshRate);
                StartCoroutine(WaitForSettingResolutionCoroutine(callback));
            }
            else
            {
                callback?.Invoke();
            }
        }

        private void RefreshResolutions()
        {
            Resolutions = Screen.resolutions.GroupBy(x => (x.width, x.height))
                .Select(y => y.First()).Select(a => (a.width, a.height)).ToList();
        }
        
        /// <summary>
        /// When the platform reports no displays, a single entry matching the current resolution is
        /// added. Its refresh-rate denominator is set to 1 so the ratio is 0/1 rather than 0/0. The
        /// current index is the last entry equal to the main window's display info, or 0 if none
        /// match.
        /// </summary>
        private void RefreshDisplays()
        {
            Screen.GetDisplayLayout(Displays);
            if (Displays.Count == 0)
            {
                var res = Screen.currentResolution;
                var newDisplay = new DisplayInfo { name = "Fake display" };
                newDisplay.width = res.width;
                newDisplay.height = res.height;
                newDisplay.workArea = new RectInt(0, 0, res.width, res.height);
                newDisplay.refreshRate.denominator = 1;
                    
                Displays.Add(newDisplay);
            }
            var info = Screen.mainWindowDisplayInfo;
            CurrentDisplayIndex = 0;
            for(int i = 0; i < Displays.Count; ++i)
            {
                if(Displays[i].Equals(info)) CurrentDisplayIndex = i;
            }

        }

        private void ChangeDisplay(int index, Action callback)
        {
            StartCoroutine(MoveToDisplay(index, callback));
        }

        /// <summary>
        /// Skips the move and calls the callback at once when the index is already current. The
        /// index must be valid for Displays; VideoAdjustToCurrentSettings resets out-of-range
        /// indexes to 0. Outside exclusive fullscreen the window is placed at the centre of the
        /// target display, and in exclusive fullscreen at its origin.
        /// </summary>
        IEnumerator MoveToDisplay(int index, Action callback)
        {
            if (CurrentDisplayIndex == index)
            {
                callback?.Invoke();
                yield break;
            }
            
            var display = Displays[index];
            var center = new Vector2Int(0, 0);
            if (Screen.fullScreenMode != FullScreenMode.ExclusiveFullScreen)
            {
                center.x += display.width/2;
                center.y += display.height/2;
            }

            var op = Screen.MoveMainWindowTo(ref display, center);
            yield return op;
            
            callback?.Invoke();
        }
        
        /// <summary>
        /// Pending target shared between SetResolutionWithCallback and the wait coroutine. The
        /// coroutine may lower the refresh rate to 0 while retrying.
        /// </summary>
        private FullScreenMode _targetFullScreenMode;
        private Resolution _targetResolution;
        /// <summary>
        /// Checks once per frame until the screen size and mode match the target. If the monitor
        /// reports a refresh rate of 0, the request is resent with rate 0. The counter reaches 31
        /// after 30 yielded frames, and the loop then stops; the callback runs either way, even if
        /// the target was never reached.
        /// </summary>
        IEnumerator WaitForSettingResolutionCoroutine(Action callback)
        {
            int counter = 0;
            while (_targetResolution.width != Screen.width ||
                   _targetResolution.height != Screen.height ||
                   Screen.fullScreenMode != _targetFullScreenMode)
            {
                if (Screen.currentResolution.refreshRate == 0)
                {
                    _targetResolution.refreshRate = 0;
                    Screen.SetResolution(_targetResolution.width, _targetResolution.height, _targetFullScreenMode, 0);
                }

                if (++counter > 30) break;
                yield return null;
            }
            callback?.Invoke();
        }

        /// <summary>
        /// If the settings match a preset and HDR is off, the method switches to that preset level,
        /// applies SSAO, antialiasing, fog rate and frame limit, and returns. If they match no
        /// preset, or HDR is on, it switches to the last level and sets a fresh copy of the asset
        /// from the shadows level as the active pipeline, with the quality fields and HDR applied.
        /// For example, preset 2 values with hdr on still take the custom path.
        /// </summary>
        public void ChangeVideoSettings(VideoSettings videoSettings)
        {
            int index = videoSettings.qualityData.GetLevel(); 
            if (QualitySettings.GetQualityLevel() != index && index >= 0 && !videoSettings.hdr)
            {
                QualitySettings.SetQualityLevel(index, true);
            }
            
            // Marks these render features dirty on every call, whichever quality path is taken
            // below.
            Utility.RenderFeatureUtilities.SetDirty<FogOfWarRenderFeature>();
            Utility.RenderFeatureUtilities.SetDirty<GrayScaleOverlayFeature>();
            Utility.RenderFeatureUtilities.SetDirty<SilhouetteRenderFeature>();

            if (QualitySettings.vSyncCount != videoSettings.vSyncCount)
            {
                QualitySettings.vSyncCount = videoSettings.vSyncCount;
            }
            
            SetSSAO(videoSettings);
            SetAntialiasing(videoSettings);
            SetFogOfWarUpdateRate(videoSettings);
            SetFpsLimit(videoSettings);
            
            if (index >= 0 && !videoSettings.hdr) return;
            QualitySettings.SetQualityLevel(QualitySettings.names.Length - 1);
            var urpAsset = (UniversalRenderPipelineAsset)Instantiate(QualitySettings.GetRenderPipelineAssetAt(videoSettings.shadows));
            videoSettings.qualityData.ApplyToAsset(urpAsset);
            if (urpAsset.supportsHDR != videoSettings.hdr)
            {
                urpAsset.supportsHDR = videoSettings.hdr;
            }
            
            QualitySettings.renderPipeline = urpAsset;
        }
        
        /// <summary>
        /// Does nothing if the SSAO renderer feature cannot be found.
        /// </summary>
        private void SetSSAO(VideoSettings videoSettings)
        {
            if(Utility.RenderFeatureUtilities.TryGetRenderFeature<ScreenSpaceAmbientOcclusion>(out var ssaoFeature))
            {
                ssaoFeature.SetQualityLevel(videoSettings.SSAO);
            }
        }

        /// <summary>
        /// The fog value indexes Constants.FogUpdateRates directly, so it must be a valid index
        /// into that array.
        /// </summary>
        private void SetFogOfWarUpdateRate(VideoSettings videoSettings)
        {
            Systems.FogOfWarCalculationSystem.FogUpdateRate = Utility.Constants.FogUpdateRates[videoSettings.fog];
        }
        
        /// <summary>
        /// 0 caps the frame rate at 60, 1 caps it at the saved refresh rate, and 2 sets -1, which
        /// removes the cap. Any other value leaves the current target unchanged.
        /// VideoAdjustToCurrentSettings sets vSync to 0 unless fpsLimit is 2.
        /// </summary>
        private void SetFpsLimit(VideoSettings videoSettings)
        {
            switch (videoSettings.fpsLimit)
            {
                case 0:
                {
                    Application.targetFrameRate = 60;
                    break;
                }
                case 1:
                {
                    Application.targetFrameRate = videoSettings.rate;
                    break;
                }
                case 2:
                {
                    Application.targetFrameRate = -1;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns early when no MainCameraRoot entity exists yet, so the camera setting is applied
        /// only once a scene camera is registered. MSAA is driven by the asset's sample count, so
        /// here it turns camera post-process antialiasing off, just like Disabled.
        /// </summary>
        private void SetAntialiasing(VideoSettings videoSettings)
        {
            var em = World.DefaultGameObjectInjectionWorld.EntityManager;
            EntityQuery query = Utility.ManualQueryCache.GetOrCacheQuery(em, 
                ComponentType.ReadWrite<Components.MainCameraRoot>());
            if (query.IsEmptyIgnoreFilter)
            {
                return;
            }
            var rootCameraData = em.GetComponentObject<UniversalAdditionalCameraData>(query.GetSingleton<Components.MainCameraRoot>().camera);
            switch (videoSettings.qualityData.antialiasingMode)
            {
                case AntialiasingMode.Disabled:
                case AntialiasingMode.MSAA:
                    rootCameraData.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.None;
                    break;
                case AntialiasingMode.FXAA:
                    rootCameraData.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.FastApproximateAntialiasing;
                    break;
            }
        }

        #endregion

        #region input_manage

        /// <summary>
        /// Changes only the in-memory settings; nothing is written until SaveCurrentSettingsToJson
        /// runs.
        /// </summary>
        public void ChangeInputPresetType(Utility.EnumsStorage.InputPresetType inputPresetType)
        {
            currentSettings.data.inputPresetType = inputPresetType;
        }
        #endregion

        public void SetAttackNotificationsSound(bool value)
        {
            Audio.AudioManager.SetAttackNotifications(value);
        }
        
        /// <summary>
        /// With more than one monitor, the saved rate is replaced by the current monitor's rate. An
        /// out-of-range display index falls back to 0, and vSync is cleared unless frames are
        /// uncapped. The display move, resolution change, quality apply and resolution refresh then
        /// run as nested callbacks, so they finish later than this method returns.
        /// </summary>
        public void VideoAdjustToCurrentSettings()
        {
            if(MultipleMonitors)
                currentSettings.data.videoSettings.rate = Screen.currentResolution.refreshRate;
            if (Displays.Count <= currentSettings.data.videoSettings.displayIndex)
                currentSettings.data.videoSettings.displayIndex = 0;
            if (currentSettings.data.videoSettings.fpsLimit != 2)
                currentSettings.data.videoSettings.vSyncCount = 0;
            ChangeDisplay(currentSettings.data.videoSettings.displayIndex, () =>
            {
                RefreshDisplays();
                SetResolutionWithCallback(
                    currentSettings.data.videoSettings.width,
                    currentSettings.data.videoSettings.height,
                    currentSettings.data.videoSettings.rate,
                    currentSettings.data.videoSettings.fullScreenMode,
                    () =>
                    {
                        ChangeVideoSettings(currentSettings.data.videoSettings);
                        
                        //Refresh resolutions after maybe display changed
                        RefreshResolutions();
                        _changeHandler?.Invoke();
                    });
            });

            // The cursor lock is set at once, before the asynchronous chain above completes.
            if (currentSettings.data.videoSettings.fullScreenMode == FullScreenMode.Windowed) Cursor.lockState = CursorLockMode.Confined;
            else Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>
        /// Returns silently unless Init has finished and the audio manager and settings data exist.
        /// Running fade processes are cleared before each volume channel is set from the settings.
        /// </summary>
        public void SoundAdjustToCurrentSettings()
        {
            if (!Inited || Instance == null  || _audioManager == null
                || _configDefinition == null || currentSettings == null
                || currentSettings.data == null) return;
            
            _audioManager.ClearFadeProcesses();
            
            Audio.AudioManager.SetCommonVolume(currentSettings.data.commonVolumeLevel);
            Audio.AudioManager.SetSfxVolume(currentSettings.data.effectVolumeLevel);
            Audio.AudioManager.SetNotificationsVolume(currentSettings.data.notificationsVolumeLevel);
            Audio.AudioManager.SetMusicVolume(currentSettings.data.musicVolumeLevel);
            Audio.AudioManager.SetUnitResponseVolume(currentSettings.data.unitResponseVolumeLevel);
            Audio.AudioManager.SetInterfaceVolume(currentSettings.data.interfaceVolumeLevel);
            Audio.AudioManager.SetAmbienceVolume(currentSettings.data.ambienceVolumeLevel);
            Audio.AudioManager.SetCutscenesVolume(currentSettings.data.cutscenesVolumeLevel);
            
            Instance.SetAttackNotificationsSound(currentSettings.data.hasAttackNotificationsSound);
        }

        /// <summary>
        /// An out-of-range language index falls back to the first locale. If that locale is already
        /// selected, onComplete runs at once. Otherwise it runs when
        /// LocalizationStrings.UpdateTables finishes after the locale switch.
        /// </summary>
        public void LanguageAdjustToCurrentSettings(Action onComplete = null)
        {
            int index = currentSettings.data.languageIndex;
            if (index < 0 || index >= LocalizationSettings.AvailableLocales.Locales.Count) index = 0;
            if (LocalizationSettings.SelectedLocale.Equals(LocalizationSettings.AvailableLocales.Locales[index]))
            {
                onComplete?.Invoke();
                return;
            }
            
            LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[index];
            Canvas.ForceUpdateCanvases();
            UI.LocalizationStrings.UpdateTables(onComplete);
        }

        /// <summary>
        /// Records the id once and appends the difficulty to an existing entry, or creates a new
        /// entry. If the completed mission has exactly one predecessor and that predecessor leads
        /// to more than one mission, the sibling missions are disabled. For example, with parent P
        /// leading to A, B and C, completing B disables A and C. The profile is saved afterwards.
        /// </summary>
        public void SetMissionCompleted(int id, int difficultyIndex)
        {
            if (!UI.Profiles.CurrentProfileData.completedMissionIds.Contains(id))
                UI.Profiles.CurrentProfileData.completedMissionIds.Add(id);
            if (UI.Profiles.CurrentProfileData.completedMissionsData.Any(d =>d.id == id))
            {
                UI.Profiles.CurrentProfileData.completedMissionsData.First(d => d.id == id).difficultyIndexes.Add(difficultyIndex);
            }
            else
            {
                UI.Profiles.CurrentProfileData.completedMissionsData.Add(
                    new UI.ProfileData.CompletedMissionData(id, new []{difficultyIndex}));
            }
            
            var tree = _configDefinition.campaignMissionsTree;
            var completedItem = tree.GetItemById(id);
            // An unknown id gives a null item, so the parent is null and no missions are disabled.
            // With a single predecessor, [^1] is that predecessor's id.
            var parent = completedItem?.previousMissionIds.Count == 1 ? tree.GetItemById(completedItem.previousMissionIds[^1]) : null;
            if(parent is {nextMissionsIds: {Count: > 1}})
                UI.Profiles.CurrentProfileData.disabledMissionIds
                    .AddRange(parent.nextMissionsIds.Where(i => i != completedItem.id));
            
            UI.Profiles.SaveProfileToJson(true);
        }
    }
}
