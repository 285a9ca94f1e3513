// Stand-in for the game's own classes that the plug-in patches and reads. Each builds, when it
// wakes, the screen objects the plug-in looks for, with named native sprites; the handlers are
// plain. Patched methods are kept out of line, so a caller never inlines past a patch.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public bool m_firstStartup = true;
    public GameObject m_mainMenu;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_mainMenu = StandInUi.Node("MainMenu", transform, 1920f, 1080f);
        m_mainMenu.SetActive(false);
        Transform logo = StandInUi.Node("LogoGroup", m_mainMenu.transform, 900f, 400f).transform;
        StandInUi.Picture("Logo", logo, "native_title", Image.Type.Simple, 800f, 300f);
        StandInUi.Picture("Logo_Glow", logo, "native_title_glow", Image.Type.Simple, 800f, 300f);
        StandInUi.Picture("StartButton", m_mainMenu.transform, "native_button", Image.Type.Sliced, 300f, 60f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        StartCoroutine(TryPlayIntroCinematic());
        SetupGui();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupGui() { m_mainMenu.SetActive(true); }

    /// <summary>
    /// Plays the intro on the first start only.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator TryPlayIntroCinematic()
    {
        if (!m_firstStartup)
        {
            yield break;
        }
        Console.WriteLine("[Game] Intro cinematic playing");
        yield return new WaitForSecondsRealtime(5f);
        m_firstStartup = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWorldStart() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnJoinStart() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAbort() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConnectionFailedOk() { }
}

public class SceneLoader : MonoBehaviour
{
    public bool _showLogos = true;
    public bool _showSaveNotification = true;
    public bool _showHealthWarning = true;
    public GameObject gameLogo;
    public GameObject coffeeStainLogo;
    public GameObject ironGateLogo;
    public LoadingIndicator loadingIndicator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Transform canvas = StandInUi.Node("Canvas", transform, 1920f, 1080f).transform;
        StandInUi.Picture("Bkg", canvas, "native_loading_background", Image.Type.Sliced, 1920f, 1080f);
        gameLogo = StandInUi.Picture("GameLogo", canvas, "native_game_logo", Image.Type.Simple, 600f, 200f).gameObject;
        coffeeStainLogo = StandInUi.Picture("PublisherLogo", canvas, "native_publisher_logo", Image.Type.Simple, 200f, 100f).gameObject;
        ironGateLogo = StandInUi.Picture("StudioLogo", canvas, "native_studio_logo", Image.Type.Simple, 200f, 100f).gameObject;
        loadingIndicator = StandInUi.Node("LoadingIndicator", canvas, 1920f, 1080f).AddComponent<LoadingIndicator>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

public class LoadingIndicator : MonoBehaviour
{
    public Image m_background;

    private void Awake()
    {
        m_background = StandInUi.Picture("Background", transform, "native_indicator_background", Image.Type.Sliced, 1920f, 1080f);
    }
}

public class Hud : MonoBehaviour
{
    public Image m_loadingImage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Transform canvas = StandInUi.Node("Canvas", transform, 1920f, 1080f).transform;
        m_loadingImage = StandInUi.Picture("LoadingImage", canvas, "native_hud_loading", Image.Type.Sliced, 1920f, 1080f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

public class Player : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }
}

public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

internal static class StandInUi
{
    internal static GameObject Node(string name, Transform parent, float width, float height)
    {
        GameObject node = new GameObject(name, typeof(RectTransform));
        node.transform.SetParent(parent, false);
        ((RectTransform)node.transform).sizeDelta = new Vector2(width, height);
        return node;
    }

    internal static Image Picture(string name, Transform parent, string spriteName, Image.Type type, float width, float height)
    {
        Image image = Node(name, parent, width, height).AddComponent<Image>();
        image.sprite = Sprite.Create(new Texture2D((int)width, (int)height, TextureFormat.RGBA32, false), new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
        image.sprite.name = spriteName;
        image.type = type;
        return image;
    }
}
