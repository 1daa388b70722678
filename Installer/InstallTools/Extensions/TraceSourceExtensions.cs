/*
 * Gives TraceSource one pair of shorthand methods per TraceEventType, so callers write
 * source.Error("...{0}", x) instead of naming the event type. In each pair, the overload without
 * an event ID passes DefaultEventID to the overload that takes one. That overload makes a single
 * TraceEvent call with its fixed event type, the ID, the format string and the arguments
 * unchanged. Whether anything is written is left to the source's Switch and listeners.
 */
using System.Diagnostics;

namespace InstallTools.Extensions
{
  public static class TraceSourceExtensions
  {
    #region private const data

    /// <summary>
    /// Event ID used by every overload that takes none. Callers that need to tell events apart pass
    /// their own ID to the other overload.
    /// </summary>
    private const int DefaultEventID = 0;

    #endregion


    public static void Critical(this TraceSource traceSource, string format, params object[] args) => Critical(traceSource, DefaultEventID, format, args);

    /// <summary>
    /// The one place where a Critical event is emitted. The other nine levels repeat this shape
    /// with only the TraceEventType changed.
    /// </summary>
    public static void Critical(this TraceSource traceSource, int eventID, string format, params object[] args) => traceSource.TraceEvent(TraceEventType.Critical, eventID, format, args);

    public static void Error(this TraceSource traceSource, string format, params object[] args) => Error(traceSource, DefaultEventID, format, args);

    public static void Error(this TraceSource traceSource, int eventID, string format, params object[] args) => traceSource.TraceEvent(TraceEventType.Error, eventID, format, args);

    public static void Information(this TraceSource traceSource, string format, params object[] args) => Information(traceSource, DefaultEventID, format, args);

    public static void Information(this TraceSource traceSource, int eventID, string format, params object[] args) => traceSource.TraceEvent(TraceEventType.Information, eventID, format, args);

    public static void Resume(this TraceSource traceSource, string format, params object[] args) => Resume(traceSource, DefaultEventID, format, args);

    /// <summary>
    /// Start, Stop, Suspend, Resume and Transfer are activity-tracing event types. A switch set to
    /// Verbose alone does not let them through, because Verbose does not include the
    /// ActivityTracing flag.
    /// </summary>
    public static void Resume(this TraceSource traceSource, int eventID, string format, params object[] args) => traceSource.TraceEvent(TraceEventType.Resume, eventID, format, args);

    public static void Start(this TraceSource traceSource, string format, params object[] args) => Start(traceSource, DefaultEventID, format, args);

    public static void Start(this TraceSource traceSource, int eventID, string format, params object[] args) => traceSource.TraceEvent(TraceEventType.Start, eventID, format, args);

    public static void Stop(this TraceSource traceSource, string format, params object[] args) => Stop(traceSource, DefaultEventID, format, args);

    public static void Stop(this TraceSource traceSource, int eventID, string format, params object[] args) => traceSource.TraceEvent(TraceEventType.Stop, eventID, format, args);

    public static void Suspend(this TraceSource traceSource, string format, params object[] args) => Suspend(traceSource, DefaultEventID, format, args);

    public static void Suspend(this TraceSource traceSource, int eventID, string format, params object[] args) => traceSource.TraceEvent(TraceEventType.Suspend, eventID, format, args);

    public static void Transfer(this TraceSource traceSource, string format, params object[] args) => Transfer(traceSource, DefaultEventID, format, args);

    /// <summary>
    /// Sends the Transfer type through TraceEvent, so no related activity Guid is attached, as
    /// TraceSource.TraceTransfer would do.
    /// </summary>
    public static void Transfer(this TraceSource traceSource, int eventID, string format, params object[] args) => traceSource.TraceEvent(TraceEventType.Transfer, eventID, format, args);

    public static void Verbose(this TraceSource traceSource, string format, params object[] args) => Verbose(traceSource, DefaultEventID, format, args);

    /// <summary>
    /// Verbose is the most detailed severity level, so these messages pass only when the switch is
    /// set to Verbose or All.
    /// </summary>
    public static void Verbose(this TraceSource traceSource, int eventID, string format, params object[] args) => traceSource.TraceEvent(TraceEventType.Verbose, eventID, format, args);

    public static void Warning(this TraceSource traceSource, string format, params object[] args) => Warning(traceSource, DefaultEventID, format, args);

    public static void Warning(this TraceSource traceSource, int eventID, string format, params object[] args) => traceSource.TraceEvent(TraceEventType.Warning, eventID, format, args);
  }
}
