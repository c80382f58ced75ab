namespace Belriro.Common.Abstractions;

/// <summary>
/// A mod's identity. The assembly of the implementing object is matched against stack frames, so
/// the mod's plugin object itself implements it.
/// </summary>
internal interface IPluginInfo
{
    string PluginId { get; }
    string DisplayName { get; }
    string Version { get; }
}
