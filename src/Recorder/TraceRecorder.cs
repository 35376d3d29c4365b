/*
 * Declares one static asynchronous entry that takes a session and run options, with a signature
 * that yields trace step records.
 */
namespace TsqlDbg.Core.Recorder;

public static class TraceRecorder
{
    public static Task<IReadOnlyList<TraceStepRecord>> RunAsync(Session session, TraceRunOptions options, CancellationToken cancellationToken) =>
        throw new NotImplementedException("#9");
}
