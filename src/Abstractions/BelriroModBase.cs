using System;
using System.Collections.Generic;
using BepInEx;
using Belriro.Common.Managers;
using Belriro.Common.Managers.Configuration;
using Belriro.Common.Managers.Splash;
using Belriro.Common.Managers.Telemetry;

namespace Belriro.Common.Abstractions;

/// <summary>
/// The plugin class that every Belriro mod derives from; BepInEx creates it and calls Awake. A mod
/// that overrides Awake calls base.Awake() first.
/// </summary>
internal abstract class BelriroModBase : BaseUnityPlugin, IPluginInfo
{
    private const string AppDomainActivePluginsKey = "Belriro_Shared_ActivePlugins";

    /// <summary>The plugin of this copy of the shared code.</summary>
    public static BelriroModBase ActivePlugin { get; private set; }

    protected ILogIt Log;

    public string PluginId => Info.Metadata.GUID;
    public string DisplayName => Info.Metadata.Name;
    public string Version => Info.Metadata.Version.ToString();

    /// <summary>
    /// One list for every copy in the process, kept in AppDomain data. Callers lock the list itself.
    /// </summary>
    public static List<BaseUnityPlugin> GetSharedActivePlugins()
    {
        var plugins = AppDomain.CurrentDomain.GetData(AppDomainActivePluginsKey) as List<BaseUnityPlugin>;
        if (plugins == null)
        {
            plugins = new List<BaseUnityPlugin>();
            AppDomain.CurrentDomain.SetData(AppDomainActivePluginsKey, plugins);
        }
        return plugins;
    }

    /// <summary>LogManager.Init throws, and so ends the start, when it refuses the mod.</summary>
    protected virtual void Awake()
    {
        ActivePlugin = this;
        var plugins = GetSharedActivePlugins();
        lock (plugins) plugins.Add(this);

        LogManager.Init(DisplayName, out Log);
        ConfigSyncBase.Bind(Config);

        var dossier = new ModSplashDossier(DisplayName, Version, this);
        TelemetryManager.Register(dossier);
        ModSplashManager.Register(dossier);
    }

    protected virtual void OnDestroy()
    {
        LogManager.Destroy();
    }
}
