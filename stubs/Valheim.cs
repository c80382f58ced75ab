// Stand-in for Valheim's game types (global namespace), which no registry serves: only the members
// that Belriro.Common calls and patches. The patched methods are never inlined, so Harmony's
// postfixes run.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The main menu scene's controller; its menu becomes active a second after it wakes.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup m_instance;
    public GameObject m_mainMenu;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        m_mainMenu = new GameObject("MainMenu");
        m_mainMenu.SetActive(false);
    }

    private void Start() => StartCoroutine(ShowMenu());

    private IEnumerator ShowMenu()
    {
        yield return new WaitForSeconds(1f);
        m_mainMenu.SetActive(true);
    }
}

public class Player : MonoBehaviour
{
    /// <summary>The player of this client, set by the game when it spawns.</summary>
    public static Player m_localPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }
}

/// <summary>The network session; none exists in the main menu.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;

    public bool IsServer() => m_isServer;
}

public static class Version
{
    public const int m_major = 0;
    public const int m_minor = 220;
    public const int m_patch = 5;

    public static string GetVersionString(bool includeMercurialHash = false) => $"{m_major}.{m_minor}.{m_patch}";
}
