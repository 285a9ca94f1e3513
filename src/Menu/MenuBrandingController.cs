/*
 * Replaces the main menu's logo with a loaded sprite and adds a separate subtitle image beneath
 * it. BeginApply tries at once; if the menu or a logo candidate is not ready, it starts a
 * coroutine on the supplied runner that retries once per frame for a bounded number of frames. The
 * logo is found by scoring every Image, RawImage and SpriteRenderer under the menu and the startup
 * object by keywords in its name, asset name and hierarchy path. The chosen target and the created
 * subtitle stay cached across calls: Reset drops them and destroys the subtitle, while Hide only
 * disables them. Flags keep each log message to once per apply cycle, and a stopwatch reports the
 * time to the first completed or abandoned attempt once per controller.
 */
using LantaDex.Assets;
using LantaDex.Config;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace LantaDex.Menu
{
    internal sealed class MenuBrandingController
    {
        /// <summary>
        /// Upper bound on retry frames; at 60 frames per second, 180 frames is about three seconds
        /// before acquisition gives up.
        /// </summary>
        private const int MaxAcquisitionFrames = 180;
        private readonly BrandingConfig config;
        private readonly BrandingAssetCache assets;
        private readonly MonoBehaviour runner;
        private readonly Action<string> log;
        /// <summary>
        /// The existing menu component chosen as the logo; it is kept between calls and reused
        /// while IsUsableTarget finds it still under the current main menu.
        /// </summary>
        private Component nativeTarget;
        /// <summary>
        /// The subtitle Image this controller creates; it is owned here and destroyed in Reset.
        /// </summary>
        private Image subtitleTarget;
        private Coroutine acquisition;
        /// <summary>
        /// Instance ID of the startup object for the current apply cycle; the coroutine receives a
        /// copy and stops once its startup object is gone.
        /// </summary>
        private int startupId;
        /// <summary>
        /// These one-shot log flags are cleared by BeginApply and Reset, so each apply cycle logs
        /// each message at most once.
        /// </summary>
        private bool targetLogged;
        private bool mainSuccessLogged;
        private bool subtitleSuccessLogged;
        private bool targetFailureLogged;
        /// <summary>
        /// Never cleared, so the startup timing is measured and logged at most once for the
        /// controller's lifetime.
        /// </summary>
        private bool performanceLogged;
        /// <summary>
        /// Started on the first BeginApply and set back to null once logged, which also keeps later
        /// BeginApply calls from restarting it.
        /// </summary>
        private Stopwatch initializationWatch;

        internal MenuBrandingController(BrandingConfig brandingConfig, BrandingAssetCache assetLoader, MonoBehaviour coroutineRunner, Action<string> logger)
        {
            config = brandingConfig;
            assets = assetLoader;
            runner = coroutineRunner;
            log = logger;
        }

        /// <summary>
        /// Any running acquisition is cancelled first, so two coroutines never write the same
        /// cached fields at once.
        /// </summary>
        internal void BeginApply(FejdStartup startup)
        {
            Cancel();
            if (!performanceLogged && initializationWatch == null)
            {
                initializationWatch = Stopwatch.StartNew();
            }
            // When branding or the logo is switched off, or there is no startup object, the timing
            // is closed out right away so the measurement still ends.
            if (!config.Enabled.Value || !config.LogoEnabled.Value || startup == null)
            {
                CompletePerformanceMeasurement();
                return;
            }
            startupId = startup.GetInstanceID();
            targetLogged = false;
            mainSuccessLogged = false;
            subtitleSuccessLogged = false;
            targetFailureLogged = false;
            // TryApply returns true only when both the main logo and the subtitle were applied, so
            // a partial result still hands retrying to the coroutine.
            if (!TryApply(startup))
            {
                acquisition = runner.StartCoroutine(AcquireWhenAvailable(startup, startupId));
            }
        }

        /// <summary>
        /// The native logo component is only forgotten, not restored, so the sprite it was given
        /// stays in place; only the subtitle object is destroyed.
        /// </summary>
        internal void Reset()
        {
            Cancel();
            if (subtitleTarget != null)
            {
                UnityEngine.Object.Destroy(subtitleTarget.gameObject);
            }
            nativeTarget = null;
            subtitleTarget = null;
            startupId = 0;
            targetLogged = false;
            mainSuccessLogged = false;
            subtitleSuccessLogged = false;
            targetFailureLogged = false;
        }

        /// <summary>
        /// Stops the pending acquisition, if any, and clears the handle; with nothing running it
        /// only clears the field.
        /// </summary>
        internal void Cancel()
        {
            if (acquisition != null && runner != null)
            {
                runner.StopCoroutine(acquisition);
            }
            acquisition = null;
        }

        /// <summary>
        /// Disables rather than destroys, so a later BeginApply can reuse both cached targets, and
        /// ApplyLogo and ApplySubtitle turn them back on.
        /// </summary>
        internal void Hide()
        {
            Cancel();
            SetComponentEnabled(nativeTarget, false);
            if (subtitleTarget != null)
            {
                subtitleTarget.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The yield comes before each attempt, so the first retry runs on the frame after
        /// BeginApply's immediate attempt failed, and at most 180 retries are made.
        /// </summary>
        private IEnumerator AcquireWhenAvailable(FejdStartup startup, int expectedId)
        {
            for (int frame = 0; frame < MaxAcquisitionFrames; frame++)
            {
                // A destroyed startup object compares equal to null under Unity's overloaded
                // equality, which ends the loop early.
                if (startup == null || startup.GetInstanceID() != expectedId)
                {
                    break;
                }
                yield return null;
                if (TryApply(startup))
                {
                    acquisition = null;
                    yield break;
                }
            }
            // Reached both on timeout and on an early break; either way the failure is logged and
            // the timing is closed out.
            acquisition = null;
            log("[LantaDex] Main logo target not found after bounded SetupGui acquisition.");
            if (!targetFailureLogged)
            {
                targetFailureLogged = true;
                log("[LantaDex] Target UI not found");
            }
            CompletePerformanceMeasurement();
        }

        /// <summary>
        /// Reads the private m_mainMenu field by reflection and returns false when the field is
        /// missing, the menu is unset or it is inactive in the hierarchy.
        /// </summary>
        private bool TryApply(FejdStartup startup)
        {
            FieldInfo field = AccessTools.Field(typeof(FejdStartup), "m_mainMenu");
            GameObject mainMenu = field == null ? null : field.GetValue(startup) as GameObject;
            if (mainMenu == null || !mainMenu.activeInHierarchy)
            {
                return false;
            }
            // The candidate search over the whole menu runs only when the cached target is gone or
            // no longer lies under this menu.
            if (!IsUsableTarget(nativeTarget, mainMenu.transform))
            {
                nativeTarget = FindLogoTarget(startup, mainMenu);
            }
            if (nativeTarget == null)
            {
                return false;
            }
            Sprite mainLogo = assets.GetMainLogo();
            Sprite subtitleLogo = assets.GetSubtitleLogo();
            // With neither sprite loaded there is nothing to apply; returning false keeps the
            // coroutine polling until its frame limit.
            if (mainLogo == null && subtitleLogo == null)
            {
                return false;
            }
            if (!targetLogged)
            {
                targetLogged = true;
                log("[LantaDex] Target UI found: " + FullPath(nativeTarget.transform) + " [" + nativeTarget.GetType().Name + "] asset=" + AssetName(nativeTarget));
            }
            // Layout and the suppression of other logo layers run only when the main sprite was
            // actually applied.
            bool mainApplied = mainLogo != null && ApplyLogo(nativeTarget, mainLogo);
            if (mainApplied)
            {
                ConfigureMainLayout(nativeTarget);
                // The subtitle child's name contains "logo", so it can be disabled here as well;
                // ApplySubtitle runs afterwards and enables it again, so this order matters.
                DisableCompetingLogoLayers(mainMenu.transform, nativeTarget);
                if (!mainSuccessLogged)
                {
                    mainSuccessLogged = true;
                    log("[LantaDex] Main logo replaced successfully");
                }
            }
            bool subtitleApplied = subtitleLogo != null && ApplySubtitle(nativeTarget, subtitleLogo);
            if (subtitleApplied && !subtitleSuccessLogged)
            {
                subtitleSuccessLogged = true;
                log("[LantaDex] Subtitle logo created exactly once: " + FullPath(subtitleTarget.transform));
            }
            // Both parts must succeed for the cycle to count as done; with no subtitle sprite, for
            // example, every attempt returns false until the coroutine stops after 180 frames,
            // even though the main logo is already swapped.
            if (!mainApplied || !subtitleApplied)
            {
                return false;
            }
            CompletePerformanceMeasurement();
            return true;
        }

        /// <summary>
        /// Stops and logs the stopwatch once; later calls return at once because performanceLogged
        /// stays set and the watch is null.
        /// </summary>
        private void CompletePerformanceMeasurement()
        {
            if (performanceLogged || initializationWatch == null)
            {
                return;
            }
            initializationWatch.Stop();
            performanceLogged = true;
            log("[LantaDex] UI initialization: " + initializationWatch.ElapsedMilliseconds + " ms");
            initializationWatch = null;
        }

        /// <summary>
        /// Scores the menu subtree first, then the startup object's subtree, sharing one visited
        /// set so a component under both is scored once. A winner under 100 points is rejected: an
        /// active, large Image with no keyword match scores only 30 + 20 = 50 and yields null.
        /// </summary>
        private static Component FindLogoTarget(FejdStartup startup, GameObject mainMenu)
        {
            Component best = null;
            int bestScore = int.MinValue;
            HashSet<int> visited = new HashSet<int>();
            ScoreTree(mainMenu.transform, visited, ref best, ref bestScore);
            if (startup != null)
            {
                ScoreTree(startup.transform, visited, ref best, ref bestScore);
            }
            return bestScore < 100 ? null : best;
        }

        /// <summary>
        /// The true argument includes inactive children, so hidden logo objects are still
        /// considered.
        /// </summary>
        private static void ScoreTree(Transform root, HashSet<int> visited, ref Component best, ref int bestScore)
        {
            if (root == null)
            {
                return;
            }
            foreach (Image image in root.GetComponentsInChildren<Image>(true))
            {
                Score(image, visited, ref best, ref bestScore);
            }
            foreach (RawImage image in root.GetComponentsInChildren<RawImage>(true))
            {
                Score(image, visited, ref best, ref bestScore);
            }
            foreach (SpriteRenderer image in root.GetComponentsInChildren<SpriteRenderer>(true))
            {
                Score(image, visited, ref best, ref bestScore);
            }
        }

        /// <summary>
        /// Builds a lowercase "name|asset name|path" string and adds or subtracts fixed weights per
        /// keyword; only a strictly higher score replaces best, so on a tie the component scored
        /// earlier wins.
        /// </summary>
        private static void Score(Component component, HashSet<int> visited, ref Component best, ref int bestScore)
        {
            if (component == null || !visited.Add(component.GetInstanceID()))
            {
                return;
            }
            string name = (component.name ?? string.Empty).ToLowerInvariant();
            string asset = AssetName(component).ToLowerInvariant();
            string path = FullPath(component.transform).ToLowerInvariant();
            string identity = name + "|" + asset + "|" + path;
            int score = 0;
            if (identity.Contains("deepnorth") || identity.Contains("deep north"))
            {
                score += 350;
            }
            if (identity.Contains("valheim"))
            {
                score += 280;
            }
            // For example, an active Image named "Logo" whose path ends in "/Logo" with a 900 by
            // 300 rect scores 240 for the exact name, 180 for the path, 30 for being active and 20
            // for an area of 270000 over 10000, which is 470.
            if (name == "logo" || name == "logo_main" || name == "mainlogo")
            {
                score += 240;
            }
            if (name.Contains("mainlogo") || name.Contains("main_logo"))
            {
                score += 220;
            }
            if (identity.Contains("/logo/") || path.EndsWith("/logo"))
            {
                score += 180;
            }
            if (identity.Contains("title"))
            {
                score += 100;
            }
            if (component.gameObject.activeInHierarchy)
            {
                score += 30;
            }
            Image image = component as Image;
            if (image != null)
            {
                float area = image.rectTransform.rect.width * image.rectTransform.rect.height;
                if (area > 10000f)
                {
                    score += 20;
                }
            }
            // This 500-point penalty outweighs any single positive keyword (at most 350), so
            // loading screens, backgrounds, buttons and icons fall under the 100-point floor
            // unless several strong matches stack up.
            if (identity.Contains("loading") || identity.Contains("background") || identity.Contains("button") || identity.Contains("discord") || identity.Contains("party") || identity.Contains("icon"))
            {
                score -= 500;
            }
            if (identity.Contains("subtitle"))
            {
                score -= 80;
            }
            // Decorative effect layers are pushed down so they are not chosen over the logo they
            // surround.
            if (identity.Contains("ember") || identity.Contains("glow") || identity.Contains("particle"))
            {
                score -= 250;
            }
            if (score > bestScore)
            {
                bestScore = score;
                best = component;
            }
        }

        /// <summary>
        /// Each branch resets the tint to white and turns both the component and its GameObject on,
        /// undoing an earlier Hide. A RawImage gets only the sprite's texture. Any other component
        /// type returns false.
        /// </summary>
        private static bool ApplyLogo(Component target, Sprite logo)
        {
            Image image = target as Image;
            if (image != null)
            {
                image.sprite = logo;
                image.type = Image.Type.Simple;
                image.preserveAspect = true;
                image.color = Color.white;
                image.enabled = true;
                image.gameObject.SetActive(true);
                return true;
            }
            RawImage raw = target as RawImage;
            if (raw != null)
            {
                raw.texture = logo.texture;
                raw.color = Color.white;
                raw.enabled = true;
                raw.gameObject.SetActive(true);
                return true;
            }
            SpriteRenderer renderer = target as SpriteRenderer;
            if (renderer != null)
            {
                renderer.sprite = logo;
                renderer.color = Color.white;
                renderer.enabled = true;
                renderer.gameObject.SetActive(true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pins the logo to the top centre of its parent, 30 units down, at 820 by 307.5 (an 8:3
        /// ratio). Targets without a RectTransform, such as a SpriteRenderer, keep their layout.
        /// </summary>
        private void ConfigureMainLayout(Component target)
        {
            RectTransform rect = target.transform as RectTransform;
            if (rect == null)
            {
                return;
            }
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -30f);
            rect.sizeDelta = new Vector2(820f, 307.5f);
            rect.localScale = Vector3.one;
        }

        /// <summary>
        /// Places the subtitle as a sibling of the main target. It reuses the cached Image, else a
        /// child found by the fixed name under the parent, and creates a new object only when
        /// neither exists, so repeated calls do not stack duplicates.
        /// </summary>
        private bool ApplySubtitle(Component mainTarget, Sprite subtitle)
        {
            Transform parent = mainTarget == null ? null : mainTarget.transform.parent;
            if (parent == null)
            {
                return false;
            }
            if (subtitleTarget == null || subtitleTarget.transform.parent != parent)
            {
                Transform existing = parent.Find("LantaDex.SubtitleLogo");
                subtitleTarget = existing == null ? null : existing.GetComponent<Image>();
                if (subtitleTarget == null)
                {
                    GameObject child = new GameObject("LantaDex.SubtitleLogo", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                    child.transform.SetParent(parent, false);
                    subtitleTarget = child.GetComponent<Image>();
                }
            }
            subtitleTarget.sprite = subtitle;
            subtitleTarget.type = Image.Type.Simple;
            subtitleTarget.preserveAspect = true;
            subtitleTarget.color = Color.white;
            // Raycasts are off, so the overlay does not take clicks meant for menu controls
            // beneath it.
            subtitleTarget.raycastTarget = false;
            subtitleTarget.enabled = true;
            subtitleTarget.gameObject.SetActive(true);
            RectTransform rect = subtitleTarget.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // At 650 by 216.667 (3:1) with its top edge at -315, it overlaps the lower 22.5 units
            // of the main logo, which ends at -337.5 when ConfigureMainLayout has run.
            rect.anchoredPosition = new Vector2(0f, -315f);
            rect.sizeDelta = new Vector2(650f, 216.667f);
            rect.localScale = Vector3.one;
            // Drawn last among its siblings, so it appears above them, including the main logo.
            subtitleTarget.transform.SetAsLastSibling();
            return true;
        }

        /// <summary>
        /// Toggles only the renderer component, not its GameObject; for null or other component
        /// types it does nothing.
        /// </summary>
        private static void SetComponentEnabled(Component target, bool enabled)
        {
            Image image = target as Image;
            if (image != null)
            {
                image.enabled = enabled;
                return;
            }
            RawImage raw = target as RawImage;
            if (raw != null)
            {
                raw.enabled = enabled;
                return;
            }
            SpriteRenderer renderer = target as SpriteRenderer;
            if (renderer != null)
            {
                renderer.enabled = enabled;
            }
        }

        /// <summary>
        /// Disables, not destroys, every other Image, RawImage and SpriteRenderer under the logo's
        /// family root whose name or asset matches a branding keyword, so other layers stacked in
        /// that group stop drawing alongside the new logo.
        /// </summary>
        private static void DisableCompetingLogoLayers(Transform mainMenu, Component target)
        {
            Transform family = FindLogoFamilyRoot(mainMenu, target.transform);
            if (family == null)
            {
                return;
            }
            foreach (Image image in family.GetComponentsInChildren<Image>(true))
            {
                if (image != target && IsBrandingLayer(image))
                {
                    image.enabled = false;
                }
            }
            foreach (RawImage image in family.GetComponentsInChildren<RawImage>(true))
            {
                if (image != target && IsBrandingLayer(image))
                {
                    image.enabled = false;
                }
            }
            foreach (SpriteRenderer image in family.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (image != target && IsBrandingLayer(image))
                {
                    image.enabled = false;
                }
            }
        }

        /// <summary>
        /// Walks from the target up to, but not including, the menu and keeps the highest ancestor
        /// whose name contains "logo"; for Menu/LogoGroup/Logo/Image that is LogoGroup. With no
        /// match it falls back to the target's parent, which is outside the menu when the target is
        /// the menu itself.
        /// </summary>
        private static Transform FindLogoFamilyRoot(Transform mainMenu, Transform target)
        {
            Transform result = null;
            for (Transform current = target; current != null && current != mainMenu; current = current.parent)
            {
                string name = (current.name ?? string.Empty).ToLowerInvariant();
                if (name.Contains("logo"))
                {
                    result = current;
                }
            }
            return result ?? target.parent;
        }

        /// <summary>
        /// Matches on the component's name and asset name only, not its path, and with broader
        /// keywords than Score, including "subtitle", "ember" and "glow".
        /// </summary>
        private static bool IsBrandingLayer(Component component)
        {
            string identity = ((component.name ?? string.Empty) + "|" + AssetName(component)).ToLowerInvariant();
            return identity.Contains("logo") || identity.Contains("valheim") || identity.Contains("deepnorth") || identity.Contains("deep north") || identity.Contains("title") || identity.Contains("subtitle") || identity.Contains("ashlands") || identity.Contains("mistlands") || identity.Contains("ember") || identity.Contains("glow");
        }

        /// <summary>
        /// True for the menu itself or any descendant; a destroyed target compares equal to null
        /// and is rejected.
        /// </summary>
        private static bool IsUsableTarget(Component target, Transform mainMenu)
        {
            if (target == null || mainMenu == null)
            {
                return false;
            }
            return target.transform == mainMenu || target.transform.IsChildOf(mainMenu);
        }

        /// <summary>
        /// Returns an empty string for a missing asset or an unsupported component type, so callers
        /// can lowercase the result without null checks.
        /// </summary>
        private static string AssetName(Component component)
        {
            Image image = component as Image;
            if (image != null)
            {
                return image.sprite == null ? string.Empty : image.sprite.name ?? string.Empty;
            }
            RawImage raw = component as RawImage;
            if (raw != null)
            {
                return raw.texture == null ? string.Empty : raw.texture.name ?? string.Empty;
            }
            SpriteRenderer renderer = component as SpriteRenderer;
            if (renderer != null)
            {
                return renderer.sprite == null ? string.Empty : renderer.sprite.name ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Joins names from the scene root down with slashes, such as "Canvas/Menu/Logo", and
        /// returns "&lt;null&gt;" for a null input.
        /// </summary>
        private static string FullPath(Transform transform)
        {
            if (transform == null)
            {
                return "<null>";
            }
            string path = transform.name;
            for (Transform current = transform.parent; current != null; current = current.parent)
            {
                path = current.name + "/" + path;
            }
            return path;
        }
    }
}
