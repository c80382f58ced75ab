using Belriro.Common.Abstractions;

namespace Belriro.Common.Managers.Splash;

/// <summary>What the startup splash shows of one mod, and who it is.</summary>
internal class ModSplashDossier
{
    public ModSplashDossier(string modName, string version, IPluginInfo pluginInfo)
    {
        ModName = modName;
        Version = version;
        PluginInfo = pluginInfo;
    }

    public string ModName { get; }
    public string Version { get; }
    public IPluginInfo PluginInfo { get; }
}
