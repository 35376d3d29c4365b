namespace TsqlDbg.Core.Execution;

public interface IStatementExecutor
{
    Task<BatchResult> ExecuteAsync(string batchText, CancellationToken cancellationToken);
    Task<BatchResult> ExecuteAsync(string batchText, IReadOnlyList<BatchParameter> parameters, CancellationToken cancellationToken);
}

public sealed record BatchParameter(string Name, object? Value);

public sealed record ResultSet(IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<object?>> Rows);

public sealed record BatchError(int Number, int SeverityClass, int State, int LineNumber, string? Procedure, string Message);

// Messages are PRINT and severity ≤ 10 texts; uncaught errors are TrailingErrors when a result set came back, else thrown.
public sealed record BatchResult(IReadOnlyList<ResultSet> ResultSets, IReadOnlyList<string> Messages, IReadOnlyList<BatchError> TrailingErrors);

public sealed class StatementExecutionException(string message, int severityClass, int number, Exception? inner) : Exception(message, inner)
{
    public StatementExecutionException(string message, int severityClass, int number) : this(message, severityClass, number, null) { }

    public int Number { get; } = number;
    public int SeverityClass { get; } = severityClass;
    /// <summary>
    /// Defaults to 1 when the thrower sets no state.
    /// </summary>
    public int State { get; init; } = 1;
    public int LineNumber { get; init; }
    public string? Procedure { get; init; }
    /// <summary>
    /// The executor sets this for severity 20 or above, or when the connection is no longer open.
    /// </summary>
    public bool ConnectionBroken { get; init; }
}
