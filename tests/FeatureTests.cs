using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// One test for each thing the plug-in does, through the plug-in as the host starts it.
/// </summary>
public class FeatureTests
{
    [Fact]
    public void LoadsBindsPatchesAndUnloads()
    {
        using Session session = new Session();
        string config = File.ReadAllText(session.ConfigPath);
        foreach (string line in new[] { "[Branding]", "[MainMenu]", "LogoEnabled = true", "[Loading]", "Enabled = true", "ImageIntervalSeconds = 4", "FadeDurationSeconds = 0.5", "[Startup]", "SkipIntro = true" })
        {
            Assert.Contains(line, config);
        }
        Assert.Contains("[Info:LantaDex] [LantaDex] LantaDex v0.1.2 loaded", session.Log);
        Assert.Equal(16, Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains("evtavel.lantadex")));
        Assert.DoesNotContain("Patch target not found", session.Log);

        FejdStartup startup = session.Boot();
        Sprite logo = Session.Find(startup, "Logo").sprite;
        startup.OnWorldStart();
        session.StartLoader(out Image background);
        session.Unload();

        Assert.Equal("Bkg", background.name);
        Assert.Equal("native_loading_background", background.sprite.name);
        Assert.True(logo == null);
        Assert.False(Harmony.HasAnyPatches("evtavel.lantadex"));
        FejdStartup unpatched = session.Boot();
        Assert.Equal("native_title", Session.SpriteOf(unpatched, "Logo"));
        Assert.Contains("[Game] Intro cinematic playing", session.Log);
    }

    [Theory]
    [InlineData("[Branding]\nEnabled = false", false, false, false)]
    [InlineData("[MainMenu]\nLogoEnabled = false", false, true, false)]
    [InlineData("[Loading]\nEnabled = false", true, false, false)]
    [InlineData("[Startup]\nSkipIntro = false", true, true, true)]
    public void EditedSettingsAreReadAtTheNextLoad(string config, bool menuBranded, bool loadingBranded, bool introPlays)
    {
        using Session session = new Session();
        session.Reload(config);
        FejdStartup startup = session.Boot();
        Assert.Equal(menuBranded ? "main_logo.png" : "native_title", Session.SpriteOf(startup, "Logo"));
        Assert.Equal(introPlays, session.Log.Contains("[Game] Intro cinematic playing"));
        Assert.Equal(!introPlays, session.Log.Contains("Startup intro playback prevented"));
        startup.OnWorldStart();
        session.StartLoader(out Image background);
        Assert.Equal(loadingBranded ? "loading_01.png" : "native_loading_background", background.sprite.name);
    }

    [Fact]
    public void SkipsTheIntro()
    {
        using Session session = new Session();
        FejdStartup startup = session.Boot();
        session.Boot();

        Assert.False(startup.m_firstStartup);
        Assert.False(startup.TryPlayIntroCinematic().MoveNext());
        Assert.Equal(1, session.Count("Startup intro playback prevented"));
        Assert.DoesNotContain("[Game] Intro cinematic playing", session.Log);
    }

    [Fact]
    public void BrandsTheMainMenu()
    {
        using Session session = new Session();
        FejdStartup startup = session.Boot();

        Image logo = Session.Find(startup, "Logo");
        Assert.Equal("main_logo.png", logo.sprite.name);
        Assert.Equal((820f, 307.5f), (logo.rectTransform.sizeDelta.x, logo.rectTransform.sizeDelta.y));
        Assert.Equal((0.5f, 1f, 0.5f, 1f), (logo.rectTransform.anchorMin.x, logo.rectTransform.anchorMin.y, logo.rectTransform.pivot.x, logo.rectTransform.pivot.y));
        Assert.False(Session.Find(startup, "Logo_Glow").enabled);
        Assert.True(Session.Find(startup, "StartButton").enabled);
        Image subtitle = Session.Find(startup, "LantaDex.SubtitleLogo");
        Assert.Equal("subtitle_logo.png", subtitle.sprite.name);
        Assert.Same(logo.transform.parent, subtitle.transform.parent);

        startup.OnJoinStart();
        Assert.False(logo.enabled);
        startup.OnConnectionFailedOk();
        Assert.True(logo.enabled);
        Assert.Single(startup.GetComponentsInChildren<Image>(true), image => image.name == "LantaDex.SubtitleLogo");
    }

    [Fact]
    public void RotatesTheLoadingScreenAndRestoresIt()
    {
        using Session session = new Session();
        File.WriteAllText(Path.Combine(session.Assets, "Loading", "broken.png"), "not an image");
        File.WriteAllText(Path.Combine(session.Assets, "Loading", "notes.txt"), "not an image");
        FejdStartup startup = session.Boot();
        startup.OnWorldStart();
        Assert.False(Session.Find(startup, "Logo").enabled);
        SceneLoader loader = session.StartLoader(out Image native);

        Assert.Contains("Failed to load image: broken.png", session.Log);
        Assert.Contains("Loading images discovered: 2", session.Log);
        Image[] layers = native.transform.parent.GetComponentsInChildren<Image>(true).Take(3).ToArray();
        Assert.Equal(new[] { "LantaDex.BlackBackground", "BackgroundA", "BackgroundB" }, layers.Select(image => image.name));
        Assert.Equal(0f, layers[0].color.r);
        Assert.Equal(("loading_01.png", 1f), (native.sprite.name, native.color.a));
        Assert.False(loader.gameLogo.activeSelf || loader.coffeeStainLogo.activeSelf || loader.ironGateLogo.activeSelf);
        Assert.False(loader._showLogos || loader._showSaveNotification || loader._showHealthWarning);

        Session.Seconds(4.25f);
        Assert.Equal("loading_02.png", layers[2].sprite.name);
        Assert.InRange(layers[2].color.a, 0.1f, 0.9f);
        Assert.InRange(native.color.a, 0.1f, 0.9f);
        Session.Seconds(1f);
        Assert.Equal((0f, 1f), (native.color.a, layers[2].color.a));
        Session.Seconds(4f);
        Assert.Equal(("loading_01.png", 1f), (native.sprite.name, native.color.a));

        Hud hud = session.Spawn<Hud>();
        Assert.Equal(("Bkg", "native_loading_background", Image.Type.Sliced, 0), (native.name, native.sprite.name, native.type, native.transform.GetSiblingIndex()));
        Assert.True(loader.gameLogo.activeSelf && loader._showLogos && loader._showHealthWarning);
        Assert.Null(Session.Find(loader, "BackgroundB"));
        Assert.Equal("loading_01.png", hud.m_loadingImage.sprite.name);
        UnityEngine.Object.Destroy(loader.gameObject);
        session.Spawn<Player>().OnSpawned();

        Image image = hud.m_loadingImage;
        Assert.Equal(("LoadingImage", "native_hud_loading", 1f, true, 0), (image.name, image.sprite.name, image.color.a, image.enabled, image.transform.GetSiblingIndex()));
        Assert.Single(hud.GetComponentsInChildren<Image>(true));
    }

    [Theory]
    [InlineData("ShowConnectError")]
    [InlineData("OnAbort")]
    [InlineData("OnConnectionFailedOk")]
    [InlineData("Logout")]
    [InlineData("GameDestroyed")]
    public void CancelsLoadingAndRestoresTheScreen(string step)
    {
        using Session session = new Session();
        FejdStartup startup = session.Boot();
        Game game = session.Spawn<Game>();
        startup.OnJoinStart();
        SceneLoader loader = session.StartLoader(out Image native);

        switch (step)
        {
            case "ShowConnectError": startup.ShowConnectError(); break;
            case "OnAbort": startup.OnAbort(); break;
            case "OnConnectionFailedOk": startup.OnConnectionFailedOk(); break;
            case "Logout": game.Logout(); break;
            default: UnityEngine.Object.Destroy(game.gameObject); break;
        }

        Assert.Equal(("Bkg", "native_loading_background"), (native.name, native.sprite.name));
        Assert.Null(Session.Find(loader, "LantaDex.BlackBackground"));
        Assert.Contains("State WORLD_LOADING -> WAITING_FOR_MAIN_MENU", session.Log);
        Assert.Equal(step == "OnConnectionFailedOk", Session.Find(startup, "Logo").enabled);
    }
}
