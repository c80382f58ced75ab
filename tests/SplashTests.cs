/*
 * Tests the splash modals that appear once a FejdStartup object wakes as the main menu. Each
 * loaded mod gets one modal in load order, and closing it brings up the next. A mod removed before
 * the menu gets none. The startup runner gives up if the menu never comes. Batch mode queues
 * nothing. A foreign patch found at splash time unloads the mods instead of showing anything.
 */
using System.Linq;
using Belriro.Common.Abstractions;
using Belriro.Common.Managers.Splash;
using Belriro.Common.Managers.Telemetry;
using UnityEngine;
using Xunit;

namespace Belriro.Common.Tests;

public class SplashTests : TestHost
{
    private const string CloseButton = "Button: " + SplashModalComponent.CloseButtonLabel;

    [Fact]
    public void SplashesShowOneAtATimeAfterTheMainMenu()
    {
        Load<AlphaMod>();
        Load<BetaMod>();
        WakeMainMenu();
        var wokeAt = EngineHost.time;

        Assert.True(RunUntil(() => EngineHost.Drawn.Contains(CloseButton)));
        Assert.Contains("Label: Test Alpha v1.2.0", EngineHost.Drawn);
        // At least 1.35 seconds of engine time must pass between the menu waking and the first
        // modal.
        Assert.True(EngineHost.time - wokeAt >= 1.35);
        EngineHost.PressButton(SplashModalComponent.CloseButtonLabel);
        // Two frames let the closed modal go and the next one draw.
        RunFrames(2);
        Assert.Contains("Label: Test Beta v2.0.1", EngineHost.Drawn);
        EngineHost.PressButton(SplashModalComponent.CloseButtonLabel);
        RunFrames(2);
        Assert.Empty(EngineHost.Drawn);
        Assert.Null(GameObject.Find("_BelriroSplashModal"));
    }

    [Fact]
    public void UnloadedModGetsNoSplash()
    {
        Load<AlphaMod>();
        var beta = Load<BetaMod>();
        var plugins = BelriroModBase.GetSharedActivePlugins();
        // The shared list is locked while it is changed. Removing the mod and destroying it
        // imitates an unload before the menu appears.
        lock (plugins) plugins.Remove(beta);
        Object.Destroy(beta);
        WakeMainMenu();

        Assert.True(RunUntil(() => EngineHost.Drawn.Contains(CloseButton)));
        Assert.Contains("Label: Test Alpha v1.2.0", EngineHost.Drawn);
        EngineHost.PressButton(SplashModalComponent.CloseButtonLabel);
        RunFrames(2);
        Assert.Empty(EngineHost.Drawn);
    }

    [Fact]
    public void RunnerGivesUpWhenTheMenuNeverComes()
    {
        Load<AlphaMod>();

        // Each frame is 0.1 s, so 1790 frames are 179 s with no timeout, and 20 more frames (181
        // s) must bring the warning. The runner's limit therefore lies between those two values.
        RunFrames(1790);
        Assert.DoesNotContain("timed out", Output.ToString());
        RunFrames(20);
        Assert.Contains("[Warning: ModSplashManager] SplashStartupRunner: MainMenu wait timed out or is dedicated", Output.ToString());
        WakeMainMenu();
        RunFrames(30);
        Assert.Null(GameObject.Find("_BelriroSplashModal"));
    }

    [Fact]
    public void DedicatedServerQueuesNothing()
    {
        Application.isBatchMode = true;
        Load<AlphaMod>();
        WakeMainMenu();

        RunFrames(30);
        Assert.Null(GameObject.Find("_BelriroSplashModal"));
        Assert.DoesNotContain("Waiting for FejdStartup", Output.ToString());
    }

    [Fact]
    public void PreCheckUnloadsTheFamilyInsteadOfShowingSplashes()
    {
        var alpha = Load<AlphaMod>();
        WakeMainMenu();
        // The patch goes in after the menu wakes but before any frame runs, so it is the
        // splash-time check that finds it. Once the check unloads the mods, no Harmony owner at
        // all remains, the mods' own patches included.
        Patch(typeof(TelemetryManager), "Patch_Player_OnSpawned");

        RunFrames(30);
        Assert.Contains("[Error: ModSplashManager] Incompatible runtime patch detected on TelemetryManager.Patch_Player_OnSpawned (owner: test.foreign)", Output.ToString());
        Assert.True(alpha == null);
        Assert.Null(GameObject.Find("_BelriroSplashModal"));
        Assert.Empty(BepInEx.Bootstrap.Chainloader.PluginInfos);
        Assert.Empty(HarmonyLib.Harmony.GetAllPatchedMethods().SelectMany(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners));
    }
}
