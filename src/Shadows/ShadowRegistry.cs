/*
 * Records, per frame, each table variable's shadow name and creating DDL, plus the row count,
 * error number and identity last observed. The Observe methods update these after each kind of
 * step, and an absent identity keeps the previous one.
 */
namespace TsqlDbg.Core.Shadows;

public sealed record TableShadow(int Frame, string Name, string ShadowName, string? TypeName, string Ddl);

// Table variables kept as temp tables (one can't outlive a batch), and the state a native run carries between statements.
public sealed class ShadowRegistry
{
    private readonly List<TableShadow> _shadows = [];

    public int RowCount { get; private set; }
    public int Error { get; private set; }
    public decimal? Identity { get; private set; }

    // A TABLE (…) declaration gives its columns; a user table type gives its type.
    public void Register(string nonce, int frame, string name, string? columnsSql, string typeName)
    {
        var bare = name.TrimStart('@');
        // Example: nonce x1, frame 2 and @t give #__dbgx1_f2_t, so same-named variables in other
        // frames don't collide.
        var shadowName = $"#__dbg{nonce}_f{frame}_{bare}";
        // A table type has no column list, so the shadow is copied empty from a variable declared
        // of that type.
        _shadows.Add(columnsSql != null ? new(frame, name, shadowName, null, $"CREATE TABLE {shadowName} ({columnsSql});")
            : new(frame, name, shadowName, typeName, $"DECLARE @__dbg{nonce}_tv_{bare} {typeName}; SELECT * INTO {shadowName} FROM @__dbg{nonce}_tv_{bare};"));
    }

    public IReadOnlyList<TableShadow> ForFrame(int frame) => _shadows.Where(s => s.Frame == frame).ToList();

    public IReadOnlyList<string> EndFrame(int frame)
    {
        var ended = ForFrame(frame).Select(s => s.ShadowName).ToList();
        _shadows.RemoveAll(s => s.Frame == frame);
        return ended;
    }

    /// <summary>
    /// Drops and re-creates every shadow empty, in registration order.
    /// </summary>
    public IEnumerable<string> HealingDdl() => _shadows.Select(s => $"DROP TABLE IF EXISTS {s.ShadowName}; {s.Ddl}");

    public void ObserveSuccess(ControlRow row, bool boosted)
    {
        (RowCount, Error) = (boosted ? 0 : row.Rc ?? 0, 0);
        Identity = row.ScopeIdentity ?? Identity;
    }

    public void ObserveError(int number) => (RowCount, Error) = (0, number);

    public void ObservePredicateEvaluation() => (RowCount, Error) = (0, 0);

    public void ObserveWaitFor() => (RowCount, Error) = (0, 0);

    public void ObserveBoostFaultScopeIdentity(decimal? scopeIdentity) => Identity = scopeIdentity ?? Identity;
}
