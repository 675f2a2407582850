/*
 * Keeps per-entity-type tracing settings in process-wide concurrent dictionaries keyed by the
 * generic type argument. Operation flags are combined bitwise. Session id and name sit in
 * AsyncLocal slots so each async flow sees its own value, while the post-update switch is one
 * shared bool per type.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace PeachEntityFramework;

internal static class TracingRegistry
{
    private static readonly ConcurrentDictionary<Type, TracedOperations> _enabled = new();
    private static readonly ConcurrentDictionary<Type, AsyncLocal<string>> _sessions = new();
    private static readonly ConcurrentDictionary<Type, AsyncLocal<string>> _sessionNames = new();
    private static readonly ConcurrentDictionary<Type, bool> _postUpdateTrace = new();

    public static void Enable<T>(TracedOperations operations)
    {
        // Enabling adds to the existing flags; for example, enabling A and then B leaves A|B.
        _enabled.AddOrUpdate(typeof(T), operations, (_, existing) => existing | operations);
    }

    public static void Disable<T>(TracedOperations operations)
    {
        // Clears only the given bits, and a type with no entry is stored as None.
        _enabled.AddOrUpdate(typeof(T), TracedOperations.None, (_, existing) => existing & ~operations);
    }

    public static bool IsEnabled<T>(TracedOperations operation)
    {
        // Every requested bit must be set: with A|B enabled, IsEnabled(A) is true but
        // IsEnabled(A|C) is false, and a type with no entry gives false.
        return _enabled.TryGetValue(typeof(T), out var existing) && (existing & operation) == operation;
    }

    public static void SetSession<T>(string sessionId)
    {
        // One AsyncLocal slot per type, but its value follows the current async flow: a value set
        // inside an awaited async method doesn't reach the caller, and other flows keep their own
        // value.
        _sessions.GetOrAdd(typeof(T), _ => new AsyncLocal<string>()).Value = sessionId;
    }

    public static string GetSession<T>()
    {
        // Null when no session was ever set for this type, or none in the current flow.
        return _sessions.TryGetValue(typeof(T), out var value) ? value.Value : null;
    }

    public static void SetSessionName<T>(string name)
    {
        _sessionNames.GetOrAdd(typeof(T), _ => new AsyncLocal<string>()).Value = name;
    }

    public static string GetSessionName<T>()
    {
        return _sessionNames.TryGetValue(typeof(T), out var value) ? value.Value : null;
    }

    /// <summary>
    /// Unlike the session values, this flag is shared by all threads and flows for the type.
    /// </summary>
    public static void SetPostUpdateTrace<T>(bool enable) => _postUpdateTrace[typeof(T)] = enable;

    public static bool IsPostUpdateTraceEnabled<T>() => _postUpdateTrace.TryGetValue(typeof(T), out var value) && value;
}
