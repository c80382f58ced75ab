using System.Collections.Generic;
using UnityEngine;

namespace Belriro.Common.Managers.Splash;

/// <summary>
/// Shows the queued startup splashes one at a time: the mod's name and version and a button that
/// closes it and shows the next. It destroys itself once its queue is empty.
/// </summary>
internal class SplashModalComponent : MonoBehaviour
{
    public const string CloseButtonLabel = "OK";

    private readonly Queue<ModSplashDossier> _queue = new();
    private ModSplashDossier _current;

    public void Enqueue(ModSplashDossier dossier) => _queue.Enqueue(dossier);

    public void ShowNext()
    {
        if (_queue.Count > 0)
        {
            _current = _queue.Dequeue();
            return;
        }
        _current = null;
        Destroy(gameObject);
    }

    private void OnGUI()
    {
        if (_current == null) return;

        var window = new Rect(0f, 0f, 420f, 160f);
        GUI.Box(window, "Belriro");
        GUI.Label(new Rect(20f, 40f, 380f, 40f), $"{_current.ModName} v{_current.Version}");
        if (GUI.Button(new Rect(160f, 100f, 100f, 40f), CloseButtonLabel))
        {
            ShowNext();
        }
    }
}
