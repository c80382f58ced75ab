/*
 * Gives telemetry a Unity object to run coroutines on. Start asks TelemetryManager to send
 * mod_launch events and then starts an endless heartbeat loop. PostPayload sends a JSON body
 * through a UnityWebRequest coroutine on this same object. Instance points at the live runner from
 * Awake until that runner's OnDestroy.
 */
using System.Collections;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace Belriro.Common.Managers.Telemetry;

/// <summary>
/// Posts telemetry from the Unity side, and sends mod_launch when it starts and a heartbeat every
/// hour after that. TelemetryManager spawns one for the process.
/// </summary>
internal class TelemetryRunner : MonoBehaviour
{
    private const float HeartbeatIntervalSeconds = 3600f;
    private static readonly ManualLogSource _logger = BepInEx.Logging.Logger.CreateLogSource("TelemetryRunner");

    public static TelemetryRunner Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        TelemetryManager.SendModLaunchEvents();
        StartCoroutine(SendHeartbeats());
    }

    private void OnDestroy()
    {
        // The check keeps an older runner's destruction from clearing the Instance that a newer
        // runner set in its own Awake.
        if (Instance == this) Instance = null;
    }

    public void PostPayload(string url, string payload)
    {
        StartCoroutine(Post(url, payload));
    }

    private IEnumerator SendHeartbeats()
    {
        while (true)
        {
            // The wait comes before the send, so the first heartbeat leaves a full 3600 seconds
            // after Start and none leaves at Start itself.
            yield return new WaitForSeconds(HeartbeatIntervalSeconds);
            TelemetryManager.SendHeartbeatEvents();
        }
    }

    private IEnumerator Post(string url, string payload)
    {
        using (var request = UnityWebRequest.Post(url, payload, "application/json"))
        {
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                _logger.LogWarning($"Telemetry post failed: {request.error}");
            }
        }
    }
}
