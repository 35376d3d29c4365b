/*
 * Decides whether a console statement may run and how it counts. A NEXT VALUE FOR anywhere in the
 * tree is refused first. Then the statement's type sets the allowed, write, variable-only and
 * temp-object flags. Writes other than variable assignment also need console writes enabled, and
 * any unmatched type is refused.
 */
namespace TsqlDbg.Core.Batches;

public sealed record ReplClassification(bool IsAllowed, string? RefusalMessage, bool IsWrite, bool IsVariableOnlyWrite, bool CreatesNewTempObject);

public static class ReplWhitelist
{
    public static ReplClassification Classify(TSqlStatement statement, string text, bool allowWrites)
    {
        if (ContainsNextValueFor(statement)) return Refuse("NEXT VALUE FOR is refused in the console — it advances a sequence, which no rollback undoes.");
        // Arm order matters: SELECT INTO is tested before SELECT @v = ..., which is tested before
        // a plain SELECT. "SELECT * INTO #t FROM x" is a write that creates a temp object, and
        // "SELECT @a = 1" is a variable-only write.
        var (allowed, write, variableOnly, createsTemp) = statement switch
        {
            SelectStatement { Into: { } into } => (true, true, false, into.BaseIdentifier.Value.StartsWith('#')),
            SelectStatement { QueryExpression: QuerySpecification { SelectElements: [SelectSetVariable, ..] } } or SetVariableStatement { CursorDefinition: null } => (true, true, true, false),
            SelectStatement or PrintStatement => (true, false, false, false),
            InsertStatement or UpdateStatement or DeleteStatement or MergeStatement => (true, true, false, false),
            CreateTableStatement { SchemaObjectName.BaseIdentifier.Value: ['#', ..] } => (true, true, false, true),
            _ => default,
        };
        // With writes off, "SET @x = 1" still passes because it only writes a variable, while
        // "UPDATE t SET ..." is refused.
        return !allowed ? Refuse($"'{text.Trim()}' is not allowed in the console — only SELECT, PRINT, SET @variable and, with console writes allowed, INSERT/UPDATE/DELETE/MERGE, SELECT INTO and CREATE TABLE #temp.")
            : write && !variableOnly && !allowWrites ? Refuse("writes are off — the console only reads and assigns variables unless the launch config allows console writes.")
            : new ReplClassification(true, null, write, variableOnly, createsTemp);
    }

    public static bool ContainsNextValueFor(TSqlFragment fragment) => ScriptParser.Contains(fragment, f => f is NextValueForExpression);

    private static ReplClassification Refuse(string message) => new(false, message, false, false, false);
}
