namespace Belriro.Common.Abstractions;

/// <summary>
/// A named logger. Message always logs; the other levels follow the LoggingEnabled and LogLevel
/// config entries.
/// </summary>
internal interface ILogIt
{
    void Debug(string message);
    void Info(string message);
    void Message(string message);
    void Warning(string message);
    void Error(string message);
    void Fatal(string message);
}
