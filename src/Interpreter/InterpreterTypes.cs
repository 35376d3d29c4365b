/*
 * Provides the interpreter's shared vocabulary: step kinds and outcomes, and the statement unit
 * that wraps a parsed statement with its sub-kind and source position. It also defines variable
 * and module descriptors and try regions given as node-index ranges. The closed sets of
 * cursor-node actions and advance signals are defined here too.
 */
namespace TsqlDbg.Core.Interpreter;

public enum StepKind { Over, Into }

public enum FrameKind { Script, Procedure }

public enum SuSubKind { Statement, Execute, SetOption, ModuleDdl, Throw }

public enum StepDisposition { Performed, Caught, FaultPending, UnhandledContinued, UnhandledTerminated, EngineAttention, EnteredCallee, ReturnStop, BatchCompleted, Completed }

public enum DeclarationInitializerKind { Scalar }

public enum ScalarCaptureClass { Plain, ReturnDefault }

public sealed record StepOutcome(StepDisposition Disposition, ErrorContextValues? Error = null)
{
    public static readonly StepOutcome Performed = new(StepDisposition.Performed);
}

public sealed record ErrorContextValues(int Number, int Severity, int State, int? Line, string? Procedure, string Message);

/// <summary>
/// Offset, length and first line are taken directly from the parser fragment.
/// </summary>
public readonly record struct SourceSpan(int StartOffset, int Length, int StartLine)
{
    public static SourceSpan Of(TSqlFragment fragment) => new(fragment.StartOffset, fragment.FragmentLength, fragment.StartLine);
}

public sealed record StatementUnit(TSqlStatement Fragment, SuSubKind SubKind)
{
    public SourceSpan Span => SourceSpan.Of(Fragment);
    public string Sql => ScriptParser.TextOf(Fragment);

    /// <summary>
    /// "EXEC p" is Execute, "SET NOCOUNT ON" is SetOption, and a procedure, view or trigger body is
    /// ModuleDdl. THROW with an error number is Throw, while a bare THROW is Statement.
    /// </summary>
    public static StatementUnit Of(TSqlStatement statement) => new(statement, statement switch
    {
        ExecuteStatement => SuSubKind.Execute,
        SetOnOffStatement or SetRowCountStatement or SetCommandStatement or SetTransactionIsolationLevelStatement or SetTextSizeStatement => SuSubKind.SetOption,
        ProcedureStatementBodyBase or ViewStatementBody or TriggerStatementBody => SuSubKind.ModuleDdl,
        ThrowStatement { ErrorNumber: not null } => SuSubKind.Throw,
        _ => SuSubKind.Statement,
    });
}

public sealed record VariableSlot(int Ordinal, string Name, string TypeText);

public sealed record VariableDeclaration(string Name, string TypeText, string? InitializerSql, TSqlFragment? Source);

public sealed record ModuleIdentity(string? Schema, string Name)
{
    /// <summary>
    /// ("dbo", "p") gives "dbo.p"; a null schema gives just the name.
    /// </summary>
    public override string ToString() => Schema == null ? Name : Schema + "." + Name;
}

public sealed record SetOptionEnvironment(bool QuotedIdentifier, bool AnsiNulls);

public sealed record CalleeParameter(string Name, string TypeText, string? DefaultSql, bool IsOutput);

public sealed record CaptureStagePlan(string TargetSql);

public sealed record CallSite(StatementUnit Unit, IReadOnlyList<(int Caller, int Callee)> Outputs, int? ReturnSlot);

/// <summary>
/// Indices into the cursor's node list, with both ends exclusive. TryEnd is the hidden skip-catch
/// node.
/// </summary>
public sealed record TryRegion(int TryStart, int TryEnd, int CatchStart, int CatchEnd);

public sealed record DebuggeeStatement(string Sql, Batches.BatchComposition? Composition = null);

public abstract record InterpreterAction(StatementUnit Unit)
{
    public sealed record ExecuteUnit(StatementUnit Unit) : InterpreterAction(Unit);
    public sealed record DeclareVariables(StatementUnit Unit, IReadOnlyList<VariableDeclaration> Declarations) : InterpreterAction(Unit);
    public sealed record TableVarDeclare(StatementUnit Unit) : InterpreterAction(Unit);
    public sealed record EvaluatePredicate(StatementUnit Unit) : InterpreterAction(Unit);
    public sealed record Jump(StatementUnit Unit) : InterpreterAction(Unit);
    public sealed record ReturnFromFrame(StatementUnit Unit, ScalarExpression? Expression) : InterpreterAction(Unit);
    public sealed record WaitFor(StatementUnit Unit) : InterpreterAction(Unit);
    public sealed record Rethrow(StatementUnit Unit) : InterpreterAction(Unit);
}

/// <summary>
/// NormalSignal is private, so callers use the Normal instance. The cursor acts only on
/// PredicateEvaluated with false.
/// </summary>
public abstract record AdvanceSignal
{
    public static readonly AdvanceSignal Normal = new NormalSignal();
    private sealed record NormalSignal : AdvanceSignal;
    public sealed record PredicateEvaluated(bool Value) : AdvanceSignal;
}
