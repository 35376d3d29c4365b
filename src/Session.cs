/*
 * Helpers for a debugging session. They read the single procedure's parameters from the parsed
 * script and decide, for each one, whether a launch arg, a declared default, a warning or an error
 * applies. They also gather the launch-arg literals for the parameters that have one, send batches
 * with tracing on both sides, match names, and build per-slot parameter names. BuildSeedLiterals
 * takes the list that ExtractProcedureParameters returns.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using TsqlDbg.Core.Batches;
using TsqlDbg.Core.Execution;
using TsqlDbg.Core.Interpreter;
using TsqlDbg.Core.State;

namespace TsqlDbg.Core.Sessions;

public sealed partial class Session
{
    /// <summary>
    /// Built-in T-SQL type names, matched without regard to case.
    /// </summary>
    private static readonly HashSet<string> SafeLiteralTypeKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "bigint", "int", "smallint", "tinyint", "bit", "decimal", "numeric", "money", "smallmoney",
        "float", "real", "char", "varchar", "text", "nchar", "nvarchar", "ntext", "date", "datetime",
        "datetime2", "smalldatetime", "datetimeoffset", "time", "binary", "varbinary", "image",
        "rowversion", "timestamp", "uniqueidentifier", "xml", "sql_variant",
    };

    private IReadOnlyList<VariableDeclaration> ExtractProcedureParameters(TSqlFragment parsed, string fullScript)
    {
        // Single() throws if the script has no procedure body or more than one.
        ProcedureStatementBodyBase procedure = ((TSqlScript)parsed).Batches
            .SelectMany(b => b.Statements)
            .OfType<ProcedureStatementBodyBase>()
            .Single();
        var declarations = new List<VariableDeclaration>(procedure.Parameters.Count);
        foreach (ProcedureParameter parameter in procedure.Parameters)
        {
            string rawName = parameter.VariableName?.Value
                ?? throw new InvalidOperationException("Procedure parameter without a name.");
            // Both "x" and "@x" become "@x", so the name matches the form used as a key in the
            // launch args.
            string name = rawName.StartsWith('@') ? rawName : "@" + rawName;
            SourceSpan typeSpan = SourceSpan.Of(parameter.DataType
                ?? throw new InvalidOperationException("Parameter " + name + " has no data type."));
            // The type is copied from the source exactly as written, so "decimal(10, 2)" keeps its
            // precision, scale and spelling.
            string typeText = fullScript.Substring(typeSpan.StartOffset, typeSpan.Length);
            bool supplied = _options.Args != null && _options.Args.ContainsKey(name);
            string? defaultText = null;

            // The table-valued check comes first, so a table parameter never throws for lacking an
            // arg or default; it only adds a warning and starts empty.
            if (_userTypes.TryResolve(parameter.DataType, out UserTypeEntry entry) && entry.Kind == UserTypeKind.Table)
            {
                _launchWarnings.Add(name + " is a table-valued parameter of " + _options.Procedure + ": it starts EMPTY (launch 'args' cannot carry rows). Add rows from the Debug Console, or debug a script that fills the variable and EXECs the procedure.");
            }
            else if (!supplied && parameter.Value is { } defaultValue)
            {
                SourceSpan defaultSpan = SourceSpan.Of(defaultValue);
                defaultText = fullScript.Substring(defaultSpan.StartOffset, defaultSpan.Length);
            }
            else if (!supplied && parameter.Modifier == ParameterModifier.Output)
            {
                // Cursor OUTPUT parameters get their own warning, because no literal can seed
                // them.
                bool isCursor = parameter.DataType is SqlDataTypeReference sqlType
                    && sqlType.SqlDataTypeOption == SqlDataTypeOption.Cursor;
                _launchWarnings.Add(isCursor
                    ? name + " is a cursor OUTPUT parameter of " + _options.Procedure + ": it starts unallocated (the native caller's freshly DECLAREd cursor variable). A cursor has no literal form, so launch 'args' cannot carry one."
                    : name + " is an OUTPUT parameter of " + _options.Procedure + " with no default and no launch arg: starting NULL (the native caller's DECLARE-then-EXEC … OUTPUT pattern). Supply it in 'args' to start from a different value.");
            }
            else if (!supplied)
            {
                // Only a parameter that is not supplied, not table-valued, not OUTPUT and has no
                // default stops the launch.
                throw new InvalidOperationException($"Parameter {name} of {_options.Procedure} was not supplied in launch config 'args' and has no default.");
            }

            // defaultText stays null when an arg was supplied or no default exists.
            declarations.Add(new VariableDeclaration(name, typeText, defaultText, parameter));
        }
        return declarations;
    }

    private IReadOnlyDictionary<string, string> BuildSeedLiterals(IReadOnlyList<VariableDeclaration> parameters)
    {
        // The case-insensitive keys let later lookups find a literal whatever the case of the
        // parameter name.
        var literals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (_options.Args == null)
        {
            return literals;
        }
        foreach (VariableDeclaration parameter in parameters)
        {
            // Only the procedure's own parameters are copied, so an arg that names no parameter is
            // ignored.
            if (_options.Args.TryGetValue(parameter.Name, out string? literal))
            {
                literals[parameter.Name] = literal;
            }
        }
        return literals;
    }

    private static (string? Schema, string Name) SplitTwoPart(string procedureName)
    {
        // "dbo.Proc" gives ("dbo", "Proc"), "db.dbo.Proc" gives ("dbo", "Proc") because only the
        // last two parts are kept, and "Proc" gives (null, "Proc"). Split always returns at least
        // one element, so parts[0] exists.
        string[] parts = procedureName.Split('.', StringSplitOptions.None);
        if (parts.Length < 2)
        {
            return (null, parts[0]);
        }
        return (parts[^2], parts[^1]);
    }

    private async Task<BatchResult> ExecuteAndTraceAsync(string batchText, CancellationToken cancellationToken)
    {
        // The batch is traced before it is sent, so the trace still shows it if execution throws.
        _trace.Event("batch.send", batchText);
        BatchResult result = await _executor.ExecuteAsync(batchText, cancellationToken).ConfigureAwait(false);
        TraceBatchResult(result);
        return result;
    }

    private async Task<BatchResult> ExecuteAndTraceAsync(string batchText, IReadOnlyList<BatchParameter> parameters, CancellationToken cancellationToken)
    {
        _trace.Event("batch.send", batchText);
        BatchResult result = await _executor.ExecuteAsync(batchText, parameters, cancellationToken).ConfigureAwait(false);
        TraceBatchResult(result);
        return result;
    }

    internal static bool EqualsAnyIgnoreCase(string value, params string[] candidates) =>
        candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));

    internal static bool IsFormalPrefix(string candidate, string formal) =>
        candidate.Length > 1 && formal.StartsWith(candidate, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The nonce plus the slot ordinal give each slot its own name. With ordinal 3 the name ends in
    /// "_p3".
    /// </summary>
    private string SlotParameterName(VariableSlot slot) => $"@__dbg{_nonce}_p{slot.Ordinal}";

    public sealed record SetVariableResult(
        SetVariableOutcome Outcome,
        object? AppliedValue,
        string? Note,
        string? RefusalReason);

    public sealed record ReplResult(
        ReplOutcome Outcome,
        string? Rendered,
        string? RefusalMessage,
        bool VariablesChanged = false,
        bool TableContentChanged = false);

    /// <summary>
    /// Bundles the step outcome, the control row, the user result sets and the messages from one
    /// run.
    /// </summary>
    private sealed record FaultableRun(
        StepOutcome Outcome,
        ControlRow Control,
        IReadOnlyList<ResultSet> UserSets,
        IReadOnlyList<string> Messages);

    private sealed partial record CalleePlan(
        string DisplayName,
        string Text,
        ModuleIdentity Identity,
        SetOptionEnvironment SetEnv,
        FrameKind FrameKind,
        IList<TSqlStatement> Body,
        IReadOnlyList<CalleeParameter> Formals,
        IList<ExecuteParameter> Actuals,
        CaptureStagePlan? CaptureStage = null,
        string? InheritedCaptureTargetSql = null);
}
