/*
 * Tracks where the game is between boot, main menu and world, and turns game events into calls on
 * the menu and loading controllers. A startup awake resets both controllers, and the menu-ready
 * event applies menu branding. A world-loading request hides the menu and arms the loading
 * overlay, which SceneLoader and Hud starts may attach only while loading is in progress. An
 * active world completes the overlay, while cancellation or the game ending cancels it and waits
 * for the menu again. State guards keep repeated loading events from re-arming or re-completing
 * the overlay.
 */
using LantaDex.Loading;
using LantaDex.Menu;
using UnityEngine;

namespace LantaDex.Lifecycle
{
    internal enum BrandingState
    {
        Boot,
        WaitingForMainMenu,
        MainMenuReady,
        WorldLoading,
        WorldActive
    }

    internal sealed class BrandingLifecycleController
    {
        private readonly MenuBrandingController menu;
        private readonly WorldLoadingController loading;
        private readonly System.Action<string> log;
        private BrandingState state = BrandingState.Boot;

        internal BrandingLifecycleController(MenuBrandingController menuController, WorldLoadingController loadingController, System.Action<string> logger)
        { this.menu = menuController; this.loading = loadingController; this.log = logger; }

        internal void OnFejdStartupAwake(FejdStartup startup)
        { this.loading.Cancel(); this.menu.Reset(); this.Transition(BrandingState.WaitingForMainMenu); }

        internal void OnMainMenuReady(FejdStartup startup)
        {
            // A null startup leaves both the state and the loading overlay untouched.
            if (startup == null) return;
            this.loading.Cancel();
            // Compared before the transition, so the menu is logged once on entry while BeginApply
            // still runs on every call.
            bool changed = this.state != BrandingState.MainMenuReady;
            this.Transition(BrandingState.MainMenuReady);
            if (changed) this.log("[LantaDex] Main menu detected");
            this.menu.BeginApply(startup);
        }

        internal void OnWorldLoadingRequested(string source)
        {
            // Ignoring requests while loading or in the world keeps the overlay from being
            // re-armed by a second trigger.
            if (this.state == BrandingState.WorldLoading || this.state == BrandingState.WorldActive) return;
            this.menu.Hide();
            this.Transition(BrandingState.WorldLoading);
            this.log("[LantaDex] Entering world loading (" + source + ")");
            this.loading.Arm();
        }

        internal void OnSceneLoaderStart(SceneLoader loader) { if (this.state == BrandingState.WorldLoading) this.loading.Attach(loader); }
        /// <summary>
        /// Detach runs in any state; the loading controller only acts when this loader is the one
        /// it attached to.
        /// </summary>
        internal void OnSceneLoaderDestroyed(SceneLoader loader) { this.loading.Detach(loader); }
        internal void OnHudAwake(Hud hud) { if (this.state == BrandingState.WorldLoading) this.loading.Attach(hud); }
        internal void OnHudDestroyed(Hud hud) { this.loading.Detach(hud); }

        internal void OnWorldActive()
        {
            if (this.state != BrandingState.WorldLoading) return;
            this.Transition(BrandingState.WorldActive);
            this.log("[LantaDex] World active");
            this.loading.Complete();
        }

        internal void OnLoadingCancelled(string reason)
        {
            if (this.state != BrandingState.WorldLoading) return;
            this.loading.Cancel();
            this.Transition(BrandingState.WaitingForMainMenu);
            this.log("[LantaDex] World loading cancelled (" + reason + ")");
        }

        /// <summary>
        /// Cancelling first returns an in-progress load to waiting, so the following menu-ready
        /// call moves on to MainMenuReady. Outside loading, the cancel step does nothing.
        /// </summary>
        internal void OnConnectionFailureAcknowledged(FejdStartup startup)
        {
            this.OnLoadingCancelled("connection failure acknowledged");
            this.OnMainMenuReady(startup);
        }

        internal void OnGameEnding(string reason)
        {
            // Unlike a cancel, this also cleans up after a world that has already become active.
            if (this.state != BrandingState.WorldLoading && this.state != BrandingState.WorldActive) return;
            this.loading.Cancel();
            this.Transition(BrandingState.WaitingForMainMenu);
            this.log("[LantaDex] Loading cleanup (" + reason + ")");
        }

        /// <summary>
        /// Stops both controllers without changing the tracked state.
        /// </summary>
        internal void Shutdown() { this.menu.Cancel(); this.loading.Cancel(); }

        private void Transition(BrandingState next)
        {
            // Same-state transitions are skipped so the log records only real changes.
            if (this.state == next) return;
            this.log("[LantaDex] State " + Format(this.state) + " -> " + Format(next));
            this.state = next;
        }

        private static string Format(BrandingState value)
        {
            switch (value)
            {
                case BrandingState.Boot: return "BOOT";
                case BrandingState.WaitingForMainMenu: return "WAITING_FOR_MAIN_MENU";
                case BrandingState.MainMenuReady: return "MAIN_MENU_READY";
                case BrandingState.WorldLoading: return "WORLD_LOADING";
                case BrandingState.WorldActive: return "WORLD_ACTIVE";
                default: return value.ToString().ToUpperInvariant();
            }
        }
    }
}
