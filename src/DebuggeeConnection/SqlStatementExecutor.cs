/*
 * Runs batches on one open SqlConnection and gathers the result sets, messages and errors. User
 * errors arrive through InfoMessage into two lists that each ExecuteAsync clears first. Those
 * lists are per-instance state, so calls must not overlap. A SqlException is rethrown as
 * StatementExecutionException. Errors with no result set are thrown, otherwise they are returned
 * as trailing errors.
 */
using Microsoft.Data.SqlClient;

namespace TsqlDbg.Core.DebuggeeConnection;

public sealed class SqlStatementExecutor : IStatementExecutor, IAsyncDisposable
{
    private readonly SqlConnection _connection;
    private readonly List<string> _messages = [];
    private readonly List<BatchError> _errors = [];

    private SqlStatementExecutor(SqlConnection connection)
    {
        // Errors below severity 20 then arrive as info messages, so every result set is read.
        (_connection = connection).FireInfoMessageEventOnUserErrors = true;
        // Severity 10 and below, which includes PRINT, counts as a message. Anything higher is
        // recorded as an error.
        _connection.InfoMessage += (_, e) =>
        {
            foreach (SqlError error in e.Errors)
                if (error.Class <= 10) _messages.Add(error.Message);
                else _errors.Add(new BatchError(error.Number, error.Class, error.State, error.LineNumber, NullIfEmpty(error.Procedure), error.Message));
        };
    }

    public static async Task<SqlStatementExecutor> OpenAsync(string connectionString, CancellationToken cancellationToken)
    {
        var executor = new SqlStatementExecutor(new SqlConnection(connectionString));
        await executor._connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return executor;
    }

    public Task<BatchResult> ExecuteAsync(string batchText, CancellationToken cancellationToken) => ExecuteAsync(batchText, [], cancellationToken);

    public async Task<BatchResult> ExecuteAsync(string batchText, IReadOnlyList<BatchParameter> parameters, CancellationToken cancellationToken)
    {
        _messages.Clear();
        _errors.Clear();
        var sets = new List<ResultSet>();
        try
        {
            await using var command = new SqlCommand(batchText, _connection);
            // A null parameter value is sent as DBNull.
            foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            do
            {
                var rows = new List<IReadOnlyList<object?>>();
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToList());
                // A set with no columns is skipped; a set with columns but no rows is kept.
                if (reader.FieldCount > 0) sets.Add(new ResultSet(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList(), rows));
            }
            while (await reader.NextResultAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (SqlException ex)
        {
            throw new StatementExecutionException(ex.Message, ex.Class, ex.Number, ex)
            {
                State = ex.State, LineNumber = ex.LineNumber, Procedure = NullIfEmpty(ex.Procedure),
                ConnectionBroken = ex.Class >= 20 || _connection.State != System.Data.ConnectionState.Open,
            };
        }
        // With at least one result set, the errors are returned. With none, the first error is
        // thrown.
        if (_errors.Count > 0 && sets.Count == 0)
            throw new StatementExecutionException(_errors[0].Message, _errors[0].SeverityClass, _errors[0].Number)
                { State = _errors[0].State, LineNumber = _errors[0].LineNumber, Procedure = _errors[0].Procedure };
        // The copies keep this result intact when the next call clears the lists.
        return new BatchResult(sets, [.. _messages], [.. _errors]);
    }

    public ValueTask DisposeAsync() => _connection.DisposeAsync();

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
