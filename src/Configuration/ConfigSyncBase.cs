using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Belriro.Common.Abstractions;

namespace Belriro.Common.Managers.Configuration;

/// <summary>
/// The settings every Belriro mod has, bound from the mod's own config file. The telemetry choices
/// are kept alike in the configs of all loaded Belriro mods, whichever copy of this class they use.
/// </summary>
internal class ConfigSyncBase
{
    private const string LoggingSection = "Logging";
    private const string TelemetrySection = "Telemetry";

    public static ConfigEntry<bool> LoggingEnabled;
    public static ConfigEntry<LogLevel> LogLevel;
    public static ConfigEntry<bool> EnableAnonymousTelemetry;
    public static ConfigEntry<bool> SendErrorReports;

    /// <summary>
    /// Telemetry is opt-in, error reports are on unless turned off, as TelemetryManager's fallbacks
    /// have it.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        LoggingEnabled = config.Bind(LoggingSection, nameof(LoggingEnabled), true, "Write this mod's log lines (Message lines are always written).");
        LogLevel = config.Bind(LoggingSection, nameof(LogLevel), Managers.LogLevel.Info, "The lowest level written: Debug, Info, Warning, Error or Fatal.");
        EnableAnonymousTelemetry = config.Bind(TelemetrySection, nameof(EnableAnonymousTelemetry), false, "Send anonymous usage telemetry for Belriro mods.");
        SendErrorReports = config.Bind(TelemetrySection, nameof(SendErrorReports), true, "Send anonymous error reports when a Belriro mod fails.");
    }

    public static void SyncTelemetryAcrossConfigs(bool value) => SyncAcrossConfigs(nameof(EnableAnonymousTelemetry), false, value);

    public static void SyncErrorReportsAcrossConfigs(bool value) => SyncAcrossConfigs(nameof(SendErrorReports), true, value);

    private static void SyncAcrossConfigs(string key, bool defaultValue, bool value)
    {
        var plugins = BelriroModBase.GetSharedActivePlugins();
        List<BaseUnityPlugin> snapshot;
        lock (plugins) snapshot = new List<BaseUnityPlugin>(plugins);
        foreach (var plugin in snapshot)
        {
            // Bind hands back the entry that the mod bound already.
            if (plugin != null) plugin.Config.Bind(TelemetrySection, key, defaultValue).Value = value;
        }
    }
}
