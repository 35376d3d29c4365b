/*
 * Reads a procedure's definition and its stored QUOTED_IDENTIFIER and ANSI_NULLS flags. From gives
 * null unless the first row is three values starting with a string, as when the object doesn't
 * exist.
 */
namespace TsqlDbg.Core.Source;

public sealed record ModuleSource(string Text, SetOptionEnvironment SetEnv)
{
    public const string Query = "SELECT OBJECT_DEFINITION(OBJECT_ID(@name)), OBJECTPROPERTY(OBJECT_ID(@name), 'ExecIsQuotedIdentOn'), OBJECTPROPERTY(OBJECT_ID(@name), 'ExecIsAnsiNullsOn');";

    public static ModuleSource? From(BatchResult result) =>
        result.ResultSets.FirstOrDefault()?.Rows.FirstOrDefault() is [string text, var quoted, var ansi]
            ? new ModuleSource(text, new SetOptionEnvironment(Convert.ToInt32(quoted) == 1, Convert.ToInt32(ansi) == 1))
            : null;
}
