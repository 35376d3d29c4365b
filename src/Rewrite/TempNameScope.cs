/*
 * Tracks #temp tables per call frame so that a rewritten statement names the right physical table.
 * A table created in frame 0 keeps its name, while one created in a deeper frame k gets a _f{k}
 * suffix. Resolve picks the most recently registered table visible from the current frame. Popped
 * frames remove their own entries, and the stored DDL can recreate every table still registered.
 */
namespace TsqlDbg.Core.Rewrite;

public interface ITempNameScope
{
    string Resolve(string name);

    string NameCreated(string name);
}

// A #temp created in a callee frame k is created as {name}_f{k}, so it shadows a caller's table of the same name.
public sealed class TempNameScope(Func<int> topFrameOrdinal) : ITempNameScope
{
    /// <summary>
    /// Kept in registration order, which lets the latest match win in Resolve.
    /// </summary>
    private readonly List<(int Frame, string Name, string Actual, string Ddl)> _temps = [];

    public int? EvaluationFrameOrdinal { get; set; }

    /// <summary>
    /// When set, the evaluation ordinal overrides the top frame, so lookups act as if made from
    /// that frame.
    /// </summary>
    private int Frame => EvaluationFrameOrdinal ?? topFrameOrdinal();

    /// <summary>
    /// Example: with #t registered in frames 0 and 2, Resolve gives #t from frame 1 and #t_f2 from
    /// frame 2; an unregistered name comes back unchanged because the default tuple's Actual is
    /// null.
    /// </summary>
    public string Resolve(string name) => _temps.LastOrDefault(t => t.Frame <= Frame && t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Actual ?? name;

    public string NameCreated(string name) => Frame == 0 ? name : $"{name}_f{Frame}";

    public void Register(string name, string ddl) => _temps.Add((Frame, name, NameCreated(name), ddl));

    public void Unregister(string name)
    {
        var actual = Resolve(name);
        _temps.RemoveAll(t => t.Actual.Equals(actual, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<string> EndFrame(int frame)
    {
        var ended = _temps.Where(t => t.Frame == frame).Select(t => t.Actual).ToList();
        _temps.RemoveAll(t => t.Frame == frame);
        return ended;
    }

    public IEnumerable<string> HealingDdl() => _temps.Select(t => $"DROP TABLE IF EXISTS {t.Actual}; {t.Ddl}");
}
