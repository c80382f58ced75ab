// Stand-in for the telemetry collector, a server that can't be had here: it listens on 127.0.0.1 at
// the port given on its command line, records each posted body (printed, one line a post) and
// answers 204 No Content. Usage: dotnet run --project stubs/Collector -- 5080
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Belriro.Collector;

public sealed class TelemetryCollector : IDisposable
{
    private readonly HttpListener _listener = new();

    public TelemetryCollector(int port)
    {
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(Serve);
    }

    public string Url { get; }

    /// <summary>Every body posted so far, in order of arrival.</summary>
    public ConcurrentQueue<string> Bodies { get; } = new();

    public event Action<string> Received;

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
            {
                var body = await reader.ReadToEndAsync();
                Bodies.Enqueue(body);
                Received?.Invoke(body);
            }
            context.Response.StatusCode = (int)HttpStatusCode.NoContent;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: Collector <port>");
            Environment.Exit(2);
            return;
        }
        using var collector = new TelemetryCollector(port);
        collector.Received += body => Console.WriteLine(body.ReplaceLineEndings(" "));
        Console.WriteLine($"Collecting telemetry at {collector.Url} (Ctrl+C to stop)");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.TrySetResult();
        };
        stop.Task.Wait();
    }
}
