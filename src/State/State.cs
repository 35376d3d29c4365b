/*
 * Holds session state from the server and from executed SETs. It keeps the user types from
 * sys.types, found case-insensitively by base name as alias or table types, and the current
 * ROWCOUNT limit plus whether an untracked option has run.
 */
namespace TsqlDbg.Core.State;

public enum UserTypeKind { Alias, Table }

public sealed record UserTypeEntry(string Name, UserTypeKind Kind);

public sealed class UserTypeRegistry(BatchResult loaded)
{
    public const string Query = "SELECT name, is_table_type FROM sys.types WHERE is_user_defined = 1;";

    private readonly Dictionary<string, UserTypeEntry> _types = (loaded.ResultSets.FirstOrDefault()?.Rows ?? [])
        .ToDictionary(r => (string)r[0]!, r => new UserTypeEntry((string)r[0]!, Convert.ToBoolean(r[1]) ? UserTypeKind.Table : UserTypeKind.Alias), StringComparer.OrdinalIgnoreCase);

    public bool TryResolve(DataTypeReference type, out UserTypeEntry entry)
    {
        entry = null!;
        return type is UserDataTypeReference user && _types.TryGetValue(user.Name.BaseIdentifier.Value, out entry!);
    }
}

public sealed class RuntimeOptions
{
    private const SetOptions Tracked = SetOptions.XactAbort | SetOptions.NoCount | SetOptions.AnsiNulls | SetOptions.QuotedIdentifier;

    public int? RowCount { get; private set; }
    public bool HasUntracked { get; private set; }

    // A literal SET ROWCOUNT sets it; any other SET ROWCOUNT is resolved by the session.
    public void RecordExecuted(TSqlStatement statement)
    {
        if (statement is SetRowCountStatement { NumberRows: IntegerLiteral literal }) SetRowCount(int.Parse(literal.Value));
        // Raised by any statement except SET ROWCOUNT or a SET of only XACT_ABORT, NOCOUNT,
        // ANSI_NULLS and QUOTED_IDENTIFIER. For example, SET ARITHABORT ON raises it, and it never
        // clears.
        HasUntracked |= statement is not SetRowCountStatement && !(statement is PredicateSetStatement set && (set.Options & ~Tracked) == 0);
    }

    /// <summary>
    /// ROWCOUNT 0 means no limit, stored as null.
    /// </summary>
    public void SetRowCount(int? rowCount) => RowCount = rowCount is 0 ? null : rowCount;
}
