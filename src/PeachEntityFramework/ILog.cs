namespace PeachEntityFramework
{
    /// <summary>
    /// Marks what a traced write was doing when Trace was called.
    /// </summary>
    public enum TraceTag
    {
        Insert,
        Update,
        PostUpdate,
        Delete
    }

    /// <summary>
    /// Everything Log offers, so a caller's own logger can replace it on a provider.
    /// </summary>
    public interface ILog
    {
        void WriteLine(string value);
        void WriteLine(string value, params object[] parameters);
        void EnableTracing<T>(TracedOperations operations = TracedOperations.All);
        void DisableTracing<T>(TracedOperations operations = TracedOperations.All);
        bool IsTraceEnabled<T>(TracedOperations operation);
        void SetSession<T>(string sessionId);
        string GetSession<T>();
        void SetSessionName<T>(string name);
        string GetSessionName<T>();
        void EnablePostUpdateTrace<T>(bool enable);
        bool IsPostUpdateTraceEnabled<T>();
        void Trace<T>(string sessionId, string transactionName, TraceTag tag, string data);
    }
}
