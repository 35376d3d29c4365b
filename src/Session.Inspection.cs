/*
 * Lets the user inspect and change the state of any frame by ordinal. Watches and console
 * statements run against the chosen frame, and setting a variable reruns that frame's seed batch
 * with one value replaced. Helpers unpack a console batch's control row, whose width varies with
 * the variables it captures. They also format result sets and row counts the way a console prints
 * them.
 */
namespace TsqlDbg.Core.Sessions;

public sealed partial class Session
{
    public Task<string> EvaluateWatchAsync(string expressionText, int frameOrdinal, CancellationToken cancellationToken) =>
        EvaluateWatchAsync(expressionText, _frames[frameOrdinal], cancellationToken);

    public Task<ReplResult> EvaluateReplAsync(string statementText, int frameOrdinal, CancellationToken cancellationToken) =>
        EvaluateConsoleStatementAsync(statementText, _frames[frameOrdinal], cancellationToken);

    // The slot's seed carries the typed text; the server converts it to the variable's declared type.
    public async Task<SetVariableResult> SetVariableAsync(int frameOrdinal, string name, string value, CancellationToken cancellationToken)
    {
        var frame = _frames[frameOrdinal];
        var slot = frame.Variables.FirstOrDefault(v => EqualsAnyIgnoreCase(v.Name, name));
        if (slot == null) return new(SetVariableOutcome.Refused, null, null, $"{name} is not a variable of {frame.Module}.");
        // Works on a copy, so the frame's stored values stay untouched if the server refuses the
        // value.
        var seeds = frame.Snapshot.ToArray();
        seeds[slot.Ordinal] = value;
        // The seed batch sends every slot's current value with only this slot changed, so the
        // other variables keep theirs.
        var result = await ExecuteAndTraceAsync(ComposedBatchBuilder.BuildForSeed(frame, _rewriteContext, "", _shadows,
            DebuggeeComposition(frame) with { DebuggerInitiated = true, DoomedSeedValues = seeds }, []), cancellationToken).ConfigureAwait(false);
        var (row, _, values) = ControlRowParser.Parse(result, frame.Variables.Count);
        // A trailing server error takes precedence over a failed control row's message.
        var error = result.TrailingErrors.FirstOrDefault()?.Message ?? (row.Ok ? null : row.ErrMessage);
        if (error != null || values == null) return new(SetVariableOutcome.Refused, null, null, error);
        frame.Snapshot = values.ToArray();
        var text = DisplayValue.Of(values[slot.Ordinal]).Text;
        // The note appears only when the stored value's display text differs from the text that
        // was typed.
        return new(SetVariableOutcome.Applied, values[slot.Ordinal], text == value ? null : $"({slot.TypeText} stores it as {text})", null);
    }

    private static (IReadOnlyList<ResultSet>, (int, int, int, int?, string, string)?, (int, int)?, IReadOnlyList<object?>?, int?) ParseReplBatchResult(BatchResult result)
    {
        // The console control row is found by its first column, __dbg_ok; its width minus the
        // fixed columns is the number of captured variables, and when no such set exists that
        // number is 0.
        var width = result.ResultSets.LastOrDefault(s => s.Columns is ["__dbg_ok", ..])?.Columns.Count ?? ControlRowParser.FixedColumns;
        var (row, sets, values) = ControlRowParser.Parse(result, width - ControlRowParser.FixedColumns);
        // On failure the error fields and the number-and-severity pair are filled in; on success
        // only the row count is passed on.
        return (sets, row.Ok ? null : (row.ErrNumber, row.ErrSeverity, row.ErrState ?? 1, row.ErrLine, row.ErrProcedure!, row.ErrMessage ?? ""),
            row.Ok ? null : (row.ErrNumber, row.ErrSeverity), values, row.Ok ? row.Rc : null);
    }

    private static string FormatRowsAffected(int rows) => rows == 1 ? "(1 row affected)" : $"({rows} rows affected)";

    /// <summary>
    /// Each set prints a tab-separated header, at most maxRows rows, then a footer: with maxRows 2
    /// and 5 rows the footer reads (3 more rows not shown).
    /// </summary>
    private static string RenderReplOutput(IReadOnlyList<ResultSet> sets, IReadOnlyList<string> messages, int maxRows) => string.Join("\n", sets.SelectMany(set =>
        set.Rows.Take(maxRows).Select(r => string.Join("\t", r.Select(v => DisplayValue.Of(v).Text))).Prepend(string.Join("\t", set.Columns))
            .Append(set.Rows.Count > maxRows ? $"({set.Rows.Count - maxRows} more rows not shown)" : set.Rows.Count == 1 ? "(1 row)" : $"({set.Rows.Count} rows)"))
        .Concat(messages));

    private void NoteIdentityChainMove(ComposedBatch batch)
    {
        if (batch.IsWrite) NoteOnce("identity", "A console write moved @@IDENTITY; the script's SCOPE_IDENTITY() keeps its own value.");
    }

    public Task<(IReadOnlyList<ResultSet> Sets, IReadOnlyList<string> Messages)> ContinueAsync(IReadOnlySet<int> lines, CancellationToken cancellationToken) =>
        throw new NotImplementedException("#8");

    private Task<int> RecoverBoostPositionAsync(BoostPlan plan, int seq) => throw new NotImplementedException("#8");
}
