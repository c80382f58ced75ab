/*
 * Before handing out a logger, Init(pluginName, out logger) inspects the splash and telemetry
 * types for Harmony patches or very short IL bodies. If it finds one, it logs the reason once,
 * unregisters the plugin and throws, so startup stops. Otherwise it creates the shared LogManager
 * singleton and returns a named logger from GetLogger. LogManager keeps one Logger per name,
 * GetLogger returns null until Init has run, and Destroy detaches every log source. Each Logger
 * wraps a BepInEx log source, filters messages by the configured level and prefixes them with the
 * caller's type and method.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Belriro.Common.Abstractions;
using Belriro.Common.Managers.Configuration;
using Belriro.Common.Managers.Splash;
using Belriro.Common.Managers.Telemetry;

namespace Belriro.Common.Managers;

internal class LogManager
{
    /// <summary>
    /// Keyed by logger name; GetLogger reuses an existing entry, so each name maps to a single log
    /// source.
    /// </summary>
    private readonly Dictionary<string, Logger> _loggers = new();
    public static ILogIt Log;
    private static LogManager? _instance;
    /// <summary>
    /// Static, so the abort error is written at most once per process even if several plugins call
    /// Init with a name.
    /// </summary>
    private static bool _hasLoggedTamperAbort;

    /// <summary>
    /// IL bodies shorter than this many bytes are treated as altered.
    /// </summary>
    private const int MinExpectedIlLength = 10;
    /// <summary>
    /// DeclaredOnly keeps inherited members out, so only methods written on the guarded type itself
    /// are scanned.
    /// </summary>
    private const BindingFlags DeclaredMethodFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
    private const BindingFlags NestedTypeFlags = BindingFlags.Public | BindingFlags.NonPublic;

    public static void Init(string pluginName, out ILogIt logger)
    {
        string? tamperTarget = null;

        var guardedTypes = new List<Type>
        {
            typeof(ModSplashManager),
            typeof(SplashStartupRunner),
            typeof(SplashModalComponent)
        };
        // Nested types of SplashStartupRunner are added so their methods are scanned as well.
        guardedTypes.AddRange(typeof(SplashStartupRunner).GetNestedTypes(NestedTypeFlags));

        // Scanning stops at the first patched method; the inner break ends the method loop and the
        // condition ends the type loop.
        for (var t = 0; t < guardedTypes.Count && tamperTarget == null; t++)
        {
            var type = guardedTypes[t];
            foreach (var method in type.GetMethods(DeclaredMethodFlags))
            {
                // Abstract and open generic methods are skipped because neither is a single
                // concrete method to inspect.
                if (method.IsAbstract || method.ContainsGenericParameters)
                    continue;

                var info = HarmonyLib.Harmony.GetPatchInfo(method);
                // Any prefix, postfix, transpiler or finalizer counts as tampering; patch info
                // with all four lists empty passes.
                if (info is not null && (info.Prefixes.Count > 0 || info.Postfixes.Count > 0 || info.Transpilers.Count > 0 || info.Finalizers.Count > 0))
                {
                    var owners = string.Join(", ", info.Owners);
                    tamperTarget = $"{type.Name}.{method.Name} (owner: {owners})";
                    break;
                }
            }
        }

        if (tamperTarget == null)
        {
            // Runs only when no patch was found; this method is checked by IL length rather than
            // by patch info.
            var checkStartupSplashes = AccessTools.DeclaredMethod(typeof(ModSplashManager), "CheckAndQueueStartupSplashes");
            var body = checkStartupSplashes?.GetMethodBody()?.GetILAsByteArray();
            if (checkStartupSplashes is null || body is null || body.Length < MinExpectedIlLength)
            {
                tamperTarget = "ModSplashManager.CheckAndQueueStartupSplashes (method missing or altered)";
            }
        }

        if (tamperTarget == null)
        {
            // A missing method, a patch, or an IL body shorter than MinExpectedIlLength each yield
            // a distinct message, checked in that order.
            var sendEvents = AccessTools.DeclaredMethod(typeof(TelemetryManager), "SendEventsAsync");

            if (sendEvents is null)
            {
                tamperTarget = "TelemetryManager.SendEventsAsync (method missing)";
            }
            else
            {
                var sendInfo = HarmonyLib.Harmony.GetPatchInfo(sendEvents);
                if (sendInfo is not null && (sendInfo.Prefixes.Count > 0 || sendInfo.Postfixes.Count > 0 || sendInfo.Transpilers.Count > 0 || sendInfo.Finalizers.Count > 0))
                {
                    var owners = string.Join(", ", sendInfo.Owners);
                    tamperTarget = $"TelemetryManager.SendEventsAsync (owner: {owners})";
                }
                else
                {
                    var sendBody = sendEvents.GetMethodBody()?.GetILAsByteArray();
                    if (sendBody is null || sendBody.Length < MinExpectedIlLength)
                    {
                        tamperTarget = "TelemetryManager.SendEventsAsync (method altered)";
                    }
                }
            }
        }

        if (tamperTarget is not null)
        {
            var abortMessage = $"Incompatible runtime patch detected on {tamperTarget}. " +
                               $"Refusing to load [{pluginName}]. Remove the conflicting mod or patcher to use this mod.";

            if (!_hasLoggedTamperAbort)
            {
                _hasLoggedTamperAbort = true;
                // A temporary source gives the error the plugin's name and is removed right after
                // logging, so it does not stay registered.
                var abortSource = BepInEx.Logging.Logger.CreateLogSource(pluginName);
                abortSource.LogError(abortMessage);
                BepInEx.Logging.Logger.Sources.Remove(abortSource);
            }

            if (BelriroModBase.ActivePlugin != null)
            {
                // Falls back to pluginName when the plugin info, metadata or GUID is null or the
                // GUID is empty.
                var guid = BelriroModBase.ActivePlugin.Info?.Metadata?.GUID is { Length: > 0 } g ? g : pluginName;
                Chainloader.PluginInfos.Remove(guid);
                var plugins = BelriroModBase.GetSharedActivePlugins();
                // The shared list is locked while edited; walking backwards lets RemoveAt run
                // without skipping entries, and every reference to the active plugin is removed.
                lock (plugins)
                {
                    for (var i = plugins.Count - 1; i >= 0; i--)
                    {
                        if (ReferenceEquals(plugins[i], BelriroModBase.ActivePlugin))
                        {
                            plugins.RemoveAt(i);
                        }
                    }
                }
                // Disabled first because Unity's Destroy takes effect later, not immediately.
                BelriroModBase.ActivePlugin.enabled = false;
                UnityEngine.Object.Destroy(BelriroModBase.ActivePlugin);
            }
            else
            {
                Chainloader.PluginInfos.Remove(pluginName);
            }

            logger = null!;
            // Throwing stops the calling plugin's startup after it has been unregistered.
            throw new InvalidOperationException(abortMessage);
        }

        // Init() returns early if the singleton exists, so later plugins share it.
        Init();
        // GetLogger cannot return null here, since Init() has just ensured _instance is set.
        logger = GetLogger(pluginName);
    }

    public static void Init()
    {
        if (_instance != null) // Already initialized
            return;

        _instance = new LogManager();

        // The core logger is assigned only on the first Init.
        Log = GetLogger("belriro.mod.core");
    }

    public static void Destroy()
    {
        if (_instance == null)
            return;

        // Removing Loggers
        foreach (var logger in _instance._loggers)
        {
            if (logger.Value is null)
                continue;

            logger.Value.Destroy();
        }

        // _instance remains set, so a later Init() returns early and GetLogger creates fresh
        // loggers on demand.
        _instance._loggers.Clear();
    }

    /// <summary>
    ///     Fetches an ILogger for logging events
    /// </summary>
    public static ILogIt? GetLogger(string pluginName)
    {
        // Callers get null if no Init has run yet.
        if (_instance == null)
            return null;

        if (_instance._loggers.ContainsKey(pluginName))
            return _instance._loggers[pluginName];

        _instance._loggers.Add(pluginName, new Logger(pluginName));

        return _instance._loggers[pluginName];
    }
}

/// <summary>
/// Wraps one BepInEx log source; Destroy unregisters it.
/// </summary>
internal class Logger : ILogIt
{
    private readonly ManualLogSource _logger;

    public Logger(string loggerName)
    {
        _logger = BepInEx.Logging.Logger.CreateLogSource(loggerName);
    }
    public void Destroy()
    {
        BepInEx.Logging.Logger.Sources.Remove(_logger);
    }

    public void Debug(string message)
    {
        // If either config entry is null, every message passes unfiltered; otherwise logging must
        // be enabled and the configured level must compare at or below this message's level. The
        // same rule applies to Info, Warning, Error and Fatal.
        if (ConfigSyncBase.LoggingEnabled is null || ConfigSyncBase.LogLevel is null ||
            (ConfigSyncBase.LoggingEnabled.Value && ConfigSyncBase.LogLevel.Value <= LogLevel.Debug))
            LogIt(BepInEx.Logging.LogLevel.Debug, message);
    }

    public void Info(string message)
    {
        if (ConfigSyncBase.LoggingEnabled is null || ConfigSyncBase.LogLevel is null ||
            (ConfigSyncBase.LoggingEnabled.Value && ConfigSyncBase.LogLevel.Value <= LogLevel.Info))
            LogIt(BepInEx.Logging.LogLevel.Info, message);
    }

    public void Message(string message)
    {
        // Message bypasses the config filter and is always logged.
        LogIt(BepInEx.Logging.LogLevel.Message, message);
    }

    public void Warning(string message)
    {
        if (ConfigSyncBase.LoggingEnabled is null || ConfigSyncBase.LogLevel is null ||
            (ConfigSyncBase.LoggingEnabled.Value && ConfigSyncBase.LogLevel.Value <= LogLevel.Warning))
            LogIt(BepInEx.Logging.LogLevel.Warning, message);
    }

    public void Error(string message)
    {
        if (ConfigSyncBase.LoggingEnabled is null || ConfigSyncBase.LogLevel is null ||
            (ConfigSyncBase.LoggingEnabled.Value && ConfigSyncBase.LogLevel.Value <= LogLevel.Error))
            LogIt(BepInEx.Logging.LogLevel.Error, message);
    }

    public void Fatal(string message)
    {
        if (ConfigSyncBase.LoggingEnabled is null || ConfigSyncBase.LogLevel is null ||
            (ConfigSyncBase.LoggingEnabled.Value && ConfigSyncBase.LogLevel.Value <= LogLevel.Fatal))
            LogIt(BepInEx.Logging.LogLevel.Fatal, message);
    }

    private void LogIt(BepInEx.Logging.LogLevel level, string message)
    {
        // Frame 0 is LogIt and frame 1 is the public level method, so frame 2 is the code that
        // called Debug, Info and the like; adding another wrapper layer would shift this.
        var calledFrom = new StackFrame(2).GetMethod().DeclaringType;
        var callerName = new StackFrame(2).GetMethod().Name;
        _logger.Log(level, $"[{calledFrom}.{callerName}] {message}");
    }
}
