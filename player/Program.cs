// The start: does the host's part of Unity's player and no more. It runs the [RuntimeInitializeOnLoadMethod]
// hooks, creates the default world, opens scene 0 and runs frames until Application.Quit or the frame count
// given on the command line; with `newgame` on the command line, it starts a new game from the main menu as a player
// does (NewGameStep). The tests start the game through the same calls.
using System;
using System.IO;
using System.Reflection;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityStubs;

public static class Program
{
    public const float FrameTime = 1f / 60f;
    static readonly Assembly[] Assemblies = { typeof(UnityEngine.Object).Assembly, Assembly.Load("Assembly-CSharp") };

    static int Main(string[] args)
    {
        int frames = int.MaxValue;
        foreach (string arg in args)
            if (int.TryParse(arg, out int count))
                frames = count;
        bool newGame = Array.IndexOf(args, "newgame") >= 0;
        var world = Boot(Path.Combine(AppContext.BaseDirectory, "PersistentData"));
        Console.WriteLine($"systems created: {world.Systems.Count}");
        foreach (var group in new ComponentSystemGroup[] { world.GetExistingSystem<InitializationSystemGroup>(),
                     world.GetExistingSystem<SimulationSystemGroup>(), world.GetExistingSystem<PresentationSystemGroup>() })
            PrintGroup(group, "  ");

        OpenFirstScene();
        int frame = 0;
        bool clicked = false;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (frame < frames && !PlayerHost.QuitRequested)
        {
            if (newGame)
                clicked = NewGameStep(clicked);
            RunFrame(world);
            frame++;
            // Frames keep to real time, as a player's do: the map is generated on a thread meanwhile.
            var ahead = TimeSpan.FromSeconds(frame * FrameTime) - clock.Elapsed;
            if (ahead > TimeSpan.Zero)
                System.Threading.Thread.Sleep(ahead);
        }

        Console.WriteLine($"frames run: {frame}");
        if (newGame)
            Console.WriteLine(Scenes.MatchReport(world));
        world.Dispose();
        return 0;
    }

    // The project's settings and the start-up hooks, then the default world with every system of the build.
    public static World Boot(string persistentDataPath)
    {
        PlayerHost.SetDataPath(AppContext.BaseDirectory);
        PlayerHost.SetPersistentDataPath(persistentDataPath);
        SetQualityLevels();
        foreach (var loadType in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                     RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
            PlayerHost.RunRuntimeInitializeMethods(loadType, Assemblies);
        return DefaultWorldInitialization.Initialize("Default World");
    }

    // Scene 0, as the player opens it before the first frame.
    public static void OpenFirstScene()
    {
        Scenes.Register();
        PlayerHost.LoadScene(0);
        PlayerHost.RunRuntimeInitializeMethods(RuntimeInitializeLoadType.AfterSceneLoad, Assemblies);
    }

    // Before a frame of a new game from the menu: once the main menu is up, clicks its new game (the campaign's first
    // mission at its first difficulty); while the loading screen waits for a key, holds one. Returns whether the
    // click was made.
    public static bool NewGameStep(bool clicked)
    {
        var loading = UnityEngine.Object.FindObjectOfType<UI.LoadingProgressBar>();
        PlayerHost.SetKey(KeyCode.Return, loading != null && !UI.LoadingProgressBar.inProgress);
        try
        {
            return clicked || Scenes.ClickNewGame();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            return true;
        }
    }

    // One frame of the player loop, with the world's three root groups in their places.
    public static void RunFrame(World world) =>
        PlayerHost.RunFrame(FrameTime, world.GetExistingSystem<InitializationSystemGroup>().Update,
            world.GetExistingSystem<SimulationSystemGroup>().Update, world.GetExistingSystem<PresentationSystemGroup>().Update);

    // The project's quality levels: presets with their own shadow distance, then the slot for custom settings.
    // Every level's pipeline renders with one renderer that carries the game's render features.
    static void SetQualityLevels()
    {
        var renderer = ScriptableObject.CreateInstance<ScriptableRendererData>();
        renderer.rendererFeatures.Add(ScriptableObject.CreateInstance<Utility.FogOfWarRenderFeature>());
        renderer.rendererFeatures.Add(ScriptableObject.CreateInstance<GrayScaleOverlayFeature>());
        renderer.rendererFeatures.Add(ScriptableObject.CreateInstance<RenderFeature.Silhouette.SilhouetteRenderFeature>());
        renderer.rendererFeatures.Add(ScriptableObject.CreateInstance<RenderFeature.PrecipitationRenderFeature>());
        renderer.rendererFeatures.Add(ScriptableObject.CreateInstance<ScreenSpaceAmbientOcclusion>());
        var names = new[] { "Low", "Medium", "High", "Custom" };
        var assets = new RenderPipelineAsset[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            var asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            asset.m_RendererDataList[0] = renderer;
            asset.shadowDistance = 50f * (i + 1);
            // The levels whose antialiasing is MSAA (High and the custom slot) take two samples.
            asset.msaaSampleCount = i >= 2 ? 2 : 1;
            assets[i] = asset;
        }
        PlayerHost.SetQualityLevels(names, assets, names.Length - 2);
    }

    static void PrintGroup(ComponentSystemGroup group, string indent)
    {
        Console.WriteLine(indent + group.GetType().FullName);
        foreach (var system in group.Systems)
        {
            if (system is ComponentSystemGroup inner)
                PrintGroup(inner, indent + "  ");
            else
                Console.WriteLine(indent + "  " + system.GetType().FullName);
        }
    }
}
