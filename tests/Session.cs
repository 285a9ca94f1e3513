using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using LantaDex;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temporary game folder holding the shipped placeholder art, with the plug-in loaded as the
/// loader does it and its log captured; disposing unloads it and removes what the test spawned.
/// </summary>
internal sealed class Session : IDisposable
{
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "lantadex-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private readonly List<GameObject> spawned = new List<GameObject>();
    private GameObject host;

    internal Session(string config = null)
    {
        string shipped = Path.Combine(AppContext.BaseDirectory, "Assets");
        foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(Assets, Path.GetRelativePath(shipped, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        Console.SetOut(log);
        Reload(config);
    }

    internal string Assets => Path.Combine(Root, "BepInEx", "plugins", "LantaDex", "Assets");
    internal string ConfigPath => Path.Combine(Root, "BepInEx", "config", "evtavel.lantadex.cfg");
    internal string Log => log.ToString();

    /// <summary>
    /// Unloads any loaded plug-in, writes the config file when text is given, and loads again.
    /// </summary>
    internal void Reload(string config = null)
    {
        Unload();
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
        }
        Paths.GameRootPath = Root;
        host = new GameObject("BepInEx_Manager");
        host.AddComponent<Plugin>();
    }

    internal void Unload() => UnityEngine.Object.Destroy(host);

    internal T Spawn<T>() where T : Component
    {
        T component = new GameObject(typeof(T).Name).AddComponent<T>();
        spawned.Add(component.gameObject);
        return component;
    }

    internal FejdStartup Boot()
    {
        FejdStartup startup = Spawn<FejdStartup>();
        EngineLoop.Step(2);
        return startup;
    }

    /// <summary>
    /// Wakes a SceneLoader and runs its Start; background is its native "Bkg" image.
    /// </summary>
    internal SceneLoader StartLoader(out Image background)
    {
        SceneLoader loader = Spawn<SceneLoader>();
        background = Find(loader, "Bkg");
        EngineLoop.Step();
        return loader;
    }

    internal static void Seconds(float seconds) => EngineLoop.Step((int)Math.Round(seconds / EngineLoop.FrameSeconds));

    internal static Image Find(Component root, string name) => root.GetComponentsInChildren<Image>(true).FirstOrDefault(image => image.name == name);

    internal static string SpriteOf(Component root, string name) => Find(root, name)?.sprite?.name;

    internal int Count(string text) => (Log.Length - Log.Replace(text, "").Length) / text.Length;

    public void Dispose()
    {
        Unload();
        spawned.ForEach(UnityEngine.Object.Destroy);
        Console.SetOut(console);
        Directory.Delete(Root, true);
    }
}
