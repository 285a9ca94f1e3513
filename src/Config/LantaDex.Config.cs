/*
 * Registers six plugin settings with the BepInEx config file under four sections, each with a
 * default and a description. Other code reads each entry's Value whenever it needs the current
 * setting.
 */
using BepInEx.Configuration;

namespace LantaDex.Config
{
    internal sealed class BrandingConfig
    {
        internal readonly ConfigEntry<bool> Enabled;
        internal readonly ConfigEntry<bool> LogoEnabled;
        internal readonly ConfigEntry<bool> LoadingEnabled;
        internal readonly ConfigEntry<float> ImageIntervalSeconds;
        internal readonly ConfigEntry<float> FadeDurationSeconds;
        internal readonly ConfigEntry<bool> SkipIntro;

        internal BrandingConfig(ConfigFile config)
        {
            this.Enabled = config.Bind("Branding", "Enabled", true, "Enable LantaDex.");
            this.LogoEnabled = config.Bind("MainMenu", "LogoEnabled", true, "Replace the native main-menu logo.");
            this.LoadingEnabled = config.Bind("Loading", "Enabled", true, "Replace the native loading image only.");
            // The loading rotation clamps this to at least 0.1 seconds, so 0 or a negative value
            // gives the fastest rotation rather than none.
            this.ImageIntervalSeconds = config.Bind("Loading", "ImageIntervalSeconds", 4.0f, "Seconds each custom loading image remains visible.");
            this.FadeDurationSeconds = config.Bind("Loading", "FadeDurationSeconds", 0.5f, "Crossfade duration between loading images. Set to 0 for an instant change.");
            this.SkipIntro = config.Bind("Startup", "SkipIntro", true, "Bypass the startup cinematic before it can begin playback.");
        }
    }
}
