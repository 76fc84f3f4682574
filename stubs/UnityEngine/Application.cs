// Stands in for UnityEngine.Application: paths, version and Quit, which the player loop reads (UnityStubs.PlayerHost).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        internal static string s_persistentDataPath = Path.Combine(Path.GetTempPath(), "UnityStubs", "persistent");
        internal static string s_dataPath = AppContext.BaseDirectory;
        internal static bool s_quitRequested;

        // The folder exists, as Unity makes sure it does.
        public static string persistentDataPath
        {
            get
            {
                Directory.CreateDirectory(s_persistentDataPath);
                return s_persistentDataPath;
            }
        }

        public static string dataPath => s_dataPath;

        public static string version { get; internal set; } = "1.0";

        public static bool isPlaying => true;

        public static bool isFocused => true;

        public static int targetFrameRate { get; set; } = -1;

        // Each handler may refuse the quit by returning false.
        public static event Func<bool> wantsToQuit;

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> handler in wantsToQuit.GetInvocationList())
                    if (!handler())
                        return;
            s_quitRequested = true;
        }

        public static void OpenURL(string url)
        {
        }
    }
}
