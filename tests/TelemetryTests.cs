/*
 * Tests telemetry sending. Every post reaches TestHost's local collector and is read back with
 * Posts, Events and Param. The tests cover opt-in gating, one mod_launch per mod at the main menu,
 * hourly heartbeats, world_session_start for the local player only, error reports deduplicated and
 * capped at ten, explicit exception reports, and batching with serialization that does not depend
 * on culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Belriro.Common.Abstractions;
using Belriro.Common.Managers.Splash;
using Belriro.Common.Managers.Telemetry;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Belriro.Common.Tests;

public class TelemetryTests : TestHost
{
    [Fact]
    public void ModLaunchIsSentOnceAtTheMainMenuThenHeartbeatsHourly()
    {
        Load<AlphaMod>();
        Load<BetaMod>();
        // Telemetry is off by default, so this call posts nothing.
        TelemetryManager.SendModLaunchEvents();
        Settle();
        Assert.Empty(Posts());

        TelemetryManager.IsEnabled = true;
        WakeMainMenu();
        // The runner is expected to start on the next 0.1 s tick after the menu wakes, and the
        // heartbeat times below are measured from then.
        var runnerStart = EngineHost.time + 0.1f;
        Assert.True(RunUntil(() => Events("mod_launch").Count == 2));
        // A second call sends nothing new, so mod_launch goes out once per process, not once per
        // call.
        TelemetryManager.SendModLaunchEvents();
        Settle();
        var launches = Events("mod_launch");
        Assert.Equal(2, launches.Count);
        // mod_version joins GUID and version with a hyphen, and the second launch belongs to the
        // second mod loaded.
        Assert.Equal("belriro.test.beta-2.0.1", Param(launches[1], "mod_version"));

        // Runs in 10 s frames to 3590 s after the runner started, with no heartbeat yet. Then 1 s
        // frames find the two heartbeats, one per mod, at the hour: 3600 s × 1000 = 3600000 ms.
        RunUntil(() => EngineHost.time >= runnerStart + 3590f, 400, 10f);
        Assert.Empty(Events("mod_heartbeat"));
        Assert.True(RunUntil(() => Events("mod_heartbeat").Count == 2, 300, 1f));
        Assert.Equal("3600000", Param(Events("mod_heartbeat")[0], "engagement_time_msec"));
    }

    [Fact]
    public void MainMenuHookSpawnsTheRunner()
    {
        Load<AlphaMod>();
        // Loading alone creates no runner; the main menu hook creates it.
        Assert.Null(TelemetryRunner.Instance);
        WakeMainMenu();
        Assert.NotNull(TelemetryRunner.Instance);
    }

    [Theory]
    [InlineData(typeof(SplashModalComponent), "ShowNext")]
    [InlineData(typeof(TelemetryManager), "SendEventsAsync")]
    public void MainMenuHookUnloadsTheFamilyOnAForeignPatch(Type patchedType, string method)
    {
        var alpha = Load<AlphaMod>();
        var beta = Load<BetaMod>();
        // This time the foreign patch is a postfix. Waking the menu and one tick are enough for
        // the whole family, the runner included, to be unloaded.
        Patch(patchedType, method, "postfix");

        WakeMainMenu();
        EngineHost.Tick();

        Assert.Contains("Incompatible runtime patch detected on " + patchedType.Name + "." + method, Output.ToString());
        Assert.True(alpha == null && beta == null);
        Assert.Empty(Chainloader.PluginInfos);
        Assert.Empty(BelriroModBase.GetSharedActivePlugins());
        Assert.Empty(Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
        Assert.Null(TelemetryRunner.Instance);
    }

    [Fact]
    public void WorldSessionStartOnlyWhenTheLocalPlayerSpawns()
    {
        Load<AlphaMod>();
        TelemetryManager.IsEnabled = true;
        var other = new GameObject("Other").AddComponent<Player>();
        Player.m_localPlayer = new GameObject("Local").AddComponent<Player>();

        // Another player's spawn sends nothing. Only the local player's spawn sends
        // world_session_start, and its mod_count is 1 because one mod is loaded.
        other.OnSpawned();
        Settle();
        Assert.Empty(Events("world_session_start"));
        Player.m_localPlayer.OnSpawned();
        Assert.True(RunUntil(() => Events("world_session_start").Count == 1));
        Assert.Equal("1", Param(Events("world_session_start")[0], "mod_count"));
    }

    [Fact]
    public void UnityErrorsFromAModAreReportedOncePerSignatureUpToTen()
    {
        var alpha = Load<AlphaMod>();

        // Logging an error from inside the mod's code produces a report. The error type is the
        // text before the colon, the message is the text after it, and the location is the logging
        // frame in AlphaMod.
        alpha.Fail("NullReferenceException: boom");
        Assert.True(RunUntil(() => Events("mod_error").Count == 1));
        var error = Events("mod_error")[0];
        Assert.Equal("Test Alpha", Param(error, "mod_name"));
        Assert.Equal("belriro.test.alpha-1.2.0", Param(error, "mod_version"));
        Assert.Equal("NullReferenceException", Param(error, "error_type"));
        Assert.Equal("boom", Param(error, "error_message"));
        Assert.Matches(@"^Belriro\.Common\.Tests\.AlphaMod:Fail \(String\) \(TestHost\.cs:\d+\)$", Param(error, "error_location"));

        // The first report plus Error0 to Error8 already make ten, so Error9 is at best the
        // eleventh and the cap keeps it out. Settle then confirms that no late report goes past
        // ten.
        alpha.Fail("NullReferenceException: boom again");
        alpha.Fail("Incompatible runtime patch detected on X");
        for (var i = 0; i < 12; i++) alpha.Fail($"Error{i}: more");
        Assert.True(RunUntil(() => Events("mod_error").Count == 10));
        Settle();
        Assert.Equal(10, Events("mod_error").Count);
        Assert.DoesNotContain(Events("mod_error"), e => Param(e, "error_type") == "Error9");
    }

    [Fact]
    public void SendModErrorPostsACaughtException()
    {
        Load<AlphaMod>();
        try
        {
            throw new InvalidOperationException("bad state");
        }
        catch (Exception ex)
        {
            // With name and version passed in directly, mod_version joins them as given, not the
            // GUID. error_location starts at the method that threw.
            TelemetryManager.SendModError("Test Alpha", "1.2.0", ex);
        }

        Assert.True(RunUntil(() => Events("mod_error").Count == 1));
        var error = Events("mod_error")[0];
        Assert.Equal("Test Alpha-1.2.0", Param(error, "mod_version"));
        Assert.Equal("InvalidOperationException", Param(error, "error_type"));
        Assert.StartsWith("Belriro.Common.Tests.TelemetryTests.SendModErrorPostsACaughtException()", Param(error, "error_location"));
    }

    [Fact]
    public void SixtyEventsGoOutInBatchesOf25UnderOneClientId()
    {
        Load<AlphaMod>();
        var culture = CultureInfo.CurrentCulture;
        // German formatting writes 1.5 with a comma, so the test proves the payload still carries
        // a JSON number. The quote, backslash, newline and tab must survive JSON escaping.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var events = Enumerable.Range(0, 60).Select(i => new TelemetryEvent("batch_test", new Dictionary<string, object>
            {
                ["index"] = i,
                ["ratio"] = 1.5,
                ["text"] = "say \"hi\"\\\n\tthere"
            })).ToList();
            TelemetryManager.SendEventsAsync(events);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        // 60 events go out as 25 + 25 + 10 in three posts that may arrive in any order, so they
        // are sorted by size before checking. All three posts must share one client_id.
        Assert.True(RunUntil(() => Posts().Count == 3));
        var posts = Posts().OrderByDescending(p => p.GetProperty("events").GetArrayLength()).ToList();
        Assert.Equal(new[] { 25, 25, 10 }, posts.Select(p => p.GetProperty("events").GetArrayLength()));
        Assert.Single(posts.Select(p => p.GetProperty("client_id").GetString()).Distinct());
        var first = posts[0].GetProperty("events")[0].GetProperty("params");
        Assert.Equal(JsonValueKind.Number, first.GetProperty("ratio").ValueKind);
        Assert.Equal(1.5, first.GetProperty("ratio").GetDouble());
        Assert.Equal("say \"hi\"\\\n\tthere", first.GetProperty("text").GetString());
    }
}
