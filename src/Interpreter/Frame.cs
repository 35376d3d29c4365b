/*
 * Holds one call level's state: its cursor and variable slots, a snapshot of the variables' last
 * known values indexed by slot ordinal, the SET options and the call-site details. RenderVariables
 * turns the snapshot into display text keyed case-insensitively by variable name.
 */
namespace TsqlDbg.Core.Interpreter;

public sealed class Frame(int ordinal, ModuleIdentity module, FrameKind kind, Cursor cursor, IReadOnlyList<VariableSlot> variables, SetOptionEnvironment setEnv)
{
    public int Ordinal { get; } = ordinal;
    public ModuleIdentity Module { get; } = module;
    public FrameKind Kind { get; } = kind;
    public Cursor Cursor { get; } = cursor;
    public IReadOnlyList<VariableSlot> Variables { get; } = variables;
    /// <summary>
    /// Starts as all null, with one entry per variable.
    /// </summary>
    public object?[] Snapshot { get; set; } = new object?[variables.Count];
    public SetOptionEnvironment SetEnv { get; set; } = setEnv;
    public bool XactAbortOn { get; set; }
    public string? CaptureTargetSql { get; set; }
    public CallSite? CallSite { get; set; }
    public int? ReturnCode { get; set; }

    /// <summary>
    /// Names that differ only by case collide here, and ToDictionary throws on them.
    /// </summary>
    public IReadOnlyDictionary<string, string> RenderVariables() =>
        Variables.ToDictionary(v => v.Name, v => DisplayValue.Of(Snapshot[v.Ordinal]).Text, StringComparer.OrdinalIgnoreCase);
}
