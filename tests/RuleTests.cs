/*
 * Tests of the plug-in's rules, each in a fresh Session: a temporary game folder with the
 * placeholder art, the plug-in loaded and its log captured. Each test spawns game components,
 * steps the engine loop by frames or seconds, then checks sprite names and log text. A sprite
 * named after a file, such as "main_logo.png", means the plug-in's art was applied, while names
 * such as "native_title" mean the game's own art was kept.
 */
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The rules, branches and error paths that the plug-in's features rest on.
/// </summary>
public class RuleTests
{
    [Fact]
    public void MenuScoringPicksTheTitleOverLoadingBackgroundAndButtonImages()
    {
        using Session session = new Session();
        FejdStartup startup = session.Spawn<FejdStartup>();
        // The real title image, found by name under the menu.
        Image title = Session.Find(startup, "Logo");
        Image[] decoys = new Image[3];
        string[] panels = { "LoadingPanel", "Background", "PlayButton" };
        for (int i = 0; i < panels.Length; i++)
        {
            // Named, sized and drawn like the title, and scored before it, in a penalised panel.
            GameObject panel = new GameObject(panels[i], typeof(RectTransform));
            panel.transform.SetParent(startup.m_mainMenu.transform, false);
            // Moving each panel to index 0 places it ahead of the title in child order.
            panel.transform.SetSiblingIndex(0);
            decoys[i] = new GameObject("Logo", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            decoys[i].transform.SetParent(panel.transform, false);
            decoys[i].rectTransform.sizeDelta = title.rectTransform.sizeDelta;
            decoys[i].sprite = title.sprite;
        }
        // Two frames, as in Session.Boot, give the plug-in time to find and brand the menu.
        EngineLoop.Step(2);

        Assert.Equal("main_logo.png", title.sprite.name);
        // Every decoy must keep the native sprite, so only the title is branded.
        Assert.All(decoys, decoy => Assert.Equal("native_title", decoy.sprite.name));
    }

    [Fact]
    public void MenuRetriesEachFrameUntilTheLimit()
    {
        using Session session = new Session();
        FejdStartup late = session.Spawn<FejdStartup>();
        // An inactive menu is invisible to the plug-in's search, so the search keeps failing.
        late.gameObject.SetActive(false);
        EngineLoop.Step(100);
        Assert.Equal("native_title", Session.SpriteOf(late, "Logo"));
        late.gameObject.SetActive(true);
        // One frame after the menu turns active is enough, so retries are still running after 100
        // frames.
        EngineLoop.Step();
        Assert.Equal("main_logo.png", Session.SpriteOf(late, "Logo"));
        Assert.DoesNotContain("Target UI not found", session.Log);

        FejdStartup never = session.Spawn<FejdStartup>();
        never.gameObject.SetActive(false);
        // 181 frames is enough to pass the retry limit; the log check shows the give-up message is
        // written once, not on every later frame.
        EngineLoop.Step(181);
        Assert.Equal(1, session.Count("[LantaDex] Target UI not found"));
        Assert.Equal("native_title", Session.SpriteOf(never, "Logo"));
    }

    [Fact]
    public void BrokenLogoStaysNative()
    {
        using Session session = new Session();
        // Only the main logo is corrupt, so the subtitle must still load on its own.
        File.WriteAllText(Path.Combine(session.Assets, "Logo", "main_logo.png"), "not an image");
        FejdStartup startup = session.Boot();

        Assert.Contains("Failed to load image: main_logo.png", session.Log);
        Assert.Equal("native_title", Session.SpriteOf(startup, "Logo"));
        Assert.Equal("subtitle_logo.png", Session.SpriteOf(startup, "LantaDex.SubtitleLogo"));
    }

    [Fact]
    public void FailedLogoLoadIsTriedAgainWhileAFoundOneIsCached()
    {
        using Session session = new Session();
        string main = Path.Combine(session.Assets, "Logo", "main_logo.png");
        string subtitle = Path.Combine(session.Assets, "Logo", "subtitle_logo.png");
        // Hiding the file makes the first attempt fail with a not-found message.
        File.Move(main, main + ".away");
        FejdStartup startup = session.Boot();
        Assert.Contains("Logo file not found: " + main, session.Log);
        Assert.Equal("native_title", Session.SpriteOf(startup, "Logo"));

        File.Move(main + ".away", main);
        File.Delete(subtitle);
        // Returning to the menu after a failed connection runs the branding again.
        startup.OnConnectionFailedOk();

        // The main logo is back, so the earlier failure was not cached.
        Assert.Equal("main_logo.png", Session.SpriteOf(startup, "Logo"));
        // The subtitle file is deleted by now, yet it still shows, so the first result was cached.
        Assert.Equal("subtitle_logo.png", Session.SpriteOf(startup, "LantaDex.SubtitleLogo"));
        // The file was searched for once, which confirms the cache.
        Assert.Equal(1, session.Count("Logo file found: " + subtitle));
    }

    [Fact]
    public void LoadingRequestsAreIgnoredOnceLoadingOrActive()
    {
        using Session session = new Session();
        FejdStartup startup = session.Boot();
        startup.OnWorldStart();
        startup.OnJoinStart();
        session.StartLoader(out Image first);
        // A spawned player means the game is active, so the second join request comes while
        // active, not while loading.
        session.Spawn<Player>().OnSpawned();
        startup.OnJoinStart();
        session.StartLoader(out Image second);

        // Only the world start is logged; both join requests are ignored.
        Assert.Equal(1, session.Count("Entering world loading"));
        Assert.Equal("native_loading_background", first.sprite.name);
        Assert.Equal("native_loading_background", second.sprite.name);
    }

    [Fact]
    public void StaleLoaderDoesNotStripANewerStage()
    {
        using Session session = new Session();
        session.Boot().OnWorldStart();
        SceneLoader stale = session.StartLoader(out Image old);
        SceneLoader fresh = session.StartLoader(out Image current);
        // With a newer loader started, the older one is left native.
        Assert.Equal("native_loading_background", old.sprite.name);

        // Destroying the stale loader must not tear down what the fresh loader set up.
        Object.Destroy(stale.gameObject);

        // The fresh loader's native image is renamed and shows the first loading image.
        Assert.Equal(("BackgroundA", "loading_01.png"), (current.name, current.sprite.name));
        Assert.NotNull(Session.Find(fresh, "BackgroundB"));
    }

    [Fact]
    public void ReattachToTheSameOwnerIsIgnored()
    {
        using Session session = new Session();
        session.Boot().OnWorldStart();
        SceneLoader loader = session.StartLoader(out Image native);
        Image layer = Session.Find(loader, "BackgroundB");
        // Rounded to whole frames by Session.Seconds, so the clock is partway through a cycle when
        // Start runs again.
        Session.Seconds(4.25f);
        float alpha = native.color.a;
        // Calling the private Start by reflection attaches a second time to the same loader.
        typeof(SceneLoader).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(loader, null);

        Assert.True(layer != null);
        Assert.Same(layer, Session.Find(loader, "BackgroundB"));
        // The layer and the fade alpha must be unchanged after the second Start.
        Assert.Equal(alpha, native.color.a);
        Assert.False(loader._showLogos);
    }

    [Fact]
    public void IntervalIsFlooredAndZeroFadeSwapsAtOnce()
    {
        using Session session = new Session("[Loading]\nImageIntervalSeconds = 0\nFadeDurationSeconds = 0");
        session.Boot().OnWorldStart();
        float started = Time.unscaledTime;
        SceneLoader loader = session.StartLoader(out Image native);
        // The one-second bound stops the loop if the swap never happens.
        while (native.sprite.name == "loading_01.png" && Time.unscaledTime - started < 1f)
        {
            EngineLoop.Step();
            // With no fade, alpha stays full and the second layer is never shown.
            Assert.Equal(1f, native.color.a);
            Assert.False(Session.Find(loader, "BackgroundB").enabled);
        }
        Assert.Equal("loading_02.png", native.sprite.name);
        // The interval of zero is raised to a floor, so the swap comes after about 0.1 to 0.2
        // seconds, not on the next frame.
        Assert.InRange(Time.unscaledTime - started, 0.099f, 0.201f);
    }

    [Fact]
    public void LoaderWithoutBkgBrandsTheIndicatorBackground()
    {
        using Session session = new Session();
        session.Boot().OnWorldStart();
        SceneLoader loader = session.Spawn<SceneLoader>();
        // Bkg is destroyed before the first frame, so Start runs without it.
        Object.Destroy(Session.Find(loader, "Bkg").gameObject);
        EngineLoop.Step();

        Assert.Equal("loading_01.png", loader.loadingIndicator.m_background.sprite.name);
    }

    [Fact]
    public void LoadingStaysNativeWithoutUsableImages()
    {
        using Session session = new Session();
        foreach (string file in Directory.GetFiles(Path.Combine(session.Assets, "Loading")))
        {
            // Every loading image is corrupt, leaving no usable image.
            File.WriteAllText(file, "not an image");
        }
        session.Boot().OnWorldStart();
        SceneLoader loader = session.StartLoader(out Image native);

        Assert.Equal("native_loading_background", native.sprite.name);
        // With nothing to show, the loader keeps its logos.
        Assert.True(loader._showLogos);
    }
}
