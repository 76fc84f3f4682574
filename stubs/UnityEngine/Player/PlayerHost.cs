// Not Unity API: what Unity's player does and no script calls, for the start (player/) to drive.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityStubs
{
    public static class PlayerHost
    {
        // Runs the static [RuntimeInitializeOnLoadMethod] methods of the assemblies that ask for this load type.
        public static void RunRuntimeInitializeMethods(RuntimeInitializeLoadType loadType, params Assembly[] assemblies)
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = Array.FindAll(e.Types, t => t != null);
                }
                foreach (Type type in types)
                {
                    if (type.IsGenericTypeDefinition)
                        continue;
                    foreach (MethodInfo method in type.GetMethods(flags))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute == null || attribute.loadType != loadType || method.GetParameters().Length != 0
                            || method.IsGenericMethodDefinition)
                            continue;
                        try
                        {
                            method.Invoke(null, null);
                        }
                        catch (TargetInvocationException e)
                        {
                            Debug.LogException(e.InnerException ?? e);
                        }
                    }
                }
            }
        }

        // Application.persistentDataPath (PlayerPrefs are kept in a file there); the folder is created.
        public static void SetPersistentDataPath(string folder)
        {
            Directory.CreateDirectory(folder);
            Application.s_persistentDataPath = folder;
        }

        public static void SetDataPath(string folder) => Application.s_dataPath = folder;

        public static void SetVersion(string version) => Application.version = version;

        // The JSON file the Addressables stand-in reads its assets from.
        public static void SetAssetCatalog(string path) => AssetCatalog.SetPath(path);

        // The quality levels of the project's settings, with the render pipeline asset of each, and the level in use.
        public static void SetQualityLevels(string[] names, RenderPipelineAsset[] pipelineAssets, int currentLevel)
        {
            QualitySettings.s_names = names;
            QualitySettings.s_pipelines = pipelineAssets;
            QualitySettings.SetQualityLevel(currentLevel);
        }

        // What scene buildIndex holds: createObjects makes its GameObjects when it loads; their Awake and OnEnable
        // run once it returns.
        public static void RegisterScene(int buildIndex, string name, Action createObjects) =>
            SceneRegistry.Register(buildIndex, name, createObjects);

        // Loads a scene at once, alone, as the player opens scene 0 before the first frame.
        public static void LoadScene(int buildIndex) => SceneRegistry.LoadNow(buildIndex, LoadSceneMode.Single);

        // One frame: Time advances by deltaTime (unscaled), initialization, then waiting scene and asset loads
        // finish (after the initialization phase, as in Unity), Start, Update, coroutines, simulation, LateUpdate,
        // presentation, and the Destroy calls.
        // The three actions are where the start runs the ECS world's groups.
        public static void RunFrame(float deltaTime, Action initialization = null, Action simulation = null,
            Action presentation = null)
        {
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();
            RunPhase(initialization);
            FrameQueue.RunDue();
            Lifecycle.RunStart();
            Lifecycle.RunUpdate();
            Coroutines.RunFrame();
            RunPhase(simulation);
            Lifecycle.RunLateUpdate();
            RunPhase(presentation);
            Lifecycle.RunDestroys();
        }

        private static void RunPhase(Action phase)
        {
            if (phase == null)
                return;
            try
            {
                phase();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // Holds a key down (Input.anyKey, Input.GetKey; GetKeyDown in the next frame) until it is let go (GetKeyUp in
        // the frame after).
        public static void SetKey(KeyCode key, bool held)
        {
            if (held)
                Input.s_held.Add(key);
            else
                Input.s_held.Remove(key);
        }

        // Holds a mouse button (0 left, 1 right, 2 middle) down as a key, until it is let go.
        public static void SetMouseButton(int button, bool held) => SetKey(KeyCode.Mouse0 + button, held);

        // Puts the mouse at a point of the screen, in pixels from its bottom left corner.
        public static void SetMousePosition(Vector2 position) => Input.s_mousePosition = new Vector3(position.x, position.y, 0f);

        // Turns the mouse's wheel for the next frame (Input.mouseScrollDelta): up (forward) is positive.
        public static void SetMouseWheel(float turn) => Input.s_wheel = new Vector2(0f, turn);

        // True once Application.Quit was called and no wantsToQuit handler refused.
        public static bool QuitRequested => Application.s_quitRequested;
    }
}
