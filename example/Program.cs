// The host's part: loads the plug-in as the loader would, then plays one session through the
// game stand-in's own methods and prints, after each step, what the screen shows.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LantaDex;
using UnityEngine;
using UnityEngine.UI;

Paths.GameRootPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "game"));
Console.WriteLine("[Host] Game folder: " + Paths.GameRootPath);
GameObject loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();

FejdStartup startup = Boot();
startup.OnWorldStart();
UnityEngine.Object.Destroy(startup.gameObject);
SceneLoader scene = Spawn<SceneLoader>();
EngineLoop.Step();
string last = Describe(scene.gameObject);
Console.WriteLine("[Host] loading: " + last);
for (int quarter = 1; quarter <= 40; quarter++)
{
    EngineLoop.Step(15);
    string line = Describe(scene.gameObject);
    if (line != last) Console.WriteLine("[Host] loading " + quarter / 4f + " s: " + line);
    last = line;
}
Game game = Spawn<Game>();
Hud hud = Spawn<Hud>();
Show("hud woke", hud.gameObject);
UnityEngine.Object.Destroy(scene.gameObject);
EngineLoop.Step(30);
Spawn<Player>().OnSpawned();
Show("spawned", hud.gameObject);

game.Logout();
UnityEngine.Object.Destroy(game.gameObject);
UnityEngine.Object.Destroy(hud.gameObject);
startup = Boot();
startup.OnJoinStart();
scene = Spawn<SceneLoader>();
EngineLoop.Step(60);
Show("joining", scene.gameObject);
startup.ShowConnectError();
Show("connection error", scene.gameObject);
UnityEngine.Object.Destroy(scene.gameObject);
startup.OnConnectionFailedOk();
Show("failure acknowledged", startup.m_mainMenu);

UnityEngine.Object.Destroy(loader);
Console.WriteLine("[Host] Plug-in destroyed; its patches left: " + Harmony.HasAnyPatches("evtavel.lantadex"));

FejdStartup Boot()
{
    FejdStartup menu = Spawn<FejdStartup>();
    EngineLoop.Step(2);
    Show("menu", menu.m_mainMenu);
    return menu;
}

T Spawn<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

void Show(string step, GameObject root) => Console.WriteLine("[Host] " + step + ": " + Describe(root));

// Each image shown, in drawing order, with its sprite and, below full alpha, its alpha.
string Describe(GameObject root) => string.Join(", ", root.GetComponent<Transform>().GetComponentsInChildren<Image>(false)
    .Where(image => image.enabled)
    .Select(image => image.name + "=" + (image.sprite == null ? "none" : image.sprite.name) + (image.color.a < 1f ? " a" + image.color.a.ToString("0.00") : "")));
