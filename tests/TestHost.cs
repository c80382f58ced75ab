/*
 * Defines the two test mods and the TestHost base class that every test class derives from. Nearly
 * all state here is static (plugin lists, Harmony patches, telemetry flags, prefs and config
 * files), so tests run one at a time and each constructor resets that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Belriro.Collector;
using Belriro.Common.Abstractions;
using Belriro.Common.Managers;
using Belriro.Common.Managers.Configuration;
using Belriro.Common.Managers.Splash;
using Belriro.Common.Managers.Telemetry;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belriro.Common.Tests;

/// <summary>
/// Fail logs through Unity's error log from inside the mod's own code, which the telemetry error
/// hook reports with a location in this file.
/// </summary>
[BepInPlugin("belriro.test.alpha", "Test Alpha", "1.2.0")]
internal class AlphaMod : BelriroModBase
{
    public void Fail(string message) => UnityEngine.Debug.LogError(message);
}

[BepInPlugin("belriro.test.beta", "Test Beta", "2.0.1")]
internal class BetaMod : BelriroModBase { }

/// <summary>
/// Plays the host for each test: starts it from a new game (no objects, plugins, prefs, configs or
/// shared state), captures the console and collects telemetry on a local port.
/// </summary>
public abstract class TestHost : IDisposable
{
    public const string ForeignOwner = "test.foreign";
    /// <summary>
    /// One collector on one free port serves every test; only its Bodies list is cleared for each
    /// test.
    /// </summary>
    private static readonly TelemetryCollector Collector = new(FreePort());
    private readonly TextWriter _console = Console.Out;
    protected readonly StringWriter Output = new();

    protected TestHost()
    {
        EngineHost.Reset();
        Harmony.UnpatchID(ForeignOwner);
        Chainloader.PluginInfos.Clear();
        BelriroModBase.GetSharedActivePlugins().Clear();
        TelemetryManager.GetSharedEntries().Clear();
        // The telemetry patches are removed and _isHooked cleared below, so that EnsureHarmonyHook
        // installs the hooks anew for this test.
        Harmony.UnpatchID("belriro.common.telemetry");
        // These AppDomain entries hold the shared flags for hook and launch, so clearing them
        // makes mod_launch count as not yet sent.
        foreach (var key in new[] { "HookApplied", "LaunchSent" }) AppDomain.CurrentDomain.SetData("Belriro_Shared_Telemetry_" + key, null);
        SetStatic(typeof(TelemetryManager), "_isHooked", false);
        SetStatic(typeof(TelemetryManager), "_cachedClientId", null);
        SetStatic(typeof(TelemetryManager), "_errorDispatchCount", 0);
        ((HashSet<string>)GetStatic(typeof(TelemetryManager), "_dispatchedErrorSignatures")).Clear();
        TelemetryManager.EnsureHarmonyHook();
        ((List<ModSplashDossier>)GetStatic(typeof(ModSplashManager), "_dossiers")).Clear();
        SetStatic(typeof(LogManager), "_hasLoggedTamperAbort", false);
        ConfigSyncBase.LoggingEnabled = null;
        ConfigSyncBase.LogLevel = null;
        ConfigSyncBase.EnableAnonymousTelemetry = null;
        ConfigSyncBase.SendErrorReports = null;
        Application.isBatchMode = false;
        File.Delete(PrefsFile);
        if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        // Sends every telemetry post of this test to the local collector.
        Environment.SetEnvironmentVariable("BELRIRO_TELEMETRY_URL", Collector.Url);
        Collector.Bodies.Clear();
        // The console is redirected last, so Output holds only what the test itself causes;
        // Dispose restores the real console.
        Console.SetOut(Output);
    }

    public static string PrefsFile => Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");
    public static string ConfigDir => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");

    /// <summary>
    /// Going through LoadPlugin records the plugin's info before the mod's Awake runs, as the
    /// loader does.
    /// </summary>
    protected static T Load<T>() where T : BaseUnityPlugin => (T)Chainloader.LoadPlugin(typeof(T));

    /// <summary>
    /// A new FejdStartup component is what the mods' hooks treat as the main menu appearing.
    /// </summary>
    protected static FejdStartup WakeMainMenu() => new GameObject("FejdStartup").AddComponent<FejdStartup>();

    protected static void Patch(Type type, string method, string patchKind = "prefix")
    {
        // The empty ForeignPatch is applied under the test.foreign owner, which the mods' checks
        // see as a patch that is not their own.
        var patch = new HarmonyMethod(typeof(TestHost).GetMethod(nameof(ForeignPatch), BindingFlags.NonPublic | BindingFlags.Static));
        var original = AccessTools.DeclaredMethod(type, method);
        if (patchKind == "prefix") new Harmony(ForeignOwner).Patch(original, prefix: patch);
        else new Harmony(ForeignOwner).Patch(original, postfix: patch);
    }

    private static void ForeignPatch() { }

    /// <summary>Ticks the engine, with a short real pause a frame for web requests, until done or out of frames.</summary>
    protected static bool RunUntil(Func<bool> done, int frames = 300, float frameSeconds = 0.1f)
    {
        // done is tested before each tick, and once more at the end, so success on the last tick
        // still counts. The 10 ms real sleep gives web requests, which do not follow the engine
        // clock, time to finish.
        for (var i = 0; i < frames && !done(); i++)
        {
            EngineHost.Tick(frameSeconds);
            Thread.Sleep(10);
        }
        return done();
    }

    /// <summary>Gives web requests under way a third of a second to arrive.</summary>
    protected static void Settle() => RunUntil(() => false, 30);

    /// <summary>Ticks the engine without pauses.</summary>
    protected static void RunFrames(int frames, float frameSeconds = 0.1f)
    {
        for (var i = 0; i < frames; i++) EngineHost.Tick(frameSeconds);
    }

    protected static List<JsonElement> Posts() =>
        Collector.Bodies.Select(b => JsonDocument.Parse(b).RootElement.Clone()).ToList();

    protected static List<JsonElement> Events(string name) =>
        Posts().SelectMany(p => p.GetProperty("events").EnumerateArray()).Where(e => e.GetProperty("name").GetString() == name).ToList();

    /// <summary>
    /// JsonElement.ToString gives the raw text of a number and the value of a string, so numbers
    /// are compared as text such as "3600000".
    /// </summary>
    protected static string Param(JsonElement evt, string name) => evt.GetProperty("params").GetProperty(name).ToString();

    private static object GetStatic(Type type, string field) => type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

    private static void SetStatic(Type type, string field, object value) => type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);

    private static int FreePort()
    {
        // Port 0 makes the OS choose a free loopback port, which is read back and then released
        // for the collector.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => Console.SetOut(_console);
}
