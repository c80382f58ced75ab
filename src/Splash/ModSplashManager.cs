using System.Collections.Generic;
using Belriro.Common.Abstractions;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Belriro.Common.Managers.Splash;

/// <summary>
/// Keeps the dossiers of the mods that use this copy of the shared code and shows their startup
/// splash once the main menu is up (see SplashStartupRunner).
/// </summary>
internal static class ModSplashManager
{
    public static readonly ManualLogSource Logger = BepInEx.Logging.Logger.CreateLogSource(nameof(ModSplashManager));

    private static readonly List<ModSplashDossier> _dossiers = new();
    private static SplashStartupRunner _runner;

    /// <summary>Valheim runs its dedicated server in batch mode.</summary>
    public static bool IsDedicated() => Application.isBatchMode;

    /// <summary>Keeps the dossier; the first one spawns this copy's startup runner.</summary>
    public static void Register(ModSplashDossier dossier)
    {
        if (dossier == null) return;
        _dossiers.Add(dossier);

        if (_runner != null) return;
        var runnerObject = new GameObject("_BelriroSplashStartupRunner");
        Object.DontDestroyOnLoad(runnerObject);
        _runner = runnerObject.AddComponent<SplashStartupRunner>();
    }

    /// <summary>Queues one splash for each registered mod still in the shared active list on a new modal and shows the first.</summary>
    public static void CheckAndQueueStartupSplashes()
    {
        var plugins = BelriroModBase.GetSharedActivePlugins();
        List<ModSplashDossier> active;
        lock (plugins) active = _dossiers.FindAll(dossier => plugins.Contains(dossier.PluginInfo as BaseUnityPlugin));
        if (active.Count == 0) return;

        var modalObject = new GameObject("_BelriroSplashModal");
        Object.DontDestroyOnLoad(modalObject);
        var modal = modalObject.AddComponent<SplashModalComponent>();
        foreach (var dossier in active)
        {
            modal.Enqueue(dossier);
        }
        Logger.LogDebug($"Queued {active.Count} startup splash(es).");
        modal.ShowNext();
    }
}
