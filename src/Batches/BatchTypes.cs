/*
 * Describes the options that shape a composed batch and the batch itself, and parses the control
 * row that ends each composed batch. ControlRowParser separates that row from the user's result
 * sets. Its eleven fixed columns become error and transaction state, and the columns after them
 * become the frame's variable values. DisplayValue produces the culture-invariant text used to
 * show values.
 */
using System.Globalization;

namespace TsqlDbg.Core.Batches;

public sealed record BatchComposition
{
    public bool DebuggerInitiated { get; set; }
    public bool XactAbortOn { get; set; }
    public object?[]? DoomedSeedValues { get; set; }
    public int? RedoomTrancount { get; set; }
    public string? HealthyPrefixDdl { get; set; }
    public bool ResetRowCountAfterStatement { get; set; }
    public string? CaptureTargetSql { get; set; }
    public bool OracleFree { get; set; }
    public int? RowCount { get; set; }
}

// A batch ready to send; StatementLine is the 1-based batch line that holds the statement.
public sealed record ComposedBatch(string Text, int StatementLine, IReadOnlyList<BatchParameter> Parameters, bool IsWrite = false);

public sealed record ControlRow(bool Ok, int? Rc, decimal? ScopeIdentity, int ErrNumber, int ErrSeverity, int? ErrState, int? ErrLine, string? ErrProcedure,
    string? ErrMessage, int? Trancount, int? Xact, IReadOnlyDictionary<int, DisplayValue> Values, IReadOnlyList<object?>? Snapshot)
{
    /// <summary>
    /// A missing XACT_STATE reads as 0.
    /// </summary>
    public int XactState => Xact ?? 0;
}

public static class ControlRowParser
{
    public const int FixedColumns = 11;

    public static (ControlRow Row, IReadOnlyList<ResultSet> UserSets, IReadOnlyList<object?>? Values) Parse(BatchResult result, int variableCount)
    {
        // The control row is the last non-empty set whose first column is __dbg_ok. Any earlier
        // set of that shape stays among the user sets.
        var control = result.ResultSets.LastOrDefault(s => s.Columns is ["__dbg_ok", ..] && s.Rows.Count > 0);
        var userSets = result.ResultSets.Where(s => s != control).ToList();
        // With no control row, Ok is false and the error comes from the first trailing error.
        // Number and severity are 0 when there is none, and both Snapshot and the returned Values
        // are null.
        if (control == null)
        {
            var e = result.TrailingErrors.FirstOrDefault();
            return (new(false, null, null, e?.Number ?? 0, e?.SeverityClass ?? 0, e?.State, e?.LineNumber, e?.Procedure, e?.Message, null, null, new Dictionary<int, DisplayValue>(), null),
                userSets, null);
        }
        var r = control.Rows[0];
        // Columns after the fixed ones are the frame's variables in ordinal order, capped at
        // variableCount.
        var values = r.Skip(FixedColumns).Take(variableCount).ToList();
        // Column map: 0 is the ok flag, 1 the row count, 2 the scope identity, 3 to 8 the error
        // number, severity, state, line, procedure and message, 9 the trancount, and 10
        // XACT_STATE. Index() keys the display values by position from 0.
        return (new(Int(r[0]) == 1, Int(r[1]), r[2] == null ? null : Convert.ToDecimal(r[2], CultureInfo.InvariantCulture), Int(r[3]) ?? 0, Int(r[4]) ?? 0,
            Int(r[5]), Int(r[6]), r[7] as string, r[8] as string, Int(r[9]), Int(r[10]), values.Select(DisplayValue.Of).Index().ToDictionary(), values), userSets, values);
    }

    private static int? Int(object? value) => value == null ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
}

public readonly record struct DisplayValue(string Text)
{
    /// <summary>
    /// Examples: true gives "1", the bytes {1, 255} give "0x01FF", and a DateTime keeps millisecond
    /// precision. Formattable numbers use the invariant culture, so decimals always use a '.'.
    /// </summary>
    public static DisplayValue Of(object? value) => new(value switch
    {
        null => "NULL",
        bool b => b ? "1" : "0",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        byte[] bytes => "0x" + Convert.ToHexString(bytes),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    });
}

public sealed record BoostMarker(TSqlStatement Child);

public sealed record BoostPlan(StatementUnit ControlNode, IReadOnlyList<BoostMarker> Markers, IReadOnlyDictionary<int, StatementUnit> LineMap);
