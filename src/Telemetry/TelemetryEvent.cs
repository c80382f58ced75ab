/*
 * Holds a telemetry event name and its parameter map; the two-argument constructor substitutes an
 * empty map for null.
 */
using System.Collections.Generic;

namespace Belriro.Common.Managers.Telemetry;

internal class TelemetryEvent
{
    public string Name { get; set; } = string.Empty;
    public Dictionary<string, object> Parameters { get; set; } = new();

    public TelemetryEvent(string name)
    {
        Name = name;
    }

    public TelemetryEvent(string name, Dictionary<string, object>? parameters)
    {
        Name = name;
        Parameters = parameters ?? new Dictionary<string, object>();
    }
}
