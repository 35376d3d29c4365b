/*
 * Launch settings: a script, or a procedure with literal arguments, plus console output limits,
 * WAITFOR handling and a compatibility level of 160 unless set.
 */
namespace TsqlDbg.Core.Settings;

public enum LaunchMode { Script, Procedure }

public enum WaitForMode { Run, Skip }

public sealed class SessionOptions
{
    public LaunchMode Mode { get; init; }
    public string? Script { get; init; }
    public string ScriptName { get; init; } = "script";
    public string? Procedure { get; init; }
    // Launch args: parameter name → T-SQL literal; give a case-insensitive dictionary.
    public IReadOnlyDictionary<string, string>? Args { get; init; }
    public bool AllowConsoleWrites { get; init; }
    public int MaxConsoleRows { get; init; } = 100;
    public WaitForMode WaitFor { get; init; }
    public int CompatLevel { get; init; } = 160;
}
