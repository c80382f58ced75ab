/*
 * Tests what loading a BelriroModBase plugin through the stub Chainloader does. The mod is listed
 * as active, registered for telemetry, given a splash runner, a logger and config defaults. A
 * foreign Harmony patch makes the mod refuse to load. Log level and the LoggingEnabled switch
 * filter lines. Telemetry switches are mirrored into every mod's config and fall back to
 * PlayerPrefs. The client id survives a restart. Each test starts from the reset state TestHost
 * builds and reads the console text captured in Output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Belriro.Common.Abstractions;
using Belriro.Common.Managers;
using Belriro.Common.Managers.Configuration;
using Belriro.Common.Managers.Splash;
using Belriro.Common.Managers.Telemetry;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace Belriro.Common.Tests;

public class ModStartTests : TestHost
{
    [Fact]
    public void LoadedModIsListedRegisteredLoggingAndConfigured()
    {
        var mod = Load<AlphaMod>();

        Assert.Contains(mod, BelriroModBase.GetSharedActivePlugins());
        Assert.Same(mod.Info, Chainloader.PluginInfos["belriro.test.alpha"]);
        var entry = Assert.Single(TelemetryManager.GetSharedEntries());
        Assert.Equal("Test Alpha", entry["ModName"]);
        Assert.Equal("1.2.0", entry["Version"]);
        Assert.Equal("Belriro.Common.Tests", entry["AssemblyName"]);
        Assert.NotNull(GameObject.Find("_BelriroSplashStartupRunner").GetComponent<SplashStartupRunner>());
        LogManager.GetLogger("Test Alpha").Info("hello");
        // The logger puts the calling method's full name in brackets before the message, so this
        // expected text holds this test's own name and changes if the test is renamed.
        Assert.Contains("[Info: Test Alpha] [Belriro.Common.Tests.ModStartTests.LoadedModIsListedRegisteredLoggingAndConfigured] hello", Output.ToString());
        var config = File.ReadAllText(Path.Combine(ConfigDir, "belriro.test.alpha.cfg"));
        // Loading alone writes these defaults to the mod's config: telemetry off, error reports
        // on.
        Assert.Contains("EnableAnonymousTelemetry = false", config);
        Assert.Contains("SendErrorReports = true", config);
    }

    [Theory]
    [InlineData(typeof(ModSplashManager), "IsDedicated", "ModSplashManager.IsDedicated (owner: test.foreign)")]
    [InlineData(typeof(TelemetryManager), "SendEventsAsync", "TelemetryManager.SendEventsAsync (owner: test.foreign)")]
    public void ForeignPatchMakesInitRefuseTheMod(Type patchedType, string method, string target)
    {
        // The foreign prefix is installed before either mod loads, so both mods' start-up checks
        // find it.
        Patch(patchedType, method);
        var exceptions = new List<string>();
        // Unity reports the mods' thrown exceptions through this event. The handler is removed in
        // finally so it cannot collect messages from later tests.
        Application.LogCallback listen = (condition, _, type) => { if (type == LogType.Exception) exceptions.Add(condition); };
        Application.logMessageReceivedThreaded += listen;
        try
        {
            var alpha = Load<AlphaMod>();
            var beta = Load<BetaMod>();

            Assert.Contains("[Error: Test Alpha] Incompatible runtime patch detected on " + target + ". Refusing to load [Test Alpha].", Output.ToString());
            // Both loads throw, as the count of two exceptions below shows, but only the first mod
            // writes the error line.
            Assert.DoesNotContain("[Error: Test Beta]", Output.ToString());
            Assert.Empty(Chainloader.PluginInfos);
            Assert.Empty(BelriroModBase.GetSharedActivePlugins());
            Assert.False(alpha.enabled);
            Assert.Equal(2, exceptions.FindAll(e => e.StartsWith("InvalidOperationException: Incompatible runtime patch detected")).Count);
            Assert.Empty(TelemetryManager.GetSharedEntries());
            EngineHost.Tick();
            // After one tick the destroyed components compare equal to null through Unity's
            // overloaded ==, which shows both mods were destroyed rather than merely disabled.
            Assert.True(alpha == null && beta == null);
        }
        finally
        {
            Application.logMessageReceivedThreaded -= listen;
        }
    }

    [Fact]
    public void LogLevelAndLoggingEnabledFilterLines()
    {
        var mod = Load<AlphaMod>();
        var log = LogManager.GetLogger("Filter");
        Assert.Same(log, LogManager.GetLogger("Filter"));

        // At Warning level, Debug and Info lines are dropped, while Warning, Error, Fatal and
        // Message lines pass, as the assertions below require.
        ConfigSyncBase.LogLevel.Value = LogLevel.Warning;
        log.Debug("d1");
        log.Info("i1");
        log.Warning("w1");
        log.Error("e1");
        log.Fatal("f1");
        log.Message("m1");
        // With logging switched off, Fatal is dropped but Message still gets through (m2 is
        // expected). Once the mod is destroyed and a tick has run, even Message lines stop (m3 is
        // absent).
        ConfigSyncBase.LoggingEnabled.Value = false;
        log.Fatal("f2");
        log.Message("m2");
        UnityEngine.Object.Destroy(mod);
        EngineHost.Tick();
        log.Message("m3");

        var output = Output.ToString();
        Assert.DoesNotContain("d1", output);
        Assert.DoesNotContain("i1", output);
        Assert.DoesNotContain("f2", output);
        Assert.DoesNotContain("m3", output);
        foreach (var line in new[] { "[Warning: Filter]", "w1", "[Error: Filter]", "e1", "[Fatal: Filter]", "f1", "[Message: Filter]", "m1", "m2" })
            Assert.Contains(line, output);
    }

    [Fact]
    public void TelemetrySettingsSyncEveryModConfigAndFallBackToPrefs()
    {
        Load<AlphaMod>();
        Load<BetaMod>();
        var (telemetry, errorReports) = (ConfigSyncBase.EnableAnonymousTelemetry, ConfigSyncBase.SendErrorReports);
        (ConfigSyncBase.EnableAnonymousTelemetry, ConfigSyncBase.SendErrorReports) = (null, null);
        Assert.False(TelemetryManager.IsEnabled);
        Assert.True(TelemetryManager.IsErrorReportingEnabled);
        (ConfigSyncBase.EnableAnonymousTelemetry, ConfigSyncBase.SendErrorReports) = (telemetry, errorReports);

        // Setting the switches rewrites every loaded mod's config file and stores the opt-in in
        // PlayerPrefs as 1.
        TelemetryManager.IsEnabled = true;
        TelemetryManager.IsErrorReportingEnabled = false;

        foreach (var guid in new[] { "belriro.test.alpha", "belriro.test.beta" })
        {
            var config = File.ReadAllText(Path.Combine(ConfigDir, guid + ".cfg"));
            Assert.Contains("EnableAnonymousTelemetry = true", config);
            Assert.Contains("SendErrorReports = false", config);
        }
        Assert.Equal(1, PlayerPrefs.GetInt("Belriro_Telemetry_OptIn"));
        (ConfigSyncBase.EnableAnonymousTelemetry, ConfigSyncBase.SendErrorReports) = (null, null);
        Assert.True(TelemetryManager.IsEnabled);
        Assert.False(TelemetryManager.IsErrorReportingEnabled);
    }

    [Fact]
    public void ClientIdOutlivesARestart()
    {
        Load<AlphaMod>();
        var id = TelemetryManager.GetClientId();
        Assert.True(Guid.TryParse(id, out _));

        // The first restart finds the id again in the PlayerPrefs file. After the file is deleted,
        // the second restart must produce a new id.
        Restart();
        Assert.Equal(id, TelemetryManager.GetClientId());
        File.Delete(PrefsFile);
        Restart();
        Assert.NotEqual(id, TelemetryManager.GetClientId());
    }

    /// <summary>A new process keeps only the PlayerPrefs file; the cached id is gone.</summary>
    private static void Restart() =>
        typeof(TelemetryManager).GetField("_cachedClientId", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
}
