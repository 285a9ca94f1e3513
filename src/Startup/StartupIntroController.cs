/*
 * Skips the game's startup intro when the SkipIntro setting is on. Before Start it clears a
 * private first-startup flag, and in place of the intro cinematic method it returns an enumerator
 * that ends at once.
 */
using LantaDex.Config;
using HarmonyLib;
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace LantaDex.Startup
{
    internal sealed class StartupIntroController
    {
        private readonly BrandingConfig config;
        private readonly Action<string> log;
        private bool logged;

        internal StartupIntroController(BrandingConfig brandingConfig, Action<string> logger)
        {
            config = brandingConfig;
            log = logger;
        }

        internal void PrepareBeforeStart(FejdStartup startup)
        {
            if (!config.SkipIntro.Value || startup == null)
            {
                return;
            }
            // If the field cannot be found, the flag is left as it is.
            FieldInfo firstStartup = AccessTools.Field(typeof(FejdStartup), "m_firstStartup");
            if (firstStartup != null)
            {
                firstStartup.SetValue(startup, false);
            }
        }

        /// <summary>
        /// Returning false tells the Harmony prefix to skip the original method; the bypass is
        /// logged only the first time.
        /// </summary>
        internal bool AllowCinematic(ref IEnumerator result)
        {
            if (!config.SkipIntro.Value)
            {
                return true;
            }
            result = Empty();
            LogBypass();
            return false;
        }

        private void LogBypass()
        {
            if (logged)
            {
                return;
            }
            logged = true;
            log("[LantaDex] Startup intro playback prevented");
        }

        private static IEnumerator Empty()
        {
            yield break;
        }
    }
}
