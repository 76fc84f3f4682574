// Stands in for UnityEngine's platform services: Screen and Display (one 1920x1080 display at 60 Hz; a resolution set
// takes effect at once), Cursor, QualitySettings, SystemInfo, Caching, LayerMask, ColorUtility, RectInt, TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public int refreshRate { get; set; }
    }

    public struct RectInt
    {
        public int x;
        public int y;
        public int width;
        public int height;

        public RectInt(int xMin, int yMin, int width, int height)
        {
            x = xMin;
            y = yMin;
            this.width = width;
            this.height = height;
        }
    }

    public struct DisplayInfo : IEquatable<DisplayInfo>
    {
        public ulong handle;
        public int width;
        public int height;
        public RefreshRate refreshRate;
        public RectInt workArea;
        public string name;

        public bool Equals(DisplayInfo other) => handle == other.handle && width == other.width && height == other.height
            && refreshRate.numerator == other.refreshRate.numerator && refreshRate.denominator == other.refreshRate.denominator
            && workArea.x == other.workArea.x && workArea.y == other.workArea.y && workArea.width == other.workArea.width
            && workArea.height == other.workArea.height && name == other.name;
    }

    public sealed class Display
    {
        private static readonly Display s_main = new Display();

        public static Display main => s_main;

        public static Display[] displays { get; } = { s_main };

        public int systemWidth => Screen.NativeWidth;

        public int systemHeight => Screen.NativeHeight;
    }

    public static class Screen
    {
        internal const int NativeWidth = 1920;
        internal const int NativeHeight = 1080;
        internal const int NativeRefreshRate = 60;

        private static int s_width = NativeWidth;
        private static int s_height = NativeHeight;
        private static int s_refreshRate = NativeRefreshRate;

        public static int width => s_width;

        public static int height => s_height;

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static Resolution currentResolution => new Resolution { width = s_width, height = s_height, refreshRate = s_refreshRate };

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRate = NativeRefreshRate },
            new Resolution { width = 1600, height = 900, refreshRate = NativeRefreshRate },
            new Resolution { width = NativeWidth, height = NativeHeight, refreshRate = NativeRefreshRate }
        };

        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo
        {
            width = NativeWidth,
            height = NativeHeight,
            refreshRate = new RefreshRate { numerator = NativeRefreshRate, denominator = 1 },
            workArea = new RectInt(0, 0, NativeWidth, NativeHeight),
            name = "Display 1"
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate)
        {
            s_width = width;
            s_height = height;
            fullScreenMode = fullscreenMode;
            s_refreshRate = preferredRefreshRate == 0 ? NativeRefreshRate : preferredRefreshRate;
        }

        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.Add(mainWindowDisplayInfo);
        }

        /// <summary>
        /// Nothing moves here and the operation is done at once, while Unity moves the main window
        /// to the given display asynchronously.
        /// </summary>
        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position) => AsyncOperation.Done();
    }

    public enum CursorMode
    {
        Auto = 0,
        ForceSoftware = 1
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }

        /// <summary>
        /// The body is empty, so the cursor image never changes here; Unity sets the cursor to the
        /// given texture.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
        }
    }

    // The quality levels of the project's settings; the start gives them with their pipeline assets
    // (UnityStubs.PlayerHost.SetQualityLevels).
    public static class QualitySettings
    {
        internal static string[] s_names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        internal static RenderPipelineAsset[] s_pipelines = new RenderPipelineAsset[6];
        private static int s_level = 5;

        public static string[] names => (string[])s_names.Clone();

        public static int vSyncCount { get; set; } = 1;

        public static RenderPipelineAsset renderPipeline { get; set; }

        public static int GetQualityLevel() => s_level;

        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);

        /// <summary>
        /// applyExpensiveChanges is ignored here; in Unity, false leaves out costly changes such as
        /// anti-aliasing.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            s_level = Math.Max(0, Math.Min(index, s_names.Length - 1));
            renderPipeline = GetRenderPipelineAssetAt(s_level);
        }

        public static RenderPipelineAsset GetRenderPipelineAssetAt(int index) =>
            index >= 0 && index < s_pipelines.Length ? s_pipelines[index] : null;
    }

    public static class SystemInfo
    {
        public static bool supportsComputeShaders => false; // no GPU runs a shader here: a game asking takes its CPU path

        /// <summary>
        /// These are fixed limits here, while Unity reports those of the device's GPU.
        /// </summary>
        public static int maxComputeWorkGroupSize => 1024;

        public static int maxComputeWorkGroupSizeX => 1024;

        public static int maxComputeWorkGroupSizeY => 1024;

        public static int maxComputeWorkGroupSizeZ => 64;
    }

    // A cache folder for downloaded content; there is none to download, so a cache is only its folder.
    public struct Cache
    {
        private readonly string _path;

        internal Cache(string path)
        {
            _path = path;
        }

        public string path => _path;

        public bool valid => _path != null && Directory.Exists(_path);

        /// <summary>
        /// Nothing is deleted here: the call only reports whether the folder exists, while Unity
        /// removes the cached files.
        /// </summary>
        public bool ClearCache() => valid;
    }

    public static class Caching
    {
        private static readonly List<Cache> s_caches = new List<Cache>();

        private static List<Cache> Caches
        {
            get
            {
                if (s_caches.Count == 0)
                {
                    string path = Path.Combine(Application.persistentDataPath, "UnityCache");
                    Directory.CreateDirectory(path);
                    s_caches.Add(new Cache(path));
                }
                return s_caches;
            }
        }

        /// <summary>
        /// This starts as a Cache with a null path, so valid is false until it is set; in Unity it
        /// starts as the default cache.
        /// </summary>
        public static Cache currentCacheForWriting { get; set; }

        public static Cache GetCacheAt(int cacheIndex) => Caches[cacheIndex];

        public static Cache AddCache(string cachePath)
        {
            var cache = new Cache(cachePath);
            Caches.Add(cache);
            return cache;
        }
    }

    public struct LayerMask
    {
        // Unity's built-in layers; a project layer gets the next free index the first time it is named.
        private static readonly List<string> s_layers = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI"
        };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static implicit operator LayerMask(uint value) => new LayerMask { value = (int)value };

        /// <summary>
        /// An unknown name is taken as a new layer here. The list is padded to 8 entries and the
        /// name gets the next index, so the first new name gets 8, and names stop being added past
        /// 31. Unity's NameToLayer returns -1 for any layer not defined in the project.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            lock (s_layers)
            {
                int index = s_layers.IndexOf(layerName);
                if (index >= 0)
                    return index;
                if (string.IsNullOrEmpty(layerName))
                    return -1;
                if (s_layers.Count < 8)
                    s_layers.AddRange(new string[8 - s_layers.Count]);
                if (s_layers.Count >= 32)
                    return -1;
                s_layers.Add(layerName);
                return s_layers.Count - 1;
            }
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) => $"{Channel(color.r):X2}{Channel(color.g):X2}{Channel(color.b):X2}";

        private static int Channel(float c) => (int)Math.Round(Math.Max(0f, Math.Min(1f, c)) * 255f);
    }

    public class TextAsset : Object
    {
        [SerializeField] private string m_Text = "";

        public TextAsset()
        {
        }

        public TextAsset(string text)
        {
            m_Text = text ?? "";
        }

        public string text => m_Text;
    }
}
