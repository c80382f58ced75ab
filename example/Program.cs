// The example: one small Belriro mod, and a Main that plays the host's part on the stand-ins in
// stubs/ (what BepInEx and the game would do). Its arguments stand for the game's command line, so
// -batchmode runs it as a dedicated server.
using System;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Belriro.Common.Abstractions;
using Belriro.Common.Managers.Splash;
using UnityEngine;

namespace Belriro.Example;

[BepInPlugin("belriro.example", "Belriro Example", "1.0.0")]
internal class ExampleMod : BelriroModBase
{
    protected override void Awake()
    {
        base.Awake();
        Log.Info($"{DisplayName} {Version} is up.");
    }
}

internal static class Program
{
    private const float FrameSeconds = 0.1f;

    public static void Main()
    {
        Console.WriteLine("[Host] BepInEx loads the mod.");
        Chainloader.LoadPlugin(typeof(ExampleMod));

        Console.WriteLine("[Host] The main menu scene wakes.");
        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        var closeButton = "Button: " + SplashModalComponent.CloseButtonLabel;
        while (EngineHost.time < 10f && !EngineHost.Drawn.Contains(closeButton)) Frame();
        if (EngineHost.Drawn.Contains(closeButton))
        {
            Console.WriteLine("[Host] The player presses the splash's button.");
            EngineHost.PressButton(SplashModalComponent.CloseButtonLabel);
        }
        RunFor(1f);

        if (!Application.isBatchMode)
        {
            Console.WriteLine("[Host] The local player spawns.");
            var player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = player;
            player.OnSpawned();
        }
        RunFor(5f);
        Console.WriteLine("[Host] The game stops.");
    }

    private static void RunFor(float seconds)
    {
        var end = EngineHost.time + seconds;
        while (EngineHost.time < end) Frame();
    }

    /// <summary>One frame of simulated time; the short real pause lets web requests finish.</summary>
    private static void Frame()
    {
        EngineHost.Tick(FrameSeconds);
        Thread.Sleep(25);
    }
}
