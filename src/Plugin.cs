/*
 * Plugin entry point that builds the shared configuration and asset cache, wires the menu and
 * loading controllers into a lifecycle controller, and hooks game methods by name with Harmony.
 * Each hook is a static method that forwards to the current Instance, so hooks do nothing before
 * Awake or after OnDestroy clears it. Patch targets are looked up at runtime, so a missing type or
 * method logs a warning and skips only that hook. OnDestroy shuts down the lifecycle, removes all
 * patches and clears the asset cache.
 */
using BepInEx;
using LantaDex.Assets;
using LantaDex.Config;
using LantaDex.Lifecycle;
using LantaDex.Loading;
using LantaDex.Menu;
using LantaDex.Startup;
using HarmonyLib;
using System;
using System.Collections;
using System.Reflection;

namespace LantaDex
{
    [BepInPlugin("evtavel.lantadex", "LantaDex", "0.1.2")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static because the Harmony callbacks are static and must reach the live controllers; it
        /// is null before Awake and after OnDestroy.
        /// </summary>
        internal static Plugin Instance;

        private BrandingAssetCache assets;
        private StartupIntroController startup;
        private BrandingLifecycleController lifecycle;
        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            BrandingConfig config = new BrandingConfig(Config);
            // Branding assets are read from a "LantaDex" folder inside the BepInEx plugin
            // directory.
            string assetFolder = System.IO.Path.Combine(Paths.PluginPath, "LantaDex");
            assets = new BrandingAssetCache(assetFolder, message => Logger.LogDebug(message));
            // The plugin itself runs the menu's coroutines, so acquisition stops when this
            // component is destroyed.
            MenuBrandingController menu = new MenuBrandingController(config, assets, this, message => Logger.LogDebug(message));
            WorldLoadingController loading = new WorldLoadingController(config, assets, message => Logger.LogDebug(message));
            lifecycle = new BrandingLifecycleController(menu, loading, message => Logger.LogDebug(message));
            startup = new StartupIntroController(config, message => Logger.LogDebug(message));
            harmony = new Harmony("evtavel.lantadex");
            // Both the Start and SetupGui postfixes call OnMainMenuReady, giving menu branding
            // more than one chance as the menu is built.
            PatchPostfix("FejdStartup", "Awake", nameof(FejdStartupAwake));
            PatchPrefix("FejdStartup", "Start", nameof(FejdStartupStartPrefix));
            PatchPostfix("FejdStartup", "Start", nameof(FejdStartupStartPostfix));
            PatchPostfix("FejdStartup", "SetupGui", nameof(FejdStartupSetupGui));
            PatchPostfix("FejdStartup", "OnWorldStart", nameof(FejdStartupOnWorldStart));
            PatchPostfix("FejdStartup", "OnJoinStart", nameof(FejdStartupOnJoinStart));
            PatchPrefix("FejdStartup", "TryPlayIntroCinematic", nameof(FejdStartupTryPlayIntroPrefix));
            PatchPrefix("SceneLoader", "Start", nameof(SceneLoaderStartPrefix));
            PatchPostfix("SceneLoader", "OnDestroy", nameof(SceneLoaderOnDestroy));
            PatchPostfix("Hud", "Awake", nameof(HudAwake));
            PatchPostfix("Hud", "OnDestroy", nameof(HudOnDestroy));
            PatchPostfix("Player", "OnSpawned", nameof(PlayerOnSpawned));
            PatchPostfix("FejdStartup", "ShowConnectError", nameof(FejdStartupShowConnectError));
            PatchPostfix("FejdStartup", "OnAbort", nameof(FejdStartupOnAbort));
            PatchPostfix("FejdStartup", "OnConnectionFailedOk", nameof(FejdStartupConnectionFailedOk));
            PatchPrefix("Game", "Logout", nameof(GameLogout));
            PatchPostfix("Game", "OnDestroy", nameof(GameOnDestroy));
            Logger.LogInfo("[LantaDex] LantaDex v0.1.2 loaded");
        }

        private void PatchPrefix(string typeName, string methodName, string callback)
        {
            Patch(typeName, methodName, callback, true);
        }

        private void PatchPostfix(string typeName, string methodName, string callback)
        {
            Patch(typeName, methodName, callback, false);
        }

        /// <summary>
        /// Resolves the target type and method from strings, so the game types need not be resolved
        /// when the plugin loads; the callback is looked up by name on Plugin.
        /// </summary>
        private void Patch(string typeName, string methodName, string callback, bool prefix)
        {
            Type type = AccessTools.TypeByName(typeName);
            MethodInfo original = type == null ? null : AccessTools.Method(type, methodName);
            if (original == null)
            {
                Logger.LogWarning("[LantaDex] Patch target not found: " + typeName + "." + methodName);
                return;
            }
            HarmonyMethod patch = new HarmonyMethod(typeof(Plugin), callback);
            if (prefix)
            {
                harmony.Patch(original, prefix: patch);
            }
            else
            {
                harmony.Patch(original, postfix: patch);
            }
        }

        /// <summary>
        /// A parameter named __instance receives the patched object from Harmony.
        /// </summary>
        private static void FejdStartupAwake(FejdStartup __instance)
        {
            Instance?.lifecycle?.OnFejdStartupAwake(__instance);
        }

        private static void FejdStartupStartPrefix(FejdStartup __instance)
        {
            Instance?.startup?.PrepareBeforeStart(__instance);
        }

        private static void FejdStartupStartPostfix(FejdStartup __instance)
        {
            Instance?.lifecycle?.OnMainMenuReady(__instance);
        }

        private static void FejdStartupSetupGui(FejdStartup __instance)
        {
            Instance?.lifecycle?.OnMainMenuReady(__instance);
        }

        private static void FejdStartupOnWorldStart()
        {
            Instance?.lifecycle?.OnWorldLoadingRequested("world");
        }

        private static void FejdStartupOnJoinStart()
        {
            Instance?.lifecycle?.OnWorldLoadingRequested("server");
        }

        /// <summary>
        /// A prefix that returns false skips the original method, and __result becomes its return
        /// value; when no Instance exists, the original runs unchanged.
        /// </summary>
        private static bool FejdStartupTryPlayIntroPrefix(ref IEnumerator __result)
        {
            return Instance == null || Instance.startup.AllowCinematic(ref __result);
        }

        private static void SceneLoaderStartPrefix(SceneLoader __instance)
        {
            Instance?.lifecycle?.OnSceneLoaderStart(__instance);
        }

        private static void SceneLoaderOnDestroy(SceneLoader __instance)
        {
            Instance?.lifecycle?.OnSceneLoaderDestroyed(__instance);
        }

        private static void HudAwake(Hud __instance)
        {
            Instance?.lifecycle?.OnHudAwake(__instance);
        }

        private static void HudOnDestroy(Hud __instance)
        {
            Instance?.lifecycle?.OnHudDestroyed(__instance);
        }

        /// <summary>
        /// Fires on each player spawn, which the lifecycle takes as the world being active.
        /// </summary>
        private static void PlayerOnSpawned()
        {
            Instance?.lifecycle?.OnWorldActive();
        }

        private static void FejdStartupShowConnectError()
        {
            Instance?.lifecycle?.OnLoadingCancelled("connection error");
        }

        private static void FejdStartupOnAbort()
        {
            Instance?.lifecycle?.OnLoadingCancelled("join aborted");
        }

        private static void FejdStartupConnectionFailedOk(FejdStartup __instance)
        {
            Instance?.lifecycle?.OnConnectionFailureAcknowledged(__instance);
        }

        private static void GameLogout()
        {
            Instance?.lifecycle?.OnGameEnding("logout");
        }

        private static void GameOnDestroy()
        {
            Instance?.lifecycle?.OnGameEnding("game destroyed");
        }

        /// <summary>
        /// The lifecycle is shut down first so its controllers stop before patches are removed and
        /// the assets they use are cleared; Instance is cleared only if it still points at this
        /// plugin.
        /// </summary>
        private void OnDestroy()
        {
            lifecycle?.Shutdown();
            harmony?.UnpatchSelf();
            assets?.Clear();
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
