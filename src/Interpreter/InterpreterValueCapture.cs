/*
 * Builds the SQL the interpreter sends to capture values. It produces a SET for a sourced
 * initializer, a definition probe for a cursor assignment, an IF or WHILE predicate as a 0/1
 * column, and scalar expressions as column p. The classifiers inspect parsed statements to tell
 * whether they return result sets and which named table a DML statement targets.
 */
using TsqlDbg.Core.Syntax;

namespace TsqlDbg.Core.Interpreter;

public static class InterpreterValueCapture
{
    public static DebuggeeStatement BuildSourcedDeclaration(string name, SourcedDeclarationInitializer initializer) => new($"SET {name} = {initializer.Sql};");

    // Declares the cursor variable in the batch, runs the SET and deallocates: it checks the definition and captures nothing.
    public static DebuggeeStatement BuildCursorValueProbe(StatementUnit unit)
    {
        var name = ((SetVariableStatement)unit.Fragment).Variable.Name;
        return new($"DECLARE {name} CURSOR; {unit.Sql} DEALLOCATE {name};");
    }

    /// <summary>
    /// For IF or WHILE, only the predicate runs, as a 1/0 column p. Any other statement runs
    /// unchanged with the given composition.
    /// </summary>
    public static DebuggeeStatement BuildValueCapture(StatementUnit unit, BatchComposition composition) =>
        new(((unit.Fragment as IfStatement)?.Predicate ?? (unit.Fragment as WhileStatement)?.Predicate) is { } predicate
            ? $"SELECT CASE WHEN {ScriptParser.TextOf(predicate)} THEN 1 ELSE 0 END AS p;" : unit.Sql, composition);

    /// <summary>
    /// ReturnDefault converts the value to int and maps NULL to 0, so a RETURN whose expression is
    /// NULL captures 0.
    /// </summary>
    public static DebuggeeStatement BuildScalarCapture(ScalarExpression expression, ScalarCaptureClass captureClass) =>
        new(captureClass == ScalarCaptureClass.ReturnDefault ? $"SELECT ISNULL(CONVERT(int, {ScriptParser.TextOf(expression)}), 0) AS p;" : $"SELECT ({ScriptParser.TextOf(expression)}) AS p;");

    public static DebuggeeStatement BuildHostCallStatement(string sql) => new(sql);
}

public static class ResultCaptureClassifier
{
    public static bool IsResultReturning(TSqlFragment fragment) => fragment is ExecuteStatement
        || fragment is SelectStatement { Into: null } select && select.QueryExpression is not QuerySpecification { SelectElements: [SelectSetVariable, ..] };
}

public static class DmlTargetClassifier
{
    /// <summary>
    /// Only a NamedTableReference target yields a name, its schema object text as written. Any
    /// other target, and any non-DML statement, gives null.
    /// </summary>
    public static string? TryGetTargetTableName(TSqlFragment fragment) => (fragment switch
    {
        InsertStatement s => s.InsertSpecification.Target,
        UpdateStatement s => s.UpdateSpecification.Target,
        DeleteStatement s => s.DeleteSpecification.Target,
        MergeStatement s => s.MergeSpecification.Target,
        _ => null,
    }) is NamedTableReference named ? ScriptParser.TextOf(named.SchemaObject) : null;
}
