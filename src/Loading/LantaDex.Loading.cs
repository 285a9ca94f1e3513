/*
 * Replaces the native loading background with a slideshow of custom images while a world loads.
 * Arm copies the loading sprites into a sequence. Attach takes over a native Image on a
 * SceneLoader or Hud, records its settings and reuses it as one of two slide layers, next to a
 * created black backdrop and a second layer. It then starts a coroutine on the plugin instance
 * that crossfades to the next sprite at each interval. Detach, Complete and Cancel stop the
 * coroutines, put back the recorded image, flags and logos, and destroy the created layers.
 */
using System;
using System.Collections.Generic;
using LantaDex.Assets;
using LantaDex.Config;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LantaDex.Loading
{
    internal sealed class WorldLoadingController
    {
        private readonly BrandingConfig config;
        private readonly BrandingAssetCache assets;
        private readonly Action<string> log;
        private readonly List<Sprite> sequence = new List<Sprite>();
        /// <summary>
        /// Both maps are keyed by SceneLoader field name and hold the value seen before it was
        /// changed, so only members that existed and were changed get restored.
        /// </summary>
        private readonly Dictionary<string, bool> originalLogoActivity = new Dictionary<string, bool>();
        private readonly Dictionary<string, bool> originalFlags = new Dictionary<string, bool>();
        private UnityEngine.Object stageOwner;
        private Coroutine rotation;
        private Coroutine fade;
        private Image backgroundA;
        private Image backgroundB;
        private Image blackBackdrop;
        /// <summary>
        /// activeBackground is the layer currently shown and nextBackground the one faded in;
        /// CrossFade swaps the two after each completed fade.
        /// </summary>
        private Image activeBackground;
        private Image nextBackground;
        private Sprite originalSprite;
        private Color originalColor;
        private string originalName;
        private bool originalEnabled;
        private bool originalPreserveAspect;
        private Image.Type originalType;
        private int originalSiblingIndex;
        private int currentIndex;
        /// <summary>
        /// armed marks a ready sequence for the current load, and overlayCreated records that
        /// layers were attached during it. Complete runs its cleanup when either is set.
        /// </summary>
        private bool armed;
        private bool overlayCreated;

        internal WorldLoadingController(BrandingConfig brandingConfig, BrandingAssetCache assetCache, Action<string> logger)
        { this.config = brandingConfig; this.assets = assetCache; this.log = logger; }

        internal void Arm()
        {
            if (this.armed || !this.CanApply()) return;
            this.sequence.Clear();
            foreach (var sprite in this.assets.GetLoadingSprites()) if (sprite != null) this.sequence.Add(sprite);
            // Without any loadable sprites the controller stays unarmed, so later Attach calls do
            // nothing and the native image stays as it is.
            if (this.sequence.Count == 0) return;
            this.currentIndex = 0; this.armed = true;
        }

        internal void Attach(SceneLoader loader)
        {
            // Attaching again to the current owner is skipped, so the slideshow does not restart.
            if (!this.armed || loader == null || this.stageOwner == loader) return;
            var target = FindSceneLoaderBackground(loader);
            if (target == null) { this.log("[LantaDex] SceneLoader Bkg not found."); return; }
            this.AttachTo(target, loader);
            // Runs after AttachTo, whose detach step restores any previous owner's flags and logos
            // before these are recorded for this loader.
            this.CaptureAndDisableNativeLogos(loader);
        }

        internal void Attach(Hud hud)
        {
            if (!this.armed || hud == null || this.stageOwner == hud) return;
            // The Hud image is read from a non-public field by name; the Hud path leaves native
            // logos and flags alone.
            var field = AccessTools.Field(typeof(Hud), "m_loadingImage");
            var target = field != null ? field.GetValue(hud) as Image : null;
            if (target == null) { this.log("[LantaDex] Hud.m_loadingImage not found."); return; }
            this.AttachTo(target, hud);
        }

        internal void Detach(SceneLoader loader) { if (this.stageOwner == loader) this.DetachVisuals(false); }
        internal void Detach(Hud hud) { if (this.stageOwner == hud) this.DetachVisuals(false); }

        internal void Complete()
        {
            if (!this.armed && !this.overlayCreated) return;
            this.armed = false;
            // Passing true also empties the sequence and clears the overlay flag, so the next load
            // starts from a fresh Arm.
            this.DetachVisuals(true);
        }

        internal void Cancel() { this.Complete(); }

        private void AttachTo(Image target, UnityEngine.Object owner)
        {
            // The previous owner is restored first so its image is not left altered. Capturing
            // must come before SetupLayers renames and restyles the target.
            this.DetachVisuals(false);
            this.stageOwner = owner;
            this.CaptureNativeState(target);
            this.SetupLayers(target);
            // The first slide shows fully on the native image, while the second layer starts
            // empty, hidden and transparent.
            SetSprite(this.activeBackground, this.CurrentSprite(), 1f);
            SetSprite(this.nextBackground, null, 0f);
            this.overlayCreated = true;
            this.rotation = Plugin.Instance.StartCoroutine(this.RotateWhileLoading());
        }

        private void CaptureNativeState(Image image)
        {
            this.backgroundA = image;
            this.originalSprite = image.sprite;
            this.originalColor = image.color;
            this.originalName = image.name;
            this.originalEnabled = image.enabled;
            this.originalPreserveAspect = image.preserveAspect;
            this.originalType = image.type;
            this.originalSiblingIndex = image.transform.GetSiblingIndex();
        }

        /// <summary>
        /// Layers are stacked among the native image's siblings at its recorded index. With index
        /// 3, the backdrop takes 3, BackgroundA 4 and BackgroundB 5. Later siblings draw on top, so
        /// the second slide covers the first, and the black backdrop shows wherever both are
        /// transparent.
        /// </summary>
        private void SetupLayers(Image nativeBackground)
        {
            var parent = nativeBackground.transform.parent;
            this.blackBackdrop = CreateLayer("LantaDex.BlackBackground", parent);
            this.blackBackdrop.color = Color.black; this.blackBackdrop.sprite = null;
            this.blackBackdrop.transform.SetSiblingIndex(this.originalSiblingIndex);
            this.backgroundA = nativeBackground; this.backgroundA.name = "BackgroundA";
            SetupSlideImage(this.backgroundA);
            this.backgroundA.transform.SetSiblingIndex(this.originalSiblingIndex + 1);
            this.backgroundB = CreateLayer("BackgroundB", parent);
            SetupSlideImage(this.backgroundB);
            this.backgroundB.transform.SetSiblingIndex(this.originalSiblingIndex + 2);
            this.activeBackground = this.backgroundA; this.nextBackground = this.backgroundB;
        }

        private void CaptureAndDisableNativeLogos(SceneLoader loader)
        {
            this.originalFlags.Clear();
            // Each flag is recorded before being forced off so RestoreNativeState can put back the
            // loader's own values.
            this.CaptureFlag(loader, "_showLogos"); this.CaptureFlag(loader, "_showSaveNotification"); this.CaptureFlag(loader, "_showHealthWarning");
            SetFlag(loader, "_showLogos", false); SetFlag(loader, "_showSaveNotification", false); SetFlag(loader, "_showHealthWarning", false);
            this.originalLogoActivity.Clear();
            this.DisableObject(loader, "gameLogo"); this.DisableObject(loader, "coffeeStainLogo"); this.DisableObject(loader, "ironGateLogo");
        }

        /// <summary>
        /// Uses unscaled time so the rotation ignores the game's time scale. Polling every 0.1 real
        /// seconds means a swap can come up to about that much late. The interval is reread after
        /// each swap, so a changed setting applies from the next image.
        /// </summary>
        private System.Collections.IEnumerator RotateWhileLoading()
        {
            float nextSwapAt = Time.unscaledTime + Mathf.Max(0.1f, this.config.ImageIntervalSeconds.Value);
            while (this.armed && this.stageOwner != null)
            {
                if (Time.unscaledTime >= nextSwapAt)
                {
                    // Wraps round the sequence: with three sprites, index 2 advances to 0. With
                    // one sprite it stays at 0 and fades to the same image.
                    this.currentIndex = (this.currentIndex + 1) % this.sequence.Count;
                    this.StartFade(this.CurrentSprite());
                    nextSwapAt = Time.unscaledTime + Mathf.Max(0.1f, this.config.ImageIntervalSeconds.Value);
                }
                yield return new WaitForSecondsRealtime(0.1f);
            }
            this.rotation = null;
        }

        private void StartFade(Sprite sprite)
        {
            if (sprite == null || this.activeBackground == null || this.nextBackground == null) return;
            if (this.fade != null) Plugin.Instance.StopCoroutine(this.fade);
            float duration = this.config.FadeDurationSeconds.Value;
            if (duration <= 0f) { SetSprite(this.activeBackground, sprite, 1f); SetSprite(this.nextBackground, null, 0f); return; }
            this.fade = Plugin.Instance.StartCoroutine(this.CrossFade(sprite, duration));
        }

        private System.Collections.IEnumerator CrossFade(Sprite sprite, float duration)
        {
            SetSprite(this.nextBackground, sprite, 0f);
            float elapsed = 0f;
            while (elapsed < duration && this.armed && this.stageOwner != null)
            {
                elapsed += Time.unscaledDeltaTime;
                // t rises from 0 to 1 over the duration: with 0.5 s and 0.25 s elapsed, both
                // layers sit at alpha 0.5.
                float t = Mathf.Clamp01(elapsed / duration);
                SetAlpha(this.activeBackground, 1f - t); SetAlpha(this.nextBackground, t);
                yield return null;
            }
            // Roles swap only when the fade finished while still attached, so the layer now fully
            // shown becomes the active one for the next fade.
            if (this.armed && this.stageOwner != null)
            {
                SetAlpha(this.activeBackground, 0f); SetAlpha(this.nextBackground, 1f);
                var swap = this.activeBackground; this.activeBackground = this.nextBackground; this.nextBackground = swap;
            }
            this.fade = null;
        }

        private void DetachVisuals(bool sessionEnded)
        {
            // Stopping is skipped when there is no plugin instance to stop the coroutines on.
            if (this.fade != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(this.fade);
            if (this.rotation != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(this.rotation);
            this.fade = null; this.rotation = null;
            // Must run before stageOwner is cleared, because restoring reads the owner to reach
            // the SceneLoader fields. Only the created layers are destroyed; BackgroundA is the
            // native image and is restored instead.
            this.RestoreNativeState();
            DestroyOwnedObject(this.backgroundB); DestroyOwnedObject(this.blackBackdrop);
            this.backgroundA = this.backgroundB = this.blackBackdrop = this.activeBackground = this.nextBackground = null;
            this.stageOwner = null;
            // A false value keeps the sequence and index, so a later attach, for example moving
            // from SceneLoader to Hud, continues the same slideshow.
            if (sessionEnded) { this.sequence.Clear(); this.overlayCreated = false; }
        }

        private void RestoreNativeState()
        {
            var loader = this.stageOwner as SceneLoader;
            // Flags and logos are restored only when the owner is a SceneLoader; the recorded maps
            // are emptied either way.
            if (loader != null)
            {
                foreach (var pair in this.originalFlags) SetFlag(loader, pair.Key, pair.Value);
                foreach (var pair in this.originalLogoActivity)
                {
                    var field = AccessTools.Field(typeof(SceneLoader), pair.Key);
                    var logo = field != null ? field.GetValue(loader) as GameObject : null;
                    if (logo != null) logo.SetActive(pair.Value);
                }
            }
            this.originalFlags.Clear(); this.originalLogoActivity.Clear();
            if (this.backgroundA == null) return;
            this.backgroundA.name = this.originalName; this.backgroundA.sprite = this.originalSprite; this.backgroundA.color = this.originalColor;
            this.backgroundA.enabled = this.originalEnabled; this.backgroundA.preserveAspect = this.originalPreserveAspect; this.backgroundA.type = this.originalType;
            this.backgroundA.transform.SetSiblingIndex(this.originalSiblingIndex);
        }

        private static Image CreateLayer(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            // worldPositionStays false keeps the layer's layout relative to the parent, and
            // Stretch makes it fill the parent. Raycasts are off so layers do not block clicks.
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>(); Stretch(image.rectTransform); image.raycastTarget = false;
            return image;
        }

        private static void SetupSlideImage(Image image)
        { image.type = Image.Type.Simple; image.preserveAspect = true; image.color = Color.white; image.enabled = true; image.raycastTarget = false; Stretch(image.rectTransform); }
        private static void Stretch(RectTransform rect)
        { rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.pivot = new Vector2(0.5f, 0.5f); rect.anchoredPosition = Vector2.zero; rect.sizeDelta = Vector2.zero; }
        private static void SetSprite(Image image, Sprite sprite, float alpha) { if (image == null) return; image.sprite = sprite; image.enabled = sprite != null; SetAlpha(image, alpha); }
        private static void SetAlpha(Image image, float alpha) { if (image == null) return; var color = image.color; color.a = alpha; image.color = color; }
        private void CaptureFlag(SceneLoader loader, string fieldName)
        { var field = AccessTools.Field(typeof(SceneLoader), fieldName); if (field != null && field.GetValue(loader) is bool value) this.originalFlags[fieldName] = value; }
        private static void SetFlag(SceneLoader loader, string fieldName, bool value) { AccessTools.Field(typeof(SceneLoader), fieldName)?.SetValue(loader, value); }
        private void DisableObject(SceneLoader loader, string fieldName)
        { var field = AccessTools.Field(typeof(SceneLoader), fieldName); var logo = field?.GetValue(loader) as GameObject; if (logo == null) return; this.originalLogoActivity[fieldName] = logo.activeSelf; logo.SetActive(false); }
        private static void DestroyOwnedObject(Component component) { if (component != null) UnityEngine.Object.Destroy(component.gameObject); }
        private bool CanApply() { return this.config.Enabled.Value && this.config.LoadingEnabled.Value; }
        /// <summary>
        /// currentIndex is always kept below Count by the modulo in the rotation, and Arm resets
        /// it to 0.
        /// </summary>
        private Sprite CurrentSprite() { return this.sequence.Count == 0 ? null : this.sequence[this.currentIndex]; }

        /// <summary>
        /// Looks first for a child named Bkg under the game logo's parent, then falls back to the
        /// background image of the loader's loading indicator. Returns null when neither is found.
        /// </summary>
        private static Image FindSceneLoaderBackground(SceneLoader loader)
        {
            var logoField = AccessTools.Field(typeof(SceneLoader), "gameLogo");
            var logo = logoField?.GetValue(loader) as GameObject;
            var bkg = logo != null && logo.transform.parent != null ? logo.transform.parent.Find("Bkg") : null;
            var image = bkg != null ? bkg.GetComponent<Image>() : null;
            if (image != null) return image;
            var indicatorField = AccessTools.Field(typeof(SceneLoader), "loadingIndicator");
            var indicator = indicatorField?.GetValue(loader) as LoadingIndicator;
            if (indicator == null) return null;
            var backgroundField = AccessTools.Field(typeof(LoadingIndicator), "m_background");
            return backgroundField?.GetValue(indicator) as Image;
        }
    }
}
