namespace Belriro.Common.Managers;

/// <summary>
/// The lowest level that is logged; a setting logs its own level and every level after it.
/// </summary>
internal enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
    Fatal
}
