/*
 * Declares the immutable record types for a trace run: the options that configure it, one record
 * per traced step, and the call-stack entries each step carries.
 */
using TsqlDbg.Core.Execution;
using TsqlDbg.Core.Interpreter;

namespace TsqlDbg.Core.Sessions;

public sealed record TraceRunOptions(
    StepKind StepKind,
    bool CaptureTempRowCounts,
    bool FullVariableCapture);

/// <summary>
/// FrameOrdinal and Error are nullable, and the variable and temp-table values are held as strings.
/// </summary>
public sealed record TraceStepRecord(
    int Seq,
    int? FrameOrdinal,
    ModuleIdentity Module,
    int Line,
    string StatementText,
    IReadOnlyDictionary<string, string> VariablesAfter,
    IReadOnlyDictionary<string, string> VariablesChanged,
    IReadOnlyDictionary<string, string> TempRowCounts,
    IReadOnlyList<string> Output,
    IReadOnlyList<ResultSet> ResultSets,
    TraceErrorRecord? Error,
    IReadOnlyList<string> Notes,
    IReadOnlyList<TraceStackEntry> Stack);

/// <summary>
/// Module is a plain string here, not a ModuleIdentity.
/// </summary>
public sealed record TraceStackEntry(int FrameId, string Module, int Line);
