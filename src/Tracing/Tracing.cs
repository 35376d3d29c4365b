/*
 * Trace events go to a sink; TextTraceSink writes each as "[name] detail".
 */
namespace TsqlDbg.Core.Tracing;

public interface ITraceSink
{
    void Event(string name, string detail);
}

public sealed class TextTraceSink(TextWriter writer) : ITraceSink
{
    public void Event(string name, string detail) => writer.WriteLine($"[{name}] {detail}");
}
